using System.Buffers;
using System.Security.Cryptography;

namespace TordaRen.IpSec;

/// <summary>
/// A buffer rented from <see cref="ArrayPool{T}.Shared"/> for one scope; the span handed out has exactly the
/// length asked for. Dispose clears it (it may hold key material) and gives it back.
/// </summary>
public readonly struct RentedArray<T> : IDisposable
{
    private readonly T[] _array;
    private readonly int _length;

    private RentedArray(T[] array, int length)
    {
        _array = array;
        _length = length;
    }

    public static RentedArray<T> Create(int length, out Span<T> span)
    {
        var array = ArrayPool<T>.Shared.Rent(length);
        span = array.AsSpan(0, length);
        return new RentedArray<T>(array, length);
    }

    public void Dispose()
    {
        if (_array is null)
            return;
        if (_array is byte[] bytes)
            CryptographicOperations.ZeroMemory(bytes.AsSpan(0, _length));
        else
            Array.Clear(_array, 0, _length);
        ArrayPool<T>.Shared.Return(_array);
    }
}
