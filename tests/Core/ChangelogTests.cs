using System.Text.Json;
using TordaRen.Common.Enums;
using TordaRen.Contract.Entities.Update;
using Xunit;

namespace TordaRen.Tests.Core;

public class ChangelogTests
{
    [Fact]
    public void An_update_whose_changelog_holds_odd_shapes_still_reads_with_the_entries_it_can_use()
    {
        // A category given as one localized entry, an array entry that can't be read, and an entry
        // without the app's language.
        var info = JsonSerializer.Deserialize<UpdateInfo>("""
            {"Version": "2.1.0", "MinSupportedVersion": "1.0", "DownloadUrl": "https://updates.test/setup.exe", "Checksum": "ab",
             "Changelog": {"added": {"de-DE": "Neue Karte"}, "fixed": ["Reconnect after sleep", {"en-US": 5}]}}
            """);

        Assert.Equal(new Version(2, 1, 0), info.Version);
        Assert.Equal("Neue Karte", Assert.Single(info.Changelog.Added).ToString(ApplicationLanguage.English));
        Assert.Equal("Reconnect after sleep", Assert.Single(info.Changelog.Fixed).ToString());
    }
}
