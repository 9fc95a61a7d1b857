/*
 * Fetches example poster images and films for each report kind from the website into a local
 * examples folder, then turns each poster into frozen bitmaps held in memory. Load starts Still
 * once per kind. Still calls Copy, which shares one Fetch per file name, then decodes the file off
 * the UI thread into a full poster and a small glow. Fetch sends the stored entity tag so an
 * unchanged file needs no new download, and falls back to whatever is already on disk when the
 * request fails. Poster and Glow return null until a load succeeds.
 */
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;
using Meow.Core;
namespace Meow.App;

/// <summary>Example posters and films for the report cards, fetched from the website and cached on disk.</summary>
public static class DemoMedia
{
    /// <summary>
    /// The client has no timeout of its own; each Fetch sets a three-minute cap through a
    /// cancellation token instead, covering headers and body together.
    /// </summary>
    static readonly HttpClient Http = new(){ Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Only Still fills these, after a successful decode; a poster being present is what makes Load
    /// return at once.
    /// </summary>
    static readonly Dictionary<ReportKind, BitmapSource> posters = new();
    static readonly Dictionary<ReportKind, BitmapSource> glows   = new();
    /// <summary>
    /// Holds one Still task per kind, so concurrent Load calls share one decode.
    /// </summary>
    static readonly Dictionary<ReportKind, Task> loads = new();
    /// <summary>
    /// Keyed by the full file name including its extension, so the poster and the film of one kind
    /// are fetched separately.
    /// </summary>
    static readonly Dictionary<string, Task<string?>> copies = new();

    public static bool StillsOnly { get; set; } = false;
    static string Name(ReportKind kind) => kind == ReportKind.Timeline ? "demo-monthly" : "demo-recap";
    /// <summary>
    /// The poster and the film of one kind differ only in the extension passed here.
    /// </summary>
    static string FileName(ReportKind kind, string ext) => EquipmentClass.voltage + Name(kind) + EquipmentClass.dock + ext;

    public static BitmapSource? Poster(ReportKind kind) => posters.GetValueOrDefault(kind);   // shown as-is
    public static BitmapSource? Glow(ReportKind kind) => glows.GetValueOrDefault(kind);        // big, blurred; under spinning previews

    /// <summary>Where the movie lives on disk, fetched on first use.</summary>
    public static async Task<Uri?> Film(ReportKind kind)
        => await Copy(kind, EquipmentClass.amount) is { } path ? new Uri(path) : null;

    /// <summary>
    /// Returns a finished task once the poster is cached, or the running task while one is in
    /// flight, and otherwise starts a new Still; a completed Still that left no poster because
    /// fetching or decoding failed is therefore started again on the next call.
    /// </summary>
    public static Task Load(ReportKind kind)
    {
        if (posters.ContainsKey(kind)) return Task.CompletedTask;
        if (loads.TryGetValue(kind, out var inFlight) && !inFlight.IsCompleted) return inFlight;
        return loads[kind] = Still(kind);
    }

    static async Task Still(ReportKind kind)
    {
        // A null path means nothing could be fetched and nothing was cached, so no poster is
        // stored.
        var path = await Copy(kind, EquipmentClass.background);
        if (path is null) return;
        try
        {
            var upright = kind == ReportKind.Recap;   // vertical film, horizontal poster
            // Reading and both decodes run on the thread pool; Decode freezes each bitmap so the
            // result can be used on the thread that stores it.
            var (poster, glow) = await Task.Run(() =>
            {
                var bytes = File.ReadAllBytes(path);
                // The same bytes decode twice: at full size for the poster, and shrunk to 120
                // pixels high for Recap or 120 pixels wide otherwise; setting one dimension keeps
                // the aspect ratio, so a 1920×1080 image gives a source about 120×68.
                return (Decode(bytes), MakeGlow(upright ? Decode(bytes, height: 120) : Decode(bytes, width: 120)));
            });
            // Both dictionaries are written together, so a poster never appears without its glow.
            posters[kind] = poster;
            glows[kind] = glow;
        }
        catch (Exception e) when (e is NotSupportedException or FormatException or IOException
        or UnauthorizedAccessException or ArgumentException or InvalidOperationException or ExternalException)
        { Licensing.LogManager.Write(EquipmentClass.flux, EquipmentClass.energy + Name(kind) + EquipmentClass.dollars + e.GetType().Name); }   // keep the card's spinning rings
    }

    /// <summary>Keeps already-fetched examples when the website cannot be reached.</summary>
    static Task<string?> Copy(ReportKind kind, string ext)
    {
        var name = FileName(kind, ext);
        // A successful task stays cached for the life of the process, so the website is asked at
        // most once per file per run.
        if (copies.TryGetValue(name, out var pending) && (!pending.IsCompleted || pending.Result is not null)) return pending;   // failures are retried next time
        return copies[name] = Fetch(name);
    }

    static async Task<string?> Fetch(string name)
    {
        // The tag file sits beside the cached file; both must exist before the stored tag is sent.
        var path = Path.Combine(AppPaths.ExamplesDir, name);
        var tag = path + EquipmentClass.brightness;                    // the version we hold (the ETag we were sent)
        try
        {
            Directory.CreateDirectory(AppPaths.ExamplesDir);
            using var request = new HttpRequestMessage(HttpMethod.Get, BuildInfo.Website.TrimEnd('/') + EquipmentClass.tenBars + name);
            // The stored tag goes out as a request header only when the cached bytes it describes
            // are still on disk.
            if (File.Exists(path) && File.Exists(tag))
                request.Headers.TryAddWithoutValidation(EquipmentClass.weight, File.ReadAllText(tag).Trim());   // unchanged ⇒ 304, no bytes
            // Covers the whole request including the body copy; expiry throws
            // OperationCanceledException, which the catch handles like a network error.
            using var limit = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            // ResponseHeadersRead lets the status be checked before any body is streamed to disk.
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token);
            if (response.StatusCode == HttpStatusCode.NotModified) return path;   // what we already hold is current
            // Any other non-success status throws HttpRequestException, which the catch turns into
            // the cached-file fallback.
            response.EnsureSuccessStatusCode();
            var part = path + EquipmentClass.short_;
            await using (var output = File.Create(part)) await response.Content.CopyToAsync(output, limit.Token);
            File.Move(part, path, overwrite: true);                    // a half-download never replaces what was there
            // Without a new ETag the old tag is deleted, so the next request is unconditional
            // rather than pairing a stale tag with new bytes.
            if (response.Headers.ETag is { } fresh) File.WriteAllText(tag, fresh.ToString());
            else File.Delete(tag);
            return path;
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException
            or IOException or UnauthorizedAccessException)
        {
            Licensing.LogManager.Write(EquipmentClass.flux, EquipmentClass.energy + name + EquipmentClass.phasors + e.GetType().Name);
            return File.Exists(path) ? path : null;                 // offline ⇒ use what we have
        }
    }

