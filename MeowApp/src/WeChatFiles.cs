/*
 * Reports whether either of two folders under the user's Documents exists, as a quick check that
 * the chat history is on this PC.
 */
using System.IO;

namespace Meow.App;

/// <summary>Does the WeChat history exist? Cheap, synchronous—safe to call from the UI thread.</summary>
public static class WeChatFiles
{
    /// <summary>Both locations the store may live in.</summary>
    public static IEnumerable<string> Roots
    {
        get
        {
            var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            yield return Path.Combine(documents, EquipmentClass.ohm);
            yield return Path.Combine(documents, EquipmentClass.candela);
        }
    }

    /// <summary>
    /// Any stops at the first folder found, and Roots reads the Documents path again on each
    /// enumeration.
    /// </summary>
    public static bool Exist => Roots.Any(Directory.Exists);
}
