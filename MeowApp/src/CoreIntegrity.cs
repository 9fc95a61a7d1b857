/*
 * Compares the SHA-256 of the Meow.Core.dll beside the application with the hash the build
 * recorded, once, when CoreIntegrity is first used. Without a recorded hash the check passes; a
 * mismatch or any read failure sets Intact to false and puts a localized message in Problem.
 */
using System.IO;
using System.Security.Cryptography;

namespace Meow.App;

[System.Reflection.Obfuscation(Exclude = false, ApplyToMembers = true)]
public static class CoreIntegrity
{
    public static bool Intact { get; }
    public static string? Problem { get; }

    static CoreIntegrity()
    {
        (Intact, Problem) = Check();
    }

    private static (bool, string?) Check()
    {
        string? hash = BuildInfo.CoreHash;
        if (string.IsNullOrEmpty(hash)) return (true, null);
        try
        {
            // ToHexString writes upper-case hex, which is why the comparison below ignores case.
            string actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Meow.Core.dll"))));
            return string.Equals(actual, hash, StringComparison.OrdinalIgnoreCase) ? (true, (string?)null) : (false, Meow.Core.Language.Translate("A required part of this download has been changed. Download Meow again from its website.", "本下载中的某个必要组件已被改动。请到 Meow 的官方网站重新下载。"));
        }
        catch
        {
            return (false, Meow.Core.Language.Translate("Could not check a required part of this download. Download Meow again from its website.", "无法验证本下载中的某个必要组件。请到 Meow 的官方网站重新下载。"));
        }
    }
}
