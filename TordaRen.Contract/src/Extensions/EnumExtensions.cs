/*
 * Provides enum helpers: one reads the EnumMember value of an IssueType member by reflection, and
 * the others test a value against two or three candidates.
 */
using TordaRen.Contract.Request.Enums;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace TordaRen.Contract.Extensions;

public static class EnumExtensions
{
    public static string GetProblemTypeString(this IssueType problemType)
    {
        var type = typeof(IssueType);
        // ToString gives the member name, and Single throws if no member matches, as it does for
        // an undefined numeric value.
        var memberInfo = type.GetMember(problemType.ToString()).Single();
        var enumMemberAttribute = memberInfo.GetCustomAttribute<EnumMemberAttribute>()!;
        return enumMemberAttribute.Value!;
    }

    /// <summary>
    /// The || chain stops at the first target that matches.
    /// </summary>
    public static bool IsAnyOf<T>(this T value, T targetOne, T targetTwo) where T : struct, Enum => AreEqual(value, targetOne) || AreEqual(value, targetTwo);

    public static bool IsAnyOf<T>(this T value, T targetOne, T targetTwo, T targetThree) where T : struct, Enum => AreEqual(value, targetOne) || AreEqual(value, targetTwo) || AreEqual(value, targetThree);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool AreEqual<T>(T value, T target) where T : struct, Enum => EqualityComparer<T>.Default.Equals(value, target);
}
