/*
 * The app's named texts, file names, paths and formats, one place each. The texts are the English
 * (or, where the caller pairs them so, the Chinese) side of a Translate call; names and paths are
 * what Windows, Chrome and the crash reporter use on disk.
 */
namespace Meow.App;

public static class Strings
{
    // Chrome, where it is installed and how its profiles record the sidekick.
    public const string ChromeAppPathKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe";
    public const string ChromeVendorFolder = "Google", ChromeFolder = "Chrome", ChromeApplicationFolder = "Application",
        ChromeExecutable = "chrome.exe", ChromeUserDataFolder = "User Data";
    public const string PreferencesFile = "Preferences", SecurePreferencesFile = "Secure Preferences";
    public const string ExtensionsSection = "extensions", ExtensionSettings = "settings", ExtensionEntry = "jfjgfdgkpmhflhelhjgkdfcmdblmfdnm";
    public const string PairPageStart = "http://localhost:", PairCodeQuery = "/pair?code=";
    public const string SidekickSite = "https://app.meow.example/sidekick", MailSite = "https://mail.google.com/";

    // The diagnostics bundle.
    public const string StampFormat = "yyyy-MM-dd HH-mm-ss", GuidFormat = "N";
    public const string StagingFolderPrefix = "meow-diagnostics-", BundleFolderPrefix = "Meow-diagnostics-";
    public const string ZipNameEnglish = "Meow diagnostics", ZipNameChinese = "Meow 诊断信息", NameSeparator = " ", ZipExtension = ".zip";
    public const string DiagnosticsSentKey = "diagnostics", DiagnosticsSentValue = "bundle written";
    public const string DroppedPrefix = "Dropped";
    public const string CrashVendorFolder = "Microsoft", CrashAppFolder = "Windows", CrashServiceFolder = "WER", CrashFolder = "ReportArchive";
    public const string CrashVersionPattern = "AppCrash_Meow*", CrashFile = "Report.wer", CrashReportPrefix = "crash-";
    public const string ExplorerExecutable = "explorer.exe", SelectArgumentStart = "/select,\"", SelectArgumentEnd = "\"";

    // The language picker.
    public const string EnglishTag = "en", ChineseTag = "zh", PickerAutomationName = "Language";

    // The people room and its films.
    public const string RecapTitle = "Recap", TimelineTitle = "Timeline", RecapReport = "Meow recap";
    public const string ComingSoon = "Coming soon", SoundOn = "Sound on", SoundOff = "Mute";
    public const string FilmEnd = "The end", FilmAsk = "Let the past light up the present", FilmReplay = "Replay";
    public const string BrandTagline = "Your galaxy assistant", EnterLicense = "输入授权码", EnterLicenseEn = "Enter a licence key";
    public const string SortMe = "Your people, in time", SortMeTitle = "Sort your memories";
    public const string FilmUpgrade = "Get a licence to watch ", FilmRecapCta = "Watch your recap", FilmTimelineCta = "Watch your timeline",
        Discover = "Discover your people";
    public const string FilmContacts = "Contacts", FilmPrivacy = "Contacts stay on this computer.";
    public const string StopScan = "Stop", DeleteContactData = "Delete contact data", DeleteContactDataTitle = "Delete contact data?",
        DeleteContactDataDetail = "The contacts read from this computer are removed from Meow.", Cancel = "Cancel";
    public const string NotScanned = "Not read yet", ScannedAt = " · ", CountComplete = " so far";
    public const string AllowContacts = "Read contacts", RescanText = "Read again", FinishScan = "Finish reading";
    public const string AllowContactsTitle = "Read your contacts?", AllowContactsDetail = "Meow reads the contacts already on this computer. ",
        GalaxyTour = "Start";
    public const string FilmPermissionNote = "」。Windows 可能会请求一次查看联系人的权限。";
    public const string FilmLogPrefix = "film ", FilmOpened = " opened", FilmDurationSeparator = ", ", FilmSecondsUnit = " s", FilmFailed = " failed: ";
    public const string DownloadsFeature = "downloads";
}

public static class StringCatalog
{
    public const string UiCopy = "Copy", UiCopyZh = "复制", UiCopied = "Copied", UiCopiedZh = "已复制";
    public const string UiSave = "Save a diagnostic report", UiSaveZh = "保存诊断报告";
    public const string MsgDiagnosticReport = "Diagnostic report", MsgDiagnosticReportZh = "诊断报告";
    public const string SaveReportFailed = "Could not save the report: ", SaveReportFailedZh = "无法保存报告：";
    public const string MsgWriteGmail = "Write in Gmail", MsgWriteGmailZh = "用 Gmail 写信";
    public const string MsgDefaultMailApp = "Use my mail app", MsgDefaultMailAppZh = "用我的邮件应用";
    public const string MsgContact = "Contact us", MsgContactZh = "联系我们";
    public const string MsgFeedbackAddress = "Write to " + Contact.Email, MsgFeedbackAddressZh = "写信到 " + Contact.Email;
    public const string MsgFeedbackPrivacy = "Only what you send is shared.", MsgFeedbackPrivacyZh = "只会分享你发送的内容。";
}

public static class Strs
{
    public const string Checking = "Checking…", PreparingScan = "正在准备读取…";
    public const string Preparing = "Preparing…", PreparingZh = "正在准备…";
    public const string ScanNote = "Contacts are read on this computer only.", ScanNoteZh = "联系人只在这台电脑上读取。";
    public const string PressToCancel = "Press Esc to cancel", PressToCancelZh = "按 Esc 取消";
    public const string Restart = "or restart Meow", RestartZh = "或重新启动 Meow";
}

public static class UiStrings
{
    /// <summary>Texts looked up by key; an unknown key reads as itself.</summary>
    public static class Landing
    {
        public static string Text(string key) => key switch
        {
            "diagnostics_save_failed_detail" => Meow.Core.Language.Translate(
                "The report could not be saved. Check that the folder can be written to and try again.",
                "无法保存报告。请检查文件夹是否可写，然后重试。"),
            _ => key,
        };
    }
}
