/*
 * Covers the contact layer. It turns label and value rows from a profile page into a Contact,
 * merges scans into a ContactDirectory, ages out remembered chat facts in KnownChats, grades
 * Compatibility facts, and keeps keys through Secrets. Each test builds its own objects from
 * literals. The exception is Secrets, which works through a static Store that the key test
 * replaces first.
 */
using Meow.Core;
using static Localization.StringTable;

namespace Meow.Tests;

public class ContactsTests
{
    private static Contact Named(string id, string name) => new() { WeChatId = id, DisplayName = name };

    [Fact]
    public void ProfilePageBecomesAContact()
    {
        // The expected contact has " Alice " trimmed to "Alice", the id taken from the "value" row
        // that follows its label row, and the empty entry in the tag list dropped.
        var profile = ContactProfile.Parse(new[]
        {
            (LocalizedString75(), " Alice "),
            (LocalizedString73(), LocalizedString76() + ":"),
            ("value", "wxid_alice"),
            (LocalizedString74(), LocalizedString78()),
            ("value", "work, friends,,old"),
        });
        var contact = ContactProfile.ToContact(profile, new DateTime(2026, 1, 2));

        Assert.Equal(("wxid_alice", "Alice"), (contact!.WeChatId, contact.DisplayName));
        Assert.Equal(new[] { "work", "friends", "old" }, contact.Tags);
        // A profile parsed from a single name row gives null from ToContact.
        Assert.Null(ContactProfile.ToContact(ContactProfile.Parse(new[] { (LocalizedString75(), "Bob") })));
    }

    [Fact]
    public void CompleteScanReplacesStoredContactsAndPartialScanAdds()
    {
        var directory = new ContactDirectory(null);
        directory.Merge(new[] { Named("a", "Ann"), Named("b", "Bo") }, deactivatedRows: 5);
        // Merges that are not complete only add: "Bo" now names two contacts, so Only returns null
        // for it, and DeactivatedRows keeps the first merge's 5 rather than taking 3.
        directory.Merge(new[] { Named("c", "Bo") }, deactivatedRows: 3);

        Assert.Equal(2, directory.CountNamed("Bo"));
        Assert.Null(directory.Only("Bo"));
        Assert.Equal("a", directory.Only("Ann")!.WeChatId);
        Assert.Equal(5, directory.DeactivatedRows);

        // A complete merge replaces the stored list with Di, yet Ann stays because her name is in
        // passedOver; DeactivatedRows resets to 0 and Complete turns true.
        directory.Merge(new[] { Named("d", "Di") }, passedOver: new HashSet<string> { "Ann" }, complete: true);

        Assert.Equal(new[] { "Ann", "Di" }, directory.Contacts.Select(c => c.DisplayName));
        Assert.Equal(0, directory.DeactivatedRows);
        Assert.True(directory.Complete);
    }

    [Fact]
    public void KnownChatsForgetFactsPastTheirAge()
    {
        var now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var known = new KnownChats(null, () => now);
        known.Remember(ChatKind.Group, "Team");
        // Remembering Unknown after Group does not overwrite the known kind, and the id is stored
        // trimmed.
        known.Remember(ChatKind.Unknown, "Team");
        known.RememberWeChatId(" wxid_team ", "Team");

        now = now.AddHours(2);
        Assert.Equal(ChatKind.Group, known.Kind("Team"));
        // A one-hour maximum age hides a fact that is two hours old; once Lifetime has also
        // passed, both kind and id are gone.
        Assert.Null(known.Kind("Team", TimeSpan.FromHours(1)));
        Assert.Equal("wxid_team", known.WeChatId("Team"));
        now = now.Add(KnownChats.Lifetime);
        Assert.Null(known.Kind("Team"));
        Assert.Null(known.WeChatId("Team"));
    }

    [Fact]
    public void CompatibilityStopsOnlyOnCriticalMisses()
    {
        var good = new Compatibility.Facts
        {
            Window = true, LoggedIn = true, English = false, OnChats = true, SessionRows = 3, NamedSessionRows = 3,
            SearchField = false, ChatOpen = true, ChatName = true, MessageList = true, Input = true,
        };

        var searchMissing = new Compatibility("1.0.1.0", good);
        Assert.True(searchMissing.Passed);
        Assert.Single(searchMissing.Failures);
        Assert.True(searchMissing.Verified);
        // One unnamed session row is enough to fail, while the missing search field adds a failure
        // that still passes and stays verified.
        Assert.False(new Compatibility("1.0.1.0", good with { NamedSessionRows = 2 }).Passed);
        // With no window found, five checks are skipped, so the result passes without being
        // verified.
        var noWindow = new Compatibility("2.0", new Compatibility.Facts());
        Assert.True(noWindow.Passed);
        Assert.False(noWindow.Verified);
        Assert.Equal(5, noWindow.Items.Count(i => i.State == Compatibility.State.Skipped));
    }

    [Fact]
    public void MailKeyIsCreatedOnceAndProviderKeysAreKeptPerAccount()
    {
        Secrets.Store = new InMemorySecretStore();
        var key = Secrets.MailKeyCreatingIfNeeded();

        // The mail key is 48 characters, a second call returns the same key, and saving an empty
        // API key counts as not saved.
        Assert.Equal(48, key.Length);
        Assert.Equal(key, Secrets.MailKeyCreatingIfNeeded());
        Secrets.SetApiKey(Providers.DeepSeek, "sk-1");
        Assert.Equal("sk-1", Secrets.ApiKey(Providers.DeepSeek));
        Assert.False(Secrets.IsSaved(Providers.Custom));
        Secrets.SetApiKey(Providers.DeepSeek, "");
        Assert.False(Secrets.IsSaved(Providers.DeepSeek));
    }
}
