/*
 * Wraps an inner byte stream so that everything written to it travels as AES-256-GCM encrypted
 * frames and everything read from it is decrypted frame by frame. Writes only collect plaintext in
 * a memory buffer. Each flush seals that whole buffer into one frame: a 4-byte big-endian body
 * length, then a random nonce, the ciphertext and the tag. Reads pull one frame at a time from the
 * inner stream, check and decrypt it, and serve the plaintext across as many calls as the caller
 * needs.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace TordaRen.Rpc.Crypto;

public sealed class AesGcmDuplexStream : Stream
{
    private const int LengthPrefixSize = 4;
    private const int DefaultMaxFrameBodySize = 1024 * 1024;

    /// <summary>
    /// AesGcm accepts only a 12-byte nonce and at most a 16-byte tag, so each frame carries 28
    /// bytes of overhead on top of its plaintext.
    /// </summary>
    private static readonly int NonceSize = AesGcm.NonceByteSizes.MaxSize;
    private static readonly int TagSize = AesGcm.TagByteSizes.MaxSize;

    private readonly Stream _inner;
    private readonly byte[] _key;
    private readonly bool _leaveInnerOpen;
    private readonly int _maxFrameBodySize;
    /// <summary>
    /// The decrypted frame still being handed out to readers, or null once it has been fully
    /// consumed.
    /// </summary>
    private byte[]? _frame;
    private int _frameConsumed;
    private bool _disposed;
    private readonly Lock _writeLock = new();
    private readonly MemoryStream _writeBuffer = new();
    private readonly SemaphoreSlim _flushLock = new(1, 1);

    public AesGcmDuplexStream(
        Stream inner,
        byte[] key,
        bool leaveInnerOpen = false,
        int maxFrameBodySize = DefaultMaxFrameBodySize)
    {
        ArgumentNullException.ThrowIfNull(inner);
        ArgumentNullException.ThrowIfNull(key);

        if (key.Length != 32)
        {
            throw new ArgumentException($"AES-256-GCM requires a 32-byte key.", nameof(key));
        }

        // With 12-byte nonces and 16-byte tags the smallest accepted cap is 29, which leaves room
        // for at least one plaintext byte per frame.
        ArgumentOutOfRangeException.ThrowIfLessThan(maxFrameBodySize, NonceSize + TagSize + 1, nameof(maxFrameBodySize));

        _inner = inner;
        // The key is copied so that later changes to the caller's array cannot affect this stream,
        // and so that disposal can zero a copy the stream owns.
        _key = (byte[])key.Clone();
        _leaveInnerOpen = leaveInnerOpen;
        _maxFrameBodySize = maxFrameBodySize;
    }

    public override bool CanRead => !_disposed && _inner.CanRead;

    public override bool CanWrite => !_disposed && _inner.CanWrite;

    public override bool CanSeek => false;

    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// Blocks the calling thread on the asynchronous flush.
    /// </summary>
    public override void Flush() => FlushAsync(CancellationToken.None).GetAwaiter().GetResult();

    public override async Task FlushAsync(CancellationToken cancellationToken)
    {
        ThrowIfDisposed();
        // Flushes run one at a time, so each frame reaches the inner stream whole and in order.
        await _flushLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            byte[]? frame;
            lock (_writeLock)
            {
                if (_writeBuffer.Length == 0)
                {
                    return;
                }

                // GetBuffer exposes the underlying array without a copy, but only the first Length
                // bytes are valid plaintext.
                var plain = _writeBuffer.GetBuffer().AsSpan(0, checked((int)_writeBuffer.Length));
                frame = EncryptFrame(plain);
                // The buffer is reset while the lock is still held, so a concurrent write lands in
                // the next frame rather than being lost or sealed twice.
                _writeBuffer.SetLength(0);
            }

            // The frame is written outside the write lock, so slow I/O on the inner stream does not block
            // writers that are still buffering.
            await _inner.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
            await _inner.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _flushLock.Release();
        }
    }

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

    public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        return await ReadAsync(buffer.AsMemory(offset, count), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns 0 only at a clean end of stream that falls between frames; a frame cut off partway
    /// through throws instead.
    /// </summary>
    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        if (buffer.Length == 0)
        {
            return 0;
        }

        if (_frame is null)
        {
            var next = await LoadNextFrameAsync(cancellationToken).ConfigureAwait(false);
            _frame = next;
            if (_frame is null)
            {
                return 0;
            }

            _frameConsumed = 0;
        }

        // Example: a 100-byte frame read through a 64-byte buffer copies 64 bytes now and the
        // remaining 36 bytes on the next call.
        var remaining = _frame.Length - _frameConsumed;
        var toCopy = Math.Min(remaining, buffer.Length);
        _frame.AsSpan(_frameConsumed, toCopy).CopyTo(buffer.Span);
        _frameConsumed += toCopy;

        if (_frameConsumed == _frame.Length)
        {
            // Decrypted plaintext is wiped as soon as the caller has received all of it.
            CryptographicOperations.ZeroMemory(_frame);
            _frame = null;
        }

        return toCopy;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        ThrowIfDisposed();
        lock (_writeLock)
        {
            // Check before buffering: small sequential writes must not silently accumulate beyond the frame cap.
            if (_writeBuffer.Length + count > _maxFrameBodySize - NonceSize - TagSize)
            {
                throw new InvalidOperationException(
                    $"Encrypted frame body would exceed max size ({_maxFrameBodySize} bytes). " +
                    "Flush more often or raise maxFrameBodySize.");
            }

            // Bytes only reach the inner stream when Flush or FlushAsync seals them into a frame.
            _writeBuffer.Write(buffer, offset, count);
        }
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        Write(buffer, offset, count);
        return Task.CompletedTask;
    }

    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        lock (_writeLock)
        {
            // With the default 1 MiB cap, at most 1,048,576 − 28 = 1,048,548 plaintext bytes can
            // wait for one flush.
            if (_writeBuffer.Length + buffer.Length > _maxFrameBodySize - NonceSize - TagSize)
            {
                throw new InvalidOperationException(
                    $"Encrypted frame body would exceed max size ({_maxFrameBodySize} bytes). " +
                    "Flush more often or raise maxFrameBodySize.");
            }

            _writeBuffer.Write(buffer.Span);
        }

        // Nothing here does I/O, so the task is already complete when it is returned.
        return ValueTask.CompletedTask;
    }

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    private byte[] EncryptFrame(ReadOnlySpan<byte> plainText)
    {
        // The length prefix counts nonce, ciphertext and tag but not itself: 100 plaintext bytes
        // give bodyLen 12 + 100 + 16 = 128 and a 132-byte frame.
        var bodyLen = NonceSize + plainText.Length + TagSize;
        var frame = new byte[LengthPrefixSize + bodyLen];
        BinaryPrimitives.WriteInt32BigEndian(frame.AsSpan(0, LengthPrefixSize), bodyLen);

        var nonce = frame.AsSpan(LengthPrefixSize, NonceSize);
        var cipher = frame.AsSpan(LengthPrefixSize + NonceSize, plainText.Length);
        var tag = frame.AsSpan(LengthPrefixSize + NonceSize + plainText.Length, TagSize);

        // Each frame gets a fresh random nonce, because GCM must never reuse a nonce with the same
        // key.
        RandomNumberGenerator.Fill(nonce);
        using var aesGcm = new AesGcm(_key, TagSize);
        aesGcm.Encrypt(nonce, plainText, cipher, tag);
        return frame;
    }

    private async Task<byte[]?> LoadNextFrameAsync(CancellationToken cancellationToken)
    {
        var lenBuf = ArrayPool<byte>.Shared.Rent(LengthPrefixSize);
        try
        {
            var read = await ReadExactlyOrEofAsync(lenBuf.AsMemory(0, LengthPrefixSize), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                return null; // clean EOF
            }

            if (read < LengthPrefixSize)
            {
                throw new EndOfStreamException("Truncated AES-GCM length prefix on inner stream.");
            }

            // A negative or tiny prefix fails the next check, and an oversized one is rejected
            // before any buffer is rented, so a bad header cannot force a large allocation.
            var bodyLen = BinaryPrimitives.ReadInt32BigEndian(lenBuf.AsSpan(0, LengthPrefixSize));
            if (bodyLen < NonceSize + TagSize)
            {
                throw new InvalidDataException($"Frame body length {bodyLen} smaller than nonce+tag.");
            }

            if (bodyLen > _maxFrameBodySize)
            {
                throw new InvalidDataException(
                    $"Frame body length {bodyLen} exceeds max {_maxFrameBodySize}. Possible tampering.");
            }

            var bodyBuf = ArrayPool<byte>.Shared.Rent(bodyLen);
            try
            {
                // The body must arrive in full; end of stream inside a body counts as truncation,
                // not as a clean close.
                var bodyRead = await ReadExactlyOrEofAsync(bodyBuf.AsMemory(0, bodyLen), cancellationToken).ConfigureAwait(false);
                if (bodyRead < bodyLen)
                {
                    throw new EndOfStreamException("Truncated AES-GCM frame body on inner stream.");
                }

                var nonce = bodyBuf.AsSpan(0, NonceSize);
                // The layout matches EncryptFrame: nonce first, tag last, and ciphertext in
                // between.
                var cipher = bodyBuf.AsSpan(NonceSize, bodyLen - NonceSize - TagSize);
                var tag = bodyBuf.AsSpan(bodyLen - TagSize, TagSize);
                var plain = new byte[cipher.Length];

                using var aesGcm = new AesGcm(_key, TagSize);
                // Decrypt throws if the tag does not match, so a frame that was altered or sealed
                // under a different key is never returned.
                aesGcm.Decrypt(nonce, cipher, tag, plain);
                return plain;
            }
            finally
            {
                // Rented arrays are shared across the process, so the body is cleared before the
                // array goes back to the pool.
                ArrayPool<byte>.Shared.Return(bodyBuf, clearArray: true);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(lenBuf);
        }
    }

    /// <summary>
    /// Keeps reading until the buffer is full or the inner stream reports end. It returns the byte
    /// count, so callers can tell a clean end (0) from a partial read.
    /// </summary>
    private async Task<int> ReadExactlyOrEofAsync(Memory<byte> buffer, CancellationToken cancellationToken)
    {
        var total = 0;
        while (total < buffer.Length)
        {
            var read = await _inner.ReadAsync(buffer[total..], cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                // A short count signals that the inner stream ended partway through.
                return total;
            }

            total += read;
        }

        return total;
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    protected override void Dispose(bool disposing)
    {
        // Repeated disposal is a no-op.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (disposing)
        {
            if (_frame is not null)
            {
                CryptographicOperations.ZeroMemory(_frame);
                _frame = null;
            }

            // Zeroing the key copy means any encrypt or decrypt attempted after disposal runs with
            // an all-zero key, which is why every public path checks ThrowIfDisposed first.
            CryptographicOperations.ZeroMemory(_key);
            if (!_leaveInnerOpen)
            {
                _inner.Dispose();
            }
        }
    }

    /// <summary>
    /// Marks the stream disposed, wipes the key and any frame still pending, and closes the inner
    /// stream asynchronously unless the caller asked to keep it open.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // A null frame becomes an empty span here, so this call is harmless when no frame is
        // pending.
        CryptographicOperations.ZeroMemory(_frame);
        CryptographicOperations.ZeroMemory(_key);
        if (!_leaveInnerOpen)
        {
            await _inner.DisposeAsync().ConfigureAwait(false);
        }
    }
}
