/*
 * Persists the app's settings as one indented JSON file in the support folder. The file is read
 * once, when the class is first used; each property setter updates the in-memory copy and then
 * rewrites the whole file. Nullable switches left unset fall back to on. The two server settings
 * are only read from the file, and an empty string there counts as missing.
 */
using System.IO;
using Meow.Core;
using System.Text.Json;

namespace Meow.App;

public static class AppState
{
    sealed class Data
    {
        public bool   SetupDone          { get; set; }
        public bool   WasRunning         { get; set; }
        public string? LicenseInfo       { get; set; }
        public string? LicenseServers    { get; set; }
        public bool?  UpdateAutoCheck    { get; set; }
        public bool?  KeepAwake          { get; set; }
        public string? UpdateServers     { get; set; }
        public DateTime? ReportOpenedAt  { get; set; }
        public DateTime? TimelineOpenedAt { get; set; }
        public bool PeopleShownAfterScan { get; set; }
    }

    static readonly string FilePath = Path.Combine(AppPaths.SupportDir, EquipmentClass.bond);
    /// <summary>
    /// Initialised on first access to AppState, so no caller has to load it explicitly.
    /// </summary>
    static Data data = Load();

    static Data Load()
    {
        // Any failure here, such as a missing file, bad JSON or denied access, yields default
        // settings instead of an exception.
        try
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            // Case-insensitive matching lets keys in any casing match; a JSON null literal gives a
            // default object.
            return JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath), options) ?? new Data();
        }
        catch { return new Data(); }
    }

    static void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Only IOException is absorbed; other write failures reach the caller of the setter.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (IOException) { }
    }

    public static bool SetupDone { get => data.SetupDone; set { data.SetupDone = value; Save(); } }

    public static bool WasRunning { get => data.WasRunning; set { data.WasRunning = value; Save(); } }

    public static string? LicenseInfo { get => data.LicenseInfo; set { data.LicenseInfo = value; Save(); } }
    public static string? LicenseServers { get => data.LicenseServers?.Length > 0 ? data.LicenseServers : null; }   // null ⇒ the account's own

    /// <summary>
    /// A null in the file means the user never chose, so auto-check defaults to on; once set, false
    /// is kept.
    /// </summary>
    public static bool UpdateAutoCheck { get => data.UpdateAutoCheck ?? true; set { data.UpdateAutoCheck = value; Save(); } }

    /// <summary>Keep the display and the PC awake while uploading.</summary>
    public static bool KeepAwake { get => data.KeepAwake ?? true; set { data.KeepAwake = value; Save(); } }

    public static string? UpdateServers { get => data.UpdateServers?.Length > 0 ? data.UpdateServers : null; }   // null ⇒ the site default

    /// <summary>Last moment the report opened while loaded, for the monthly before/after prompt.</summary>
    public static DateTime? ReportOpenedAt { get => data.ReportOpenedAt; set { data.ReportOpenedAt = value; Save(); } }

    public static DateTime? TimelineOpenedAt { get => data.TimelineOpenedAt; set { data.TimelineOpenedAt = value; Save(); } }

    public static bool PeopleShownAfterScan { get => data.PeopleShownAfterScan; set { data.PeopleShownAfterScan = value; Save(); } }
}