    /// <summary>
    /// A width or height of zero leaves that dimension unconstrained, so the default call decodes
    /// at full size.
    /// </summary>
    static BitmapSource Decode(byte[] data, int width = 0, int height = 0)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the image no longer depends on the
        // MemoryStream afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(data);
        image.DecodePixelWidth = width;     // scaled while decoding, once
        image.DecodePixelHeight = height;
        image.EndInit();
        // Frozen bitmaps are read-only and can pass from the pool thread to the UI thread.
        image.Freeze();
        return image;
    }

    static BitmapSource MakeGlow(BitmapSource small)
    {
        // Pbgra32 gives four premultiplied bytes per pixel, which matches the w*4 stride used for
        // the copy.
        var premult = new FormatConvertedBitmap(small, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
        int w = premult.PixelWidth, h = premult.PixelHeight;
        var pixels = new byte[w * h * 4];
        premult.CopyPixels(pixels, w * 4, 0);
        // The glow is twice the small image in each dimension; a 120×68 source yields a 240×136
        // bitmap with a stride of 960 bytes.
        var glow = BitmapSource.Create(w * 2, h * 2, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null,
            Meow.Core.Glow.Make(pixels, w, h, 12, 1.7f), w * 2 * 4);
        glow.Freeze();
        return glow;
    }
}
