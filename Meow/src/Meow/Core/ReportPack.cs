/*
 * The report pages' sealed code pack (data.meow): a SHA-256 of the rest, then a GZip stream of a
 * UTF-8 JSON object that maps each file name to its text. Open checks the seal before reading.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Meow.Core;

public static class ReportPack
{
    public static Dictionary<string, string> Open(byte[] pack)
    {
        if (pack.Length < 32 || !SHA256.HashData(pack.AsSpan(32)).AsSpan().SequenceEqual(pack.AsSpan(0, 32)))
            throw new CryptographicException("The report pack's seal does not match.");
        using var zip = new GZipStream(new MemoryStream(pack, 32, pack.Length - 32), CompressionMode.Decompress);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(zip) ?? throw new InvalidDataException("The report pack is empty.");
    }
}
