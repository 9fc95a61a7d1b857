/*
 * Stores secrets by account name behind ISecretStore, whose IsSaved defaults to checking Read for
 * null. InMemorySecretStore keeps them in a locked dictionary, where a null or empty write removes
 * the entry. Secrets routes each provider key, the Anthropic key and the mail key through the
 * replaceable Store, and creates a mail key when none exists.
 */
using System.Security.Cryptography;
using Localization;

namespace Meow.Core;

/// <summary>Keeps the keys the service runs on. <see cref="InMemorySecretStore"/> is for tests.</summary>
public interface ISecretStore
{
    /// <summary>What is saved under this account, or null when there is nothing.</summary>
    string? Read(string account);
    void Write(string account, string? value);

    /// <summary>Whether something is saved under this account.</summary>
    bool IsSaved(string account) => Read(account) != null;
}

/// <summary>Keys held in memory only. <see cref="Secrets.Store"/> defaults to this until the app sets it.</summary>
public sealed class InMemorySecretStore : ISecretStore
{
    private readonly Dictionary<string, string> values = new();

    public string? Read(string account)
    {
        // Every access locks the dictionary, so concurrent reads and writes do not interleave.
        lock (values)
            return values.TryGetValue(account, out string? v) ? v : null;
    }

    public void Write(string account, string? value)
    {
        lock (values)
        {
            // Empty values are never stored, so IsSaved is false after an empty string is written.
            if (string.IsNullOrEmpty(value))
                values.Remove(account);
            else
                values[account] = value;
        }
    }
}

/// <summary>Reads and writes the app's keys through <see cref="Store"/>.</summary>
public static class Secrets
{
    public const string AnthropicAccount = "anthropic-api-key";

    /// <summary>The Anthropic key.</summary>
    public static string? AnthropicKey
    {
        get => Store.Read(StringTable.LocalizedString336());
        set => Store.Write(StringTable.LocalizedString336(), value);
    }

    /// <summary>The key the chosen service is reached with, or null when none is saved.</summary>
    public static string? ApiKey(ProviderInfo provider) => Store.Read(provider.Account);

    /// <summary>
    /// Uses the interface default unless the store overrides IsSaved.
    /// </summary>
    public static bool IsSaved(ProviderInfo provider) => Store.IsSaved(provider.Account);

    /// <summary>Saves or clears a key for the provider.</summary>
    public static void SetApiKey(ProviderInfo provider, string? value) => Store.Write(provider.Account, value);

    public const string MailAccount = "mail-extension-key";

    /// <summary>Reading it does not create one: <see cref="MailKeyCreatingIfNeeded"/> does.</summary>
    public static string? MailKey
    {
        get => Store.Read(StringTable.LocalizedString395());
        set => Store.Write(StringTable.LocalizedString395(), value);
    }

    /// <summary>The mail key, created first when there is none.</summary>
    public static string MailKeyCreatingIfNeeded()
    {
        // A null key and an empty key are both treated as absent.
        string key = MailKey ?? "";
        if (key.Length > 0)
            return key;

        // 24 random bytes give a 48-character lowercase hex key, which is saved before it is
        // returned.
        key = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        MailKey = key;
        return key;
    }

    /// <summary>Where keys are kept; in memory until the app sets another store.</summary>
    public static ISecretStore Store { get; set; } = new InMemorySecretStore();
}
