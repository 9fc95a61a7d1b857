/*
 * Builds localized links into the website and wording that depends on the chosen model provider.
 * Page joins the build's website base with a zh/ prefix for any language but English. KeyGuide
 * takes its anchor from ProviderText.GuideSection, so those section names must match the anchors
 * on the guide page.
 */
using Meow.Core;

namespace Meow.App;

/// <summary>Links into the Meow website. The base address comes from the build.</summary>
public static class Website
{
    /// <summary>
    /// Trailing slashes on the base are trimmed first, so a base with or without '/' gives the same
    /// link; for example, the pricing path becomes zh/pricing in any language but English.
    /// </summary>
    private static string Page(string path)
    {
        var en = Core.Language.Current == Core.AppLanguage.English;
        return BuildInfo.Website.TrimEnd('/') + "/" + (en ? "" : "zh/") + path;
    }

    public static string Pricing => Page("pricing");

    public static string ReportExamples => Page("sample-report") + "#examples";

    public static string Account => Page("account");

    public static string KeyGuide(Core.ProviderInfo provider) => Page("guide") + "#key-" + ProviderText.GuideSection(provider);

    public static string DiagnosticsHelp => Page("report-a-problem") + "#diagnostics-help";
}

/// <summary>Wording that depends on which model provider is chosen.</summary>
public static class ProviderText
{
    /// <summary>
    /// Only Anthropic and DeepSeek get their own text; every other provider gets the Custom text.
    /// </summary>
    public static string Pitch(Core.ProviderInfo provider) =>
        provider == Core.Providers.Anthropic ? Language.Translate("Anthropic is sold separately from OpenAI; see the Pricing page for what that costs and what the API key is for.", "Anthropic 与 OpenAI 分开收费，收费与 API 密钥用途见定价页面。") :
        provider == Core.Providers.DeepSeek ? Language.Translate("DeepSeek is sold separately from OpenAI; see the Pricing page for what that costs and what the API key is for.", "DeepSeek 与 OpenAI 分开收费，收费与 API 密钥用途见定价页面。") :
        Language.Translate("Custom lets you enter any other OpenAI-compatible provider's address yourself.", "自定义可以让你自行填写任何其他兼容 OpenAI 的服务商的地址。");

    /// <summary>
    /// Custom gets a generic label, while any other provider has its Label inserted.
    /// </summary>
    public static string GetKey(Core.ProviderInfo provider) =>
        provider == Core.Providers.Custom ? Language.Translate("Get a key", "获取密钥") : Language.Translate("Get a " + provider.Label + " key", "获取 " + provider.Label + " 密钥");

    /// <summary>
    /// Anchor suffix for KeyGuide; any provider other than the two named ones maps to custom.
    /// </summary>
    public static string GuideSection(Core.ProviderInfo provider) =>
        provider == Core.Providers.Anthropic ? "anthropic" :
        provider == Core.Providers.DeepSeek ? "deepseek" : "custom";
}
