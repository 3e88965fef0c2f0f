/*
 * Builds C#-style display names for types. It recurses through arrays, nullable value types and
 * generic arguments, and falls back to the plain Name. GetReadableNames joins several such names
 * with a separator the caller chooses.
 */
namespace TordaRen.Rpc.Contract.Common;

public static class ReflectionExtensions
{
    public static string GetReadableNames(this Type[] types, string separator)
    {
        return string.Join(separator, types.Select(t => t.GetReadableName()));
    }

    public static string GetReadableName(this Type type)
    {
        // A null type yields null, which string.Join in GetReadableNames renders as an empty
        // entry.
        if (type == null) return null;

        if (type.IsArray)
        {
            return type.GetArrayName();
        }

        // Nullable<T> is checked before the general generic branch, so int? prints as Int32? and
        // not Nullable<Int32>.
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
        {
            return type.GetNullableName();
        }

        if (type.IsGenericType)
        {
            return type.GetGenericName();
        }

        return type.Name;
    }

    private static string GetArrayName(this Type type)
    {
        var elementType = type.GetElementType().GetReadableName();
        var rankText = type.GetArrayRank().GetRankCommas();
        return $"{elementType}[{rankText}]";
    }

    private static string GetRankCommas(this int rank)
    {
        // Rank 1 gives no commas and rank 3 gives two, so a 3-D int array prints as Int32[,,]. A
        // jagged int[][] recurses into Int32[][].
        return rank > 1 ? new string(',', rank - 1) : "";
    }

    private static string GetNullableName(this Type type)
    {
        var innerType = type.GetGenericArguments()[0].GetReadableName();
        return $"{innerType}?";
    }

    private static string GetGenericName(this Type type)
    {
        var baseName = type.Name.Split('`')[0]; // e.g., List from List`1
        
        // Each argument recurses, so Dictionary<string, List<int>> becomes Dictionary<String,
        // List<Int32>>.
        var args = string.Join(", ", type.GetGenericArguments().Select(GetReadableName));
        return $"{baseName}<{args}>";
    }
}
