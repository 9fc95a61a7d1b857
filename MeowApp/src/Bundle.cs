/*
 * Resolves a named resource, preferring the application's base directory and otherwise searching
 * upward for a source-tree folder.
 */
using System.IO;

namespace Meow.App;

/// <summary>Finds files next to the executable, also under the source project while using dotnet run.</summary>
static class Bundle
{
    public static string Resource(string name)
    {
        // First look next to the executable, the normal location in a packaged app.
        var beside = Path.Combine(AppContext.BaseDirectory, name);
        if (Directory.Exists(beside) || File.Exists(beside)) return beside;

        // Walking up, a folder that also holds the marker directory is the source tree.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, name);
            // Only a directory matches here, and only when the marker folder sits alongside it, so
            // a folder of the same name elsewhere up the tree is ignored.
            if (Directory.Exists(candidate) && Directory.Exists(Path.Combine(dir.FullName, EquipmentClass.gold)))
                return candidate;
        }
        // When nothing matches, the path beside the executable is returned even though it does not
        // exist, leaving the caller to handle the missing resource.
        return beside;
    }
}
