using TordaRen.Contract.Extensions;

namespace TordaRen.Contract.Entities.Update;

/// <summary>
/// Update metadata.
/// Versions are exposed as <see cref="Version"/> rather than <see cref="string"/>
/// so consumers can reach <see cref="System.Version"/> operators (Major / Minor /
/// Build / Revision) without re-parsing.
/// </summary>
/// <remarks>
/// Changelog entries are serialised as a JSON object keyed by category
/// (<c>added</c> / <c>changed</c> / <c>deprecated</c> / <c>removed</c> /
/// <c>fixed</c> / <c>security</c>) — Keep a Changelog
/// (<see href="https://keepachangelog.com/en/1.1.0/" />) is the canonical
/// shape.
/// Each category value can be either a JSON array of strings (the
/// canonical multi-line shape) or a single JSON string (the short-form
/// "one bullet" shape, e.g. <c>"added": "some feature"</c>).
/// </remarks>
/// <example>
/// <code>
/// {
///     "version": "1.0.0",
///     "min_supported_version": "1.0.0",
///     "download_url": "https://updates.example/TordaRen-1.1.0.exe",
///     "checksum": "a1b2c3d4...",
///     "changelog": {
///         "added": [ "OAuth2 support", "About dialog" ],
///         "changed": "Improved error handling"
///     }
/// }
/// </code>
/// </example>
public readonly struct UpdateInfo
{
    /// <summary>
    /// An explicit constructor is needed so the Changelog initialiser runs; default(UpdateInfo)
    /// still leaves Changelog null.
    /// </summary>
    public UpdateInfo()
    {
    }

    /// <summary>
    /// Version of the update package available for download.
    /// </summary>
    public required Version Version { get; init; }

    /// <summary>
    /// Minimal client version that can still install this package.
    /// </summary>
    public required Version MinSupportedVersion { get; init; }

    /// <summary>
    /// URL for the update package.
    /// </summary>
    public required string DownloadUrl { get; init; }

    /// <summary>
    /// Checksum for the downloaded package.
    /// </summary>
    public required string Checksum { get; init; }

    /// <summary>
    /// Localized release notes for the update. Defaults to <see cref="Changelog.Empty"/>
    /// when absent so partial metadata can still round-trip.
    /// </summary>
    public Changelog Changelog { get; init; } = Changelog.Empty;
}
