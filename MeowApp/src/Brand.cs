/*
 * Holds the brand's shared images and accent colour as static members, created once when the class
 * is first used. Logo and Wordmark are frozen bitmaps read from application resources, and AppIcon
 * is a decoded frame. Two frame lists taken from icon files back LogoAt, which picks a frame sized
 * for the system DPI and falls back to Logo when none is big enough. WordmarkImage wraps Wordmark
 * in a ready-made Image control.
 */
using System.Runtime.InteropServices;

namespace Meow.App;

/// Centralised brand tokens built around the Meow.svg brand – the accent colour, the logo,
/// the wordmark and the application icon.
public static class Brand
{
    /// <summary>
    /// Looked up in application resources on every access, so it follows the resource dictionary.
    /// AccentColor below is a fixed value and does not.
    /// </summary>
    public static System.Windows.Media.Brush Accent => Ui.Res(rr.aec.Mp());

    /// Keys of the ink brushes and the switched-on button style in the application resources.
    public const string Ink500 = "TextSecondary", Ink300 = "TextTertiary", ToggleOn = "Accent";

    public static readonly System.Windows.Media.Color AccentColor = System.Windows.Media.Color.FromRgb(255, 107, 26);

    /// Small brand mark for headers, taskbar buttons and alert panes.
    public static System.Windows.Media.ImageSource Logo { get; } = Load(rr.aec.Mq());

    /// Horizontal brand lockup, rendered without recolouring the SVG's orange wordmark.
    public static System.Windows.Media.ImageSource Wordmark { get; } = Load(rr.aec.MR());

    /// The application icon, decoded once up front.
    public static System.Windows.Media.ImageSource AppIcon { get; } = System.Windows.Media.Imaging.BitmapFrame.Create(
        new Uri(rr.aec.Mr()), System.Windows.Media.Imaging.BitmapCreateOptions.None,
        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);

    /// <summary>
    /// Every frame of the icon file is decoded during type initialisation and kept for LogoAt to
    /// choose from.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyList<System.Windows.Media.Imaging.BitmapFrame> OnFrames =
        LoadFrames(rr.aec.MS());

    private static readonly System.Collections.Generic.IReadOnlyList<System.Windows.Media.Imaging.BitmapFrame> OffFrames =
        LoadFrames(rr.aec.Ms());

    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    public static System.Windows.Controls.Image WordmarkImage()
    {
        var image = new System.Windows.Controls.Image
        {
            Source = Wordmark,
            Height = 13,
            Stretch = System.Windows.Media.Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        // The wordmark is drawn scaled down to 13 units tall, and high-quality scaling keeps the
        // downsampled lettering smooth.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(image, System.Windows.Media.BitmapScalingMode.HighQuality);
        // Gives the otherwise textless image a name for UI Automation and screen readers.
        System.Windows.Automation.AutomationProperties.SetName(image, rr.aec.Fw());
        return image;
    }

    /// Chooses the smallest source-size frame that still fits before asking WPF to resample it.
    public static System.Windows.Media.ImageSource LogoAt(double size, bool off = false)
    {
        // Converts device-independent units to physical pixels at the system DPI. For example,
        // size 16 at 144 DPI gives 24, so the smallest frame at least 24 pixels wide is chosen. If
        // no frame reaches that width, Logo is returned instead.
        var pixels = (int)Math.Round(size * GetDpiForSystem() / 96.0);
        return (off ? OffFrames : OnFrames)
            .Where(f => f.PixelWidth >= pixels)
            .OrderBy(f => f.PixelWidth)
            .FirstOrDefault() as System.Windows.Media.ImageSource ?? Logo;
    }

    private static System.Collections.Generic.IReadOnlyList<System.Windows.Media.Imaging.BitmapFrame> LoadFrames(string path)
    {
        using var stream = System.Windows.Application.GetResourceStream(new Uri(rr.aec.MQ() + path)).Stream;
        var frames = new System.Windows.Media.Imaging.IconBitmapDecoder(
            stream,
            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames;
        // Frozen frames become immutable and can be used from any thread. Frames that cannot
        // freeze are left as they are.
        foreach (var frame in frames) if (frame.CanFreeze) frame.Freeze();
        return frames;
    }

    private static System.Windows.Media.ImageSource Load(string path)
    {
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(rr.aec.MQ() + path);
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.EndInit();
        // OnLoad caching reads the image fully during EndInit, so freezing here leaves a finished,
        // immutable bitmap that every caller can share.
        image.Freeze();
        return image;
    }
}
