/*
 * Keeps an encrypted diagnostic log behind one lock. Start checks the recipient key, loads or
 * creates the salt file, creates a LogWriter and prunes old files. Write then formats timestamped
 * lines, and the writer encrypts them into one file per day under a key that LogEncryptor agrees
 * with an ephemeral P-256 key. Until Start succeeds, Write and Flush do nothing and Pseudonymize
 * returns a fixed fallback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Localization;

namespace Licensing {
    public static class LogManager
    {
        /// <summary>
        /// Default recipient for Start, which accepts a key only if it decodes to 65 bytes starting
        /// with 4, the uncompressed point form that LogEncryptor splits into X and Y.
        /// </summary>
        public const string PublicKeyBase64 = "BDFUSKVQh5cyvp9Wb4IT05wTU/r+NQVvZ4fr+YaUd5HJW+ac1BAR83P0/AIbeqMvdpTJW1gVQaKkpRXl4imMjO8=";
        public const int RetentionDays = 7;
        public const long MaxTotalBytes = 20_000_000;
        /// <summary>
        /// Read and replaced only under Gate; null means logging is inactive.
        /// </summary>
        private static LogWriter? writer;
        private static byte[]? salt;
        private static readonly object Gate = new();

        public static string LogDirectory
        {
            get
            {
                return Path.Combine(
                    Meow.Core.AppPaths.LogsDir, StringTable.LocalizedString97());
            }
        }

        /// <summary>
        /// Default salt file, placed beside the config file.
        /// </summary>
        public static string SettingsPath
        {
            get
            {
                return Path.Combine(
                    Path.GetDirectoryName(Meow.Core.AppPaths.ConfigFile)!,
                    StringTable.LocalizedString98());
            }
        }

        /// <summary>
        /// Each argument overrides a default: the log directory, the salt path, the recipient key
        /// and the clock used for pruning and for the marker event.
        /// </summary>
        public static void Start(string? directory = null, string? saltPath = null, string recipient = PublicKeyBase64, DateTime? now = null)
        {
            var time = now ?? DateTime.Now;
            byte[] publicKey;
            // Bad base64, or a wrong length or prefix, returns before salt and writer are set, so
            // logging stays off.
            try
            {
                publicKey = Convert.FromBase64String(recipient);
            }
            catch (FormatException)
            {
                return;
            }
            if (publicKey.Length != 65 || publicKey[0] != 4) return;
            var dir = directory ?? LogDirectory;
            lock (Gate)
            {
                // The salt is reread on every Start, so a salt file left in place keeps pseudonyms
                // stable across runs.
                salt = LoadOrCreateSalt(saltPath ?? SettingsPath);
                writer?.CloseWriter();
                writer = new LogWriter(dir, publicKey);
                // On a first run Prune finds no directory and returns; the directory is created
                // just below.
                writer.Prune(time);
            }
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            // Stop deletes this marker and Start rewrites it, so finding it here means an earlier
            // Start never reached Stop; that is logged before the marker is rewritten.
            var marker = Path.Combine(dir, StringTable.LocalizedString99());
            if (File.Exists(marker))
            {
                Write(StringTable.LocalizedString100(), StringTable.LocalizedString101(), time);
            }
            try
            {
                File.WriteAllText(marker, StringTable.LocalizedString0());
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Removing the marker is what lets the next Start see a normal end; writes after this are
        /// dropped.
        /// </summary>
        public static void Stop()
        {
            lock (Gate)
            {
                var current = writer;
                if (current != null)
                {
                    var marker = Path.Combine(current.Directory, StringTable.LocalizedString99());
                    try
                    {
                        File.Delete(marker);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                    current.CloseWriter();
                }
                writer = null;
            }
        }

        public static bool IsActive
        {
            get
            {
                lock (Gate) return writer != null;
            }
        }

        /// <summary>
        /// The time sets both the timestamp text and, in Append, the daily file, so an older now
        /// writes into that day's file.
        /// </summary>
        public static void Write(string kind, string message, DateTime? now = null)
        {
            var time = now ?? DateTime.Now;
            var line = time.ToString(StringTable.LocalizedString102(), CultureInfo.InvariantCulture)
                + StringTable.LocalizedString103() + kind + StringTable.LocalizedString104() + message;
            lock (Gate)
            {
                var current = writer;
                if (current == null) return;
                current.Append(line, time);
            }
        }

        /// <summary>
        /// Keeps the first 4 bytes of HMAC-SHA256 over the trimmed UTF-8 value, giving a prefix
        /// plus 8 lowercase hex characters; values that differ only in surrounding spaces map
        /// alike, and distinct values can collide in 32 bits.
        /// </summary>
        public static string Pseudonymize(string value)
        {
            byte[]? key;
            lock (Gate) key = salt;
            if (key == null) return StringTable.LocalizedString105();
            var mac = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(value.Trim()));
            return StringTable.LocalizedString106() + Convert.ToHexString(mac, 0, 4).ToLowerInvariant();
        }

        public static string KeyHex
        {
            get
            {
                lock (Gate)
                    return salt == null ? StringTable.LocalizedString0() : Convert.ToHexString(salt).ToLowerInvariant();
            }
        }

        public static void Flush()
        {
            lock (Gate)
            {
                var current = writer;
                if (current == null) return;
                current.FlushWriter();
            }
        }

        // 包含加密日志、可选会话摘要与额外文件的报告包
        public static void ExportSupportBundle(string outputDirectory, IEnumerable<(string name, string content)> extra,
            LogSummary? summary = null)
        {
            // Without a writer, the default directory and a key decoded from a stored base64
            // string are used.
            string dir;
            byte[] key;
            lock (Gate)
            {
                writer?.FlushWriter();
                dir = writer?.Directory ?? LogDirectory;
                key = writer?.Key ?? Convert.FromBase64String(StringTable.LocalizedString107());
            }
            Directory.CreateDirectory(outputDirectory);
            File.WriteAllText(Path.Combine(outputDirectory, StringTable.LocalizedString108()), FormatSummary(summary), new UTF8Encoding(false));
            if (Directory.Exists(dir))
            {
                // Log files are copied unchanged and stay encrypted, overwriting same-named output
                // files.
                foreach (var file in Directory.GetFiles(dir, StringTable.LocalizedString109()))
                    File.Copy(file, Path.Combine(outputDirectory, Path.GetFileName(file)), true);
            }
            foreach (var (name, content) in extra)
            {
                // Each extra file gets its own encryptor and ephemeral key and is laid out like a
                // log file: the key line, then one encrypted line with the whole content.
                var encryptor = new LogEncryptor(key);
                File.WriteAllText(Path.Combine(outputDirectory, name + StringTable.LocalizedString110()),
                    encryptor.PublicKey + StringTable.LocalizedString111() + encryptor.Encrypt(content) + StringTable.LocalizedString111(),
                    new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// Both blocks repeat the same four counts in order, and the date range appears only when
        /// both times are set; a null summary replaces both blocks with LocalizedString0.
        /// </summary>
        internal static string FormatSummary(LogSummary? summary)
        {
            var range = summary?.StartTime is { } start && summary.EndTime is { } end
                ? start.ToString(StringTable.LocalizedString112()) + StringTable.LocalizedString113()
                    + end.ToString(StringTable.LocalizedString112()) : null;
            var primary = summary == null ? StringTable.LocalizedString0() : StringTable.LocalizedString114()
                + (range == null ? StringTable.LocalizedString0() : StringTable.LocalizedString115() + range + StringTable.LocalizedString116())
                + StringTable.LocalizedString117() + summary.Replied + StringTable.LocalizedString118() + summary.Asked
                + StringTable.LocalizedString119() + summary.Failed + StringTable.LocalizedString120() + summary.Dropped
                + StringTable.LocalizedString121();
            var secondary = summary == null ? StringTable.LocalizedString0() : StringTable.LocalizedString122()
                + (range == null ? StringTable.LocalizedString0() : StringTable.LocalizedString123() + range + StringTable.LocalizedString124())
                + StringTable.LocalizedString125() + summary.Replied + StringTable.LocalizedString126() + summary.Asked
                + StringTable.LocalizedString127() + summary.Failed + StringTable.LocalizedString128() + summary.Dropped
                + StringTable.LocalizedString129();
            return StringTable.LocalizedString130() + primary + StringTable.LocalizedString131() + secondary + StringTable.LocalizedString132();
        }

        /// <summary>
        /// A readable file of exactly 32 bytes is reused; a 16-byte file or a read error yields 32
        /// new random bytes written over it. If saving fails, the new salt is still returned, so
        /// pseudonyms then change at the next Start.
        /// </summary>
        private static byte[] LoadOrCreateSalt(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    var loaded = File.ReadAllBytes(path);
                    if (loaded != null && loaded.Length == 32) return loaded;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            var created = RandomNumberGenerator.GetBytes(32);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, created);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return created;
        }

        public sealed record LogSummary(DateTime? StartTime, DateTime? EndTime, int Replied, int Asked,
            int Failed, int Dropped);

        /// <summary>
        /// One instance fixes one ephemeral key pair and one AES key; its PublicKey line lets the
        /// holder of the recipient's private key redo the agreement for every line it encrypted.
        /// </summary>
        internal sealed class LogEncryptor
        {
            private readonly string publicKey;
            private readonly byte[] key;

            public string PublicKey
            {
                get
                {
                    return publicKey;
                }
            }

            public LogEncryptor(byte[] recipient)
            {
                using (var recipientKey = ECDiffieHellman.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint
                    {
                        X = recipient[1..33],
                        Y = recipient[33..65]
                    }
                }))
                {
                    using (var ephemeral = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256))
                    {
                        var point = ephemeral.ExportParameters(false).Q;
                        var ephemeralBytes = new byte[65];
                        ephemeralBytes[0] = 4;
                        point.X!.CopyTo(ephemeralBytes, 1);
                        point.Y!.CopyTo(ephemeralBytes, 33);
                        // DeriveKeyFromHmac returns HMAC-SHA256 of the raw shared secret keyed
                        // with both 65-byte points, ephemeral first; HKDF.Expand turns that into a
                        // 32-byte AES-256 key with a fixed info string.
                        var secret = ephemeral.DeriveKeyFromHmac(recipientKey.PublicKey,
                            HashAlgorithmName.SHA256, [.. ephemeralBytes, .. recipient]);
                        key = HKDF.Expand(HashAlgorithmName.SHA256,
                            secret, 32, Encoding.UTF8.GetBytes(StringTable.LocalizedString640()));
                        publicKey = StringTable.LocalizedString641() + Convert.ToBase64String(ephemeralBytes);
                    }
                }
            }

            /// <summary>
            /// A random 12-byte nonce per call lets one key serve a whole file; the output is
            /// base64 of nonce, ciphertext and 16-byte tag, so a 10-byte line gives 38 bytes and 52
            /// characters.
            /// </summary>
            public string Encrypt(string text)
            {
                var plain = Encoding.UTF8.GetBytes(text);
                var nonce = RandomNumberGenerator.GetBytes(12);
                var cipher = new byte[plain.Length];
                var tag = new byte[16];
                using (var aes = new AesGcm(key, 16))
                {
                    aes.Encrypt(nonce, plain, cipher, tag);
                }
                return Convert.ToBase64String([.. nonce, .. cipher, .. tag]);
            }
        }

        /// <summary>
        /// Holds at most one open stream; day is the formatted date of its file, and resetting it
        /// forces Append to reopen.
        /// </summary>
        private sealed class LogWriter
        {
            private readonly string directory;
            private readonly byte[] key;
            private string day;
            private StreamWriter? output;
            private LogEncryptor? encryptor;

            public LogWriter(string directory, byte[] key)
            {
                this.directory = directory;
                this.key = key;
                day = StringTable.LocalizedString0();
            }

            public string Directory
            {
                get
                {
                    return directory;
                }
            }

            public byte[] Key
            {
                get
                {
                    return key;
                }
            }

            /// <summary>
            /// A first call, a new day or a call after CloseWriter starts a segment with a fresh
            /// encryptor and its key line; because the file opens in append mode, reopening a day's
            /// file after Stop and Start adds a second header with another key.
            /// </summary>
            public void Append(string line, DateTime time)
            {
                try
                {
                    var today = time.ToString(StringTable.LocalizedString112(), CultureInfo.InvariantCulture);
                    if (today != day || output == null)
                    {
                        CloseWriter();
                        System.IO.Directory.CreateDirectory(Directory);
                        var stream = new FileStream(Path.Combine(Directory, today + StringTable.LocalizedString110()),
                            FileMode.Append, FileAccess.Write,
                            FileShare.Read | FileShare.Write | FileShare.Delete);
                        output = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = StringTable.LocalizedString111() };
                        encryptor = new LogEncryptor(Key);
                        output.WriteLine(encryptor!.PublicKey);
                        day = today;
                    }
                    // Flushing each line keeps files complete if the process dies; IO, access and
                    // crypto errors drop the line, and a failed open leaves output null so the
                    // next call retries.
                    output!.WriteLine(encryptor!.Encrypt(line));
                    output.Flush();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                    or CryptographicException)
                {
                }
            }

            public void FlushWriter()
            {
                try
                {
                    output?.Flush();
                }
                catch (IOException)
                {
                }
            }

            /// <summary>
            /// Clearing encryptor and day along with output makes the next Append write a new key
            /// line instead of reusing the old key.
            /// </summary>
            public void CloseWriter()
            {
                try { output?.Dispose(); }
                catch (IOException) { }
                output = null;
                encryptor = null;
                day = StringTable.LocalizedString0();
            }

            /// <summary>
            /// Sizes are summed in descending ordinal name order, and a file is deleted if its name
            /// sorts before the date seven days back or the running total passes 20,000,000 bytes.
            /// Deleted sizes stay counted, so sizes of 12, 9 and 1 MB give totals of 12, 21 and 22
            /// MB and delete the last two.
            /// </summary>
            public void Prune(DateTime now)
            {
                if (!System.IO.Directory.Exists(Directory)) return;
                var oldest = now.AddDays(-7).ToString(StringTable.LocalizedString112(), CultureInfo.InvariantCulture);
                long total = 0;
                foreach (string file in System.IO.Directory.GetFiles(Directory, StringTable.LocalizedString109())
                    .OrderByDescending(Path.GetFileName, StringComparer.Ordinal))
                {
                    total += new FileInfo(file).Length;
                    var stale = string.CompareOrdinal(Path.GetFileNameWithoutExtension(file), oldest) < 0;
                    if (!stale && total <= 20_000_000) continue;
                    try
                    {
                        File.Delete(file);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }
    }
}
