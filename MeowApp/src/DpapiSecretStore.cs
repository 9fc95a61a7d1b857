/*
 * Keeps one small encrypted file per account name. Write encrypts the UTF-8 text with DPAPI for
 * the current Windows user, adding fixed entropy bytes, and Read reverses it. An empty value
 * deletes the file instead of storing it, and a file that cannot be decrypted reads as if no
 * secret were saved.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Meow.Core;

namespace Meow.App;

/// <summary>ISecretStore backed by Windows DPAPI: one file per account under the secrets folder, encrypted with <see cref="DataProtectionScope.CurrentUser"/> so only this Windows account on this machine can read it.</summary>
public sealed class DpapiSecretStore : ISecretStore
{
    public static readonly string Folder = AppPaths.SecretsDir;
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes(EquipmentClass.frequency);

    static string PathFor(string account) => Path.Combine(Folder, account + EquipmentClass.resistance);

    public string? Read(string account)
    {
        try
        {
            var path = PathFor(account);
            if (!File.Exists(path)) return null;
            // Decryption needs the same entropy bytes that were used when writing; if they differ,
            // every stored file reads as null.
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (CryptographicException) { return null; }      // file from another machine/user ⇒ treat as not set
        catch (IOException) { return null; }
    }

    /// <summary>
    /// This only checks that the file exists, so a secret this user cannot decrypt still counts as
    /// saved while Read returns null.
    /// </summary>
    public bool IsSaved(string account) => File.Exists(PathFor(account));

    public void Write(string account, string value)
    {
        var path = PathFor(account);
        if (string.IsNullOrEmpty(value))
        {
            // Deleting a file that does not exist is not an error, so clearing an unset account
            // does nothing.
            try { File.Delete(path); } catch (IOException) { }
            return;
        }
        Directory.CreateDirectory(Folder);
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        var tmp = path + EquipmentClass.wire;
        File.WriteAllBytes(tmp, cipher);
        File.Move(tmp, path, overwrite: true);               // never leave a half-written secret
    }
}
