/*
 * The reply providers the settings can name. Each ProviderInfo carries its id (the settings value),
 * its label, the secret-store account its key is kept under, its endpoint, its default model and
 * the hint shown in the key field. Get falls back to DeepSeek, as Settings.FromJson does.
 */
namespace Meow.Core;

/// <summary>Describes one reply provider.</summary>
public sealed record ProviderInfo(string Id, string Label, string Account, string? BaseUrl, string DefaultModel, string KeyPrompt);

/// <summary>The known providers.</summary>
public static class Providers
{
    public static readonly ProviderInfo Anthropic = new("anthropic", "Anthropic", Secrets.AnthropicAccount,
        "https://api.anthropic.com", Settings.DefaultModel, "sk-ant-…");

    public static readonly ProviderInfo DeepSeek = new("deepseek", "DeepSeek", "deepseek-api-key",
        "https://api.deepseek.com", "deepseek-chat", "sk-…");

    public static readonly ProviderInfo Custom = new("custom", "Custom", "custom-api-key", null, "", "API key");

    public static readonly IReadOnlyList<ProviderInfo> All = [Anthropic, DeepSeek, Custom];

    public static ProviderInfo Get(string id) => All.FirstOrDefault(p => p.Id == id) ?? DeepSeek;
}
