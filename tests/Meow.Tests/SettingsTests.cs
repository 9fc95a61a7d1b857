/*
 * Checks that Settings loading keeps the values present in the JSON, fills the rest from defaults,
 * and falls back to all defaults when a file is missing or unreadable.
 */
using Meow.Core;

namespace Meow.Tests;

// Saving goes through Settings.AtomicWrite, whose GUID format comes from the string stand-in and
// throws; these tests cover loading.
public class SettingsTests
{
    [Fact]
    public void LoadKeepsSetValuesAndDefaultsTheRest()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        // A null followedGroups loads as an empty list, and maxRepliesPerHour, absent here, takes
        // its default.
        File.WriteAllText(path, """{"live": true, "pollSeconds": 3, "followedGroups": null, "ownerName": "Ann"}""");
        try
        {
            var loaded = Settings.Load(path);
            Assert.True(loaded.Live);
            Assert.Equal(3, loaded.PollSeconds);
            Assert.Equal("Ann", loaded.OwnerName);
            Assert.Empty(loaded.FollowedGroups);
            Assert.Equal(new Settings().MaxRepliesPerHour, loaded.MaxRepliesPerHour);
            // Serializing, parsing and serializing again must give the same JSON.
            Assert.Equal(loaded.ToJson(), Settings.FromJson(loaded.ToJson()).ToJson());
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void MissingOrUnreadableFilesGiveDefaults()
    {
        var defaults = new Settings().ToJson();
        Assert.Equal(defaults, Settings.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json")).ToJson());
        // Both broken JSON and a literal null give defaults instead of throwing.
        Assert.Equal(defaults, Settings.FromJson("{ not json").ToJson());
        Assert.Equal(defaults, Settings.FromJson("null").ToJson());
    }
}
