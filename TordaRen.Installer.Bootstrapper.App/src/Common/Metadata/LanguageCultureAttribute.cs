/*
 * Tags a field with a read-only culture, built from the name when reflection instantiates the
 * attribute.
 */
using System;
using System.Globalization;

namespace TordaRen.Common.Metadata;

[AttributeUsage(AttributeTargets.Field)]
public sealed class LanguageCultureAttribute : Attribute
{
    public LanguageCultureAttribute(string culture)
    {
        Culture = CultureInfo.ReadOnly(new CultureInfo(culture));
    }

    public CultureInfo Culture { get; }
}
