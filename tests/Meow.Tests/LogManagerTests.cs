/*
 * Checks that LogManager encrypts log lines and exported support files to a P-256 recipient key,
 * and that pseudonyms stay stable across restarts. The test plays the recipient: Decrypt rebuilds
 * the shared key from the ephemeral point in a file's first line, then opens a later line with
 * AES-GCM.
 */
using System.Security.Cryptography;
using System.Text;
using Licensing;
using Localization;

namespace Meow.Tests;

public class LogManagerTests
{
    // Redoes the recipient's side of the agreement: each key line carries the ephemeral point.
    private static string Decrypt(ECDiffieHellman recipient, string keyLine, string line)
    {
        // After a fixed prefix, the key line is base64 of an uncompressed point: byte 4, a 32-byte
        // X, then a 32-byte Y, sliced that way below.
        var ephemeralBytes = Convert.FromBase64String(keyLine[StringTable.LocalizedString641().Length..]);
        var recipientBytes = new byte[65];
        recipientBytes[0] = 4;
        var q = recipient.ExportParameters(false).Q;
        q.X!.CopyTo(recipientBytes, 1);
        q.Y!.CopyTo(recipientBytes, 33);
        using var ephemeral = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = ephemeralBytes[1..33], Y = ephemeralBytes[33..65] },
        });
        // The HMAC salt is the 65-byte ephemeral point followed by the 65-byte recipient point,
        // and HKDF stretches the result to a 32-byte AES key.
        var secret = recipient.DeriveKeyFromHmac(ephemeral.PublicKey, HashAlgorithmName.SHA256, [.. ephemeralBytes, .. recipientBytes]);
        var key = HKDF.Expand(HashAlgorithmName.SHA256, secret, 32, Encoding.UTF8.GetBytes(StringTable.LocalizedString640()));
        var data = Convert.FromBase64String(line);
        // Each line is base64 of a 12-byte nonce, the ciphertext and a 16-byte tag, so the
        // plaintext is 28 bytes shorter than the data.
        var plain = new byte[data.Length - 28];
        using var aes = new AesGcm(key, 16);
        aes.Decrypt(data[..12], data[12..^16], data[^16..], plain);
        return Encoding.UTF8.GetString(plain);
    }

    private static string[] Lines(string path) =>
        File.ReadAllText(path).Split(StringTable.LocalizedString111(), StringSplitOptions.RemoveEmptyEntries);

    [Fact]
    public void LinesAndExportedFilesAreEncryptedForTheRecipient()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        using var recipient = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var q = recipient.ExportParameters(false).Q;
        var publicKey = Convert.ToBase64String([4, .. q.X!, .. q.Y!]);
        var logs = Path.Combine(root, "logs");
        var saltPath = Path.Combine(root, "salt");

        LogManager.Start(logs, saltPath, publicKey);
        var pseudonym = LogManager.Pseudonymize("Alice");
        LogManager.Write("test", "hello from the test");
        LogManager.ExportSupportBundle(Path.Combine(root, "out"), new[] { ("extra", "extra content") });
        LogManager.Stop();
        // Restarting with the same salt file must give the same pseudonym, even for the padded
        // name.
        LogManager.Start(logs, saltPath, publicKey);
        Assert.Equal(pseudonym, LogManager.Pseudonymize(" Alice "));
        LogManager.Stop();

        // The stand-in's file pattern (LocalizedString109) matches no day file, so the export copies none here.
        var log = Lines(Directory.GetFiles(logs).Single(file => file.EndsWith(StringTable.LocalizedString110())));
        Assert.DoesNotContain(log, line => line.Contains("hello"));
        // The first line holds the key and is skipped; no line shows plaintext, but one decrypts
        // to the category, a separator and the message.
        Assert.Contains(log.Skip(1), line => Decrypt(recipient, log[0], line).EndsWith("test" + StringTable.LocalizedString104() + "hello from the test"));
        var exported = Lines(Path.Combine(root, "out", "extra" + StringTable.LocalizedString110()));
        Assert.Equal("extra content", Decrypt(recipient, exported[0], exported[1]));
    }
}
