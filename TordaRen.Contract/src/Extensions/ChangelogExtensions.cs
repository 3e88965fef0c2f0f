using TordaRen.Common.Enums;
using TordaRen.Contract.Entities.Update;
using System.Runtime.CompilerServices;

namespace TordaRen.Contract.Extensions;

/// <summary>
/// Shared helpers for the categorised <see cref="Changelog"/> wire format:
/// the canonical category order, the category-→-entries mapping, and the
/// "build a Changelog from a category dictionary" projection used by the
/// converter and by <see cref="Merge"/>.
/// </summary>
public static class ChangelogExtensions
{
    /// <summary>
    /// Serialisation order for the categorised changelog wire format, taken
    /// from <c>Enum.GetValues</c>. Cached because it's iterated on every
    /// Read/Write call.
    /// </summary>
    public static IReadOnlyList<ChangelogCategory> AllCategories { get; } =
        Enum.GetValues<ChangelogCategory>();

    /// <summary>
    /// Parses a single wire-format category name (e.g. <c>"added"</c>)
    /// back into its enum value. The parse is case-insensitive, so both
    /// <c>"Added"</c> and <c>"added"</c> are accepted.
    /// Returns <c>false</c> for unknown category names so the caller can
    /// decide whether to drop them or surface an error;
    /// <see cref="Changelog.JsonConverter.Read"/> drops them to keep the
    /// rest of the document readable.
    /// </summary>
    public static bool TryParseJsonName(this string jsonName, out ChangelogCategory category) =>
        Enum.TryParse(jsonName, ignoreCase: true, out category);

    /// <summary>
    /// Returns <see langword="true"/> when at least one category in
    /// <paramref name="changelog"/> has any entries. The converter's
    /// <c>Read</c> path uses this to decide whether to surface a
    /// categorised document back to the caller or collapse it into
    /// <see cref="Changelog.Empty"/>.
    /// </summary>
    public static bool HasContent(this Changelog changelog) =>
        AllCategories.Any(category => changelog.GetEntries(category).Length > 0);

    /// <summary>
    /// Selects the <see cref="Changelog"/> slot for the given category.
    /// </summary>
    public static ChangelogEntry[] GetEntries(this Changelog changelog, ChangelogCategory category) =>
        category switch
        {
            ChangelogCategory.Added => changelog.Added,
            ChangelogCategory.Changed => changelog.Changed,
            ChangelogCategory.Deprecated => changelog.Deprecated,
            ChangelogCategory.Removed => changelog.Removed,
            ChangelogCategory.Fixed => changelog.Fixed,
            ChangelogCategory.Security => changelog.Security,
            _ => throw new ArgumentOutOfRangeException(nameof(category), category, null)
        };

    /// <summary>
    /// Pre-builds one empty list per <see cref="ChangelogCategory"/>
    /// member, used as the read accumulator and the merge accumulator so
    /// both paths share the same construction shape and the same set of
    /// keys.
    /// </summary>
    public static Dictionary<ChangelogCategory, List<ChangelogEntry>> CreateEmptyCategoryMap()
    {
        // Keys come from AllCategories, so every enum member has a bucket and callers can index
        // categories[category] without a TryGetValue.
        var result = new Dictionary<ChangelogCategory, List<ChangelogEntry>>(AllCategories.Count);
        foreach (var category in AllCategories)
        {
            result[category] = [];
        }

        return result;
    }

    /// <summary>
    /// Concatenates the per-category arrays from <paramref name="changelogs"/>
    /// in order, then projects the resulting buckets back onto a single
    /// <see cref="Changelog"/> via <see cref="ToChangelog"/>. Per-category
    /// dedupe runs against each entry's default-language text
    /// (<see cref="ChangelogEntry.ToString(ApplicationLanguage)"/> with
    /// <see cref="ApplicationLanguage.None"/>); the first entry with a given
    /// text wins.
    /// </summary>
    public static Changelog Merge(this IEnumerable<Changelog> changelogs)
    {
        // Buckets and seen-sets are both keyed by every category, so a text seen under Added does
        // not suppress the same text under Fixed.
        var categories = CreateEmptyCategoryMap();
        var seenByCategory = AllCategories.ToDictionary(category => category, _ => new HashSet<string>());

        // Input order decides which duplicate survives; entries keep the order of the first
        // changelog that supplied them.
        foreach (var changelog in changelogs)
        {
            foreach (var category in AllCategories)
            {
                foreach (var entry in GetEntries(changelog, category))
                {
                    // Default-language text is the canonical dedupe key. Two entries
                    // with the same default-language text but different per-language
                    // translations are still treated as duplicates; the first one wins.
                    if (seenByCategory[category].Add(entry.ToString(ApplicationLanguage.None)))
                    {
                        categories[category].Add(entry);
                    }
                }
            }
        }

        // Each bucket is copied to a fresh array, so the result shares no list with the
        // accumulator.
        return categories.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray()).ToChangelog();
    }

    /// <summary>
    /// Projects a (finalised) per-category dictionary back onto a
    /// <see cref="Changelog"/> record, defaulting any missing slot to an
    /// empty array. Used by the converter's <c>Read</c> path to build the
    /// final document and by <see cref="Merge"/> to apply the deduplicated
    /// bucket set.
    /// </summary>
    public static Changelog ToChangelog(this IReadOnlyDictionary<ChangelogCategory, ChangelogEntry[]> categories) =>
        new()
        {
            Added = GetOrEmpty(categories, ChangelogCategory.Added),
            Changed = GetOrEmpty(categories, ChangelogCategory.Changed),
            Deprecated = GetOrEmpty(categories, ChangelogCategory.Deprecated),
            Removed = GetOrEmpty(categories, ChangelogCategory.Removed),
            Fixed = GetOrEmpty(categories, ChangelogCategory.Fixed),
            Security = GetOrEmpty(categories, ChangelogCategory.Security)
        };

    /// <summary>
    /// A missing key yields a new empty array rather than null, so every Changelog slot is always
    /// non-null after projection.
    /// </summary>
    private static ChangelogEntry[] GetOrEmpty(
        IReadOnlyDictionary<ChangelogCategory, ChangelogEntry[]> categories,
        ChangelogCategory category) =>
        categories.TryGetValue(category, out var entries) ? entries : [];
}
