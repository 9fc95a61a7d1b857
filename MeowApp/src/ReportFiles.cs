/*
 * The files of the two report pages in the bundled report folder: the page, the key of its code
 * in the sealed pack, and the short label used in logs and file names.
 */
namespace Meow.App;

/// <summary>The recap page, and the pack both pages share.</summary>
public static class Package
{
    public const string Page = "recap.html", Code = "recap.js", Label = "recap", Pack = "data.meow", IconsKey = "icons/";
}

/// <summary>The timeline page.</summary>
public static class Downloads
{
    public const string Page = "timeline.html", Code = "timeline.js", Label = "timeline";
}
