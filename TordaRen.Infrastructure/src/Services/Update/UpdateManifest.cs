/*
 * Reads the update manifest JSON. It takes the object named after the channel as UpdateInfo, then
 * replaces its changelog with one merged from every listed version newer than the installed one,
 * up to the target version. The "Versions" section may be a single object keyed by version
 * strings, or an array of such objects.
 */
using System.Text.Json;
using TordaRen.Contract.Entities.Update;
using TordaRen.Contract.Extensions;

namespace TordaRen.Infrastructure.Services.Update;

internal static class UpdateManifest
{
    public static async Task<UpdateInfo?> ReadChannelInfoAsync(Stream manifestStream, UpdateChannel channel, Version installedVersion)
    {
        using JsonDocument manifestDoc = await JsonDocument.ParseAsync(manifestStream);
        JsonElement rootElement = manifestDoc.RootElement;

        // Looks up the enum's name as the property, matched case-sensitively. A missing channel
        // yields null, which callers treat as a failed check.
        if (!rootElement.TryGetProperty(channel.ToString(), out JsonElement channelElement))
        {
            return null;
        }

        UpdateInfo updateInfo = channelElement.Deserialize<UpdateInfo>()!;

        Changelog? aggregatedChangelog = BuildAggregatedChangelog(rootElement, installedVersion, updateInfo.Version);
        // When there is nothing to aggregate, the channel's own changelog is kept.
        if (aggregatedChangelog is not null)
        {
            updateInfo = updateInfo with { Changelog = aggregatedChangelog };
        }

        return updateInfo;
    }

    private static Changelog? BuildAggregatedChangelog(JsonElement manifestRoot, Version installedVersion, Version targetVersion)
    {
        if (!manifestRoot.TryGetProperty("Versions", out JsonElement versionsElement))
        {
            return null;
        }

        // For example, with installed 1.2, target 1.5 and entries 1.2, 1.3, 1.5 and 1.6, this
        // keeps 1.5 and then 1.3, newest first.
        var changelogs = EnumerateVersionChangelogs(versionsElement)
            .Where(entry => entry.Version > installedVersion && entry.Version <= targetVersion)
            .OrderByDescending(entry => entry.Version)
            .Select(entry => entry.Changelog)
            .ToList();

        if (changelogs.Count == 0)
        {
            return null;
        }

        Changelog merged = changelogs.Merge();
        // A merge with no content yields null, so the channel's own changelog is kept.
        return merged.HasContent() ? merged : null;
    }

    private static IEnumerable<(Version Version, Changelog Changelog)> EnumerateVersionChangelogs(JsonElement versionsElement)
    {
        if (versionsElement.ValueKind == JsonValueKind.Array)
        {
            // Each array item is read as its own version map and the results are flattened. A
            // version repeated across maps appears more than once.
            foreach (var entry in versionsElement.EnumerateArray().SelectMany(EnumerateVersionMap))
            {
                yield return entry;
            }

            yield break;
        }

        foreach (var entry in EnumerateVersionMap(versionsElement))
        {
            yield return entry;
        }
    }

    private static IEnumerable<(Version Version, Changelog Changelog)> EnumerateVersionMap(JsonElement mapElement)
    {
        if (mapElement.ValueKind != JsonValueKind.Object)
        {
            yield break;
        }

        foreach (var versionEntry in mapElement.EnumerateObject())
        {
            // Keys that are not version strings are skipped.
            if (!Version.TryParse(versionEntry.Name, out Version? version))
            {
                continue;
            }

            // A missing or JSON-null Changelog becomes Changelog.Empty, so the version still takes
            // part in the merge.
            var changelog = versionEntry.Value.TryGetProperty("Changelog", out JsonElement changelogElement)
                ? changelogElement.Deserialize<Changelog>() ?? Changelog.Empty
                : Changelog.Empty;

            yield return (version, changelog);
        }
    }
}
