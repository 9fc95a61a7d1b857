/*
 * Keys of the shared brushes, styles and fonts in the application's resources (App.xaml), so a
 * window names a resource rather than spelling its key.
 */
namespace Meow.App;

public static class BrushToken
{
    public const string Accent = "Accent", Border = "Separator", Grayish = "TextTertiary", Secondary = "TextSecondary",
        Subtle = "Subtle", Sidebar = "Sidebar", LoweredBackground = "SegButton", RaisedBackground = "SurfaceElevated";
}

public static class WindowsTemplates
{
    public const string ChromeButton = "ChromeButton", IconButton = "IconCell", Menu = "Menu", Primary = "Primary", Tab = "SegButton";
}

public static class WindowsFonts
{
    public const string Heading = "HeadingFont", Body = "BodyFont";
}
