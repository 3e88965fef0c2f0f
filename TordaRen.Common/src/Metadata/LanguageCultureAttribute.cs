/*
 * Attaches a read-only culture, built from its name, to an enum field.
 */
using System.Globalization;

namespace TordaRen.Common.Metadata;

[AttributeUsage(AttributeTargets.Field)]
public sealed class LanguageCultureAttribute(string culture) : Attribute
{
    public CultureInfo Culture { get; } = CultureInfo.ReadOnly(new CultureInfo(culture));
}
