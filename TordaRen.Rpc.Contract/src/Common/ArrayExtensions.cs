/*
 * Array and byte-array helpers: mapping an array into a new array of the same length, searching by
 * predicate or by default equality, comparing byte arrays by content, and rendering a set of byte
 * arrays as quoted lowercase hex joined by commas.
 */
using System.Numerics;
using System.Text;

namespace TordaRen.Rpc.Contract.Common;

public static class ArrayExtensions
{
    public static TResult[] SelectAs<TSource, TResult>(this TSource[] items, Func<TSource, TResult> transform)
    {
        if (items.Length == 0)
        {
            return []!;
        }

        // The result keeps the input's length and order: slot i holds transform(items[i]).
        var value = new TResult[items.Length];
        for (var i = 0; i < items.Length; i++)
        {
            value[i] = transform(items[i]);
        }

        return value;
    }

    public static T Find<T>(this T[] items, Predicate<T> predicate)
    {
        return Array.Find(items, predicate);
    }

    public static bool Exists<T>(this T[] items, T item)
    {
        // Uses the default comparer, so byte[] elements match only the same instance and not equal
        // contents.
        return Array.Exists(items, it => EqualityComparer<T>.Default.Equals(it, item));
    }

    public static bool IsEqual(this byte[] data, byte[] other)
    {
        // Unequal lengths fail fast, and the first mismatching byte returns false, so two empty
        // arrays compare equal.
        if (data.Length != other.Length)
        {
            return false;
        }
        for (var i = 0; i < data.Length; i++)
        {
            if (data[i] != other[i])
            {
                return false;
            }
        }
        return true;
    }

    public static string Format(this HashSet<byte[]> hashSet)
    {
        var position = 1;
        var count = hashSet.Count;
        var builder = new StringBuilder(count * 35);
        foreach (var item in hashSet)
        {
            if (item is null)
            {
                builder.Append("'null'");
            }
            else
            {
                builder.Append('\'').Append(Convert.ToHexStringLower(item)).Append('\'');
            }
            // The separator goes after every item but the last, so for three items, positions 1
            // and 2 get ", " and position 3 does not.
            if (count != position)
            {
                builder.Append(", ");
            }
            position++;
        }
        return builder.ToString();
    }
}
