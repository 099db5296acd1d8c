/*
 * Maps backup job IDs to passphrases in one AES-GCM encrypted JSON file under ConfigDir. The key
 * is derived with PBKDF2 from the machine id and a fixed salt, so no key file exists. Every public
 * call takes one lock and reads and decrypts the whole file, and Set and Remove then encrypt and
 * rewrite it. Each operation therefore sees the current file, but each load and each save pays a
 * 50,000-iteration key derivation. The blob layout matches the profile vault: 12-byte nonce,
 * 16-byte tag, ciphertext.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using AlvoVia.Linux.Core;

namespace AlvoVia.Linux.Config
{
    public static class PassphraseStore
    {
        /// <summary>
        /// Resolved once, when the class is first used. ConfigDir may create directories at that
        /// moment, and later environment changes do not move the file.
        /// </summary>
        private static readonly string FilePath = ResolvePath();
        /// <summary>
        /// The lock orders calls between threads of this process only.
        /// </summary>
        private static readonly object _lock = new object();

        // Application-level context used as the salt so the same machine-id
        // does not derive the same key in another application.
        private static readonly byte[] AppContext = Encoding.UTF8.GetBytes("Brivitec.Backup.v1");

        /// <summary>
        /// ConfigDir/backup-passphrases.dat — owner read/write only.
        /// Encrypted with AES-GCM, key derived from the machine-id via PBKDF2.
        /// </summary>
        private static string ResolvePath()
        {
            return Path.Combine(AgentSettings.ConfigDir, "backup-passphrases.dat");
        }

        /// <summary>
        /// Store passphrase for a backup job. Overwrites any existing entry.
        /// </summary>
        public static void Set(string jobId, string passphrase)
        {
            // Null or empty values are rejected, while whitespace-only values are accepted.
            if (string.IsNullOrEmpty(jobId)) throw new ArgumentException("jobId");
            if (string.IsNullOrEmpty(passphrase)) throw new ArgumentException("passphrase");

            lock (_lock)
            {
                var map = LoadMap();
                // The indexer overwrites any existing entry. Keys use the default case-sensitive
                // comparer, so "Job1" and "job1" are separate entries.
                map[jobId] = passphrase;
                SaveMap(map);
                // Only the first 8 characters reach the log. For example, "abcdef1234" is logged
                // as "abcdef12…", and a 5-character id is logged whole.
                Logger.Info($"[passphrase-store] saved jobId={jobId.Substring(0, Math.Min(8, jobId.Length))}…");
            }
        }

        /// <summary>
        /// Retrieve passphrase. Returns null if not found (job that doesn't need encryption).
        /// </summary>
        public static string? Get(string jobId)
        {
            // An empty id returns null without touching disk.
            if (string.IsNullOrEmpty(jobId)) return null;

            lock (_lock)
            {
                var map = LoadMap();
                // Null is also returned when the file could not be read or decrypted, because
                // LoadMap then returns an empty map.
                return map.TryGetValue(jobId, out var p) ? p : null;
            }
        }

        /// <summary>
        /// Remove passphrase (e.g. when job deleted on server).
        /// </summary>
        public static void Remove(string jobId)
        {
            if (string.IsNullOrEmpty(jobId)) return;

            lock (_lock)
            {
                var map = LoadMap();
                // The file is rewritten only when an entry was actually removed.
                if (map.Remove(jobId))
                {
                    SaveMap(map);
                    Logger.Info($"[passphrase-store] removed jobId={jobId}");
                }
            }
        }

        public static bool Has(string jobId)
        {
            if (string.IsNullOrEmpty(jobId)) return false;
            lock (_lock)
            {
                var map = LoadMap();
                return map.ContainsKey(jobId);
            }
        }

        // ── internal ────────────────────────────────────────────────

        private static byte[] DeriveKeyFromMachine()
        {
            // Machine-id /etc/machine-id dosyasından okunur.
            // Üstüne AppContext eklenerek aynı machine'de başka app'in
            // aynı key'i türetmesi engellenir.
            string machineId = ReadMachineId() ?? "fallback-no-machine-id";
            // The result is 32 bytes, which selects AES-256. If the machine id changes, the
            // derived key changes and the existing file no longer decrypts.
            return Rfc2898DeriveBytes.Pbkdf2(
                machineId,
                AppContext,
                50_000,
                HashAlgorithmName.SHA256,
                32);
        }

        private static string? ReadMachineId()
        {
            // Paths are tried in order, and the first one with non-empty trimmed content wins.
            // Read errors move on to the next path.
            string[] candidates = { "/etc/machine-id", "/var/lib/dbus/machine-id" };
            foreach (var path in candidates)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        var content = File.ReadAllText(path).Trim();
                        if (!string.IsNullOrEmpty(content)) return content;
                    }
                }
                catch { }
            }
            return null;
        }

        private static Dictionary<string, string> LoadMap()
        {
            if (!File.Exists(FilePath))
                return new Dictionary<string, string>();

            try
            {
                var blob = File.ReadAllBytes(FilePath);
                // A blob under 28 bytes gives an empty map and is left on disk, unlike a decrypt
                // failure.
                if (blob.Length < 12 + 16)
                    return new Dictionary<string, string>();

                var nonce = blob.AsSpan(0, 12).ToArray();
                var tag = blob.AsSpan(12, 16).ToArray();
                // Everything from offset 28 to the end is ciphertext.
                var cipher = blob.AsSpan(28).ToArray();

                var key = DeriveKeyFromMachine();
                var plain = new byte[cipher.Length];
                using (var aes = new AesGcm(key, 16))
                {
                    aes.Decrypt(nonce, cipher, tag, plain);
                }

                var json = Encoding.UTF8.GetString(plain);
                // JSON "null" becomes an empty map.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                    ?? new Dictionary<string, string>();
            }
            catch (CryptographicException ex)
            {
                // Machine moved or reinstalled — passphrases gone for this
                // previously-running install. Quarantine the file so a fresh
                // start can happen without exceptions every cycle.
                Logger.Warn($"[passphrase-store] decrypt failed ({ex.Message}) — quarantining");
                try
                {
                    var qPath = FilePath + ".corrupted-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                    // With overwrite set to false, a name already taken in the same second makes
                    // the move fail silently. The file then stays and is retried on the next load.
                    File.Move(FilePath, qPath, overwrite: false);
                }
                catch { }
                return new Dictionary<string, string>();
            }
            catch (Exception ex)
            {
                // Bad JSON or IO errors leave the file in place. Because Set saves whatever map it
                // gets, a Set after this path writes a file holding only the new entry.
                Logger.Error($"[passphrase-store] load failed: {ex.Message}");
                return new Dictionary<string, string>();
            }
        }

        private static void SaveMap(Dictionary<string, string> map)
        {
            var dir = Path.GetDirectoryName(FilePath)!;
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(map);
            var plain = Encoding.UTF8.GetBytes(json);

            // A new nonce is drawn for every save.
            var nonce = RandomNumberGenerator.GetBytes(12);
            var tag = new byte[16];
            var cipher = new byte[plain.Length];
            var key = DeriveKeyFromMachine();

            using (var aes = new AesGcm(key, 16))
            {
                aes.Encrypt(nonce, plain, cipher, tag);
            }

            var output = new byte[nonce.Length + tag.Length + cipher.Length];
            Buffer.BlockCopy(nonce, 0, output, 0, nonce.Length);
            Buffer.BlockCopy(tag, 0, output, nonce.Length, tag.Length);
            Buffer.BlockCopy(cipher, 0, output, nonce.Length + tag.Length, cipher.Length);

            File.WriteAllBytes(FilePath, output);

            // Permissions: 600 (owner-only)
            try
            {
                // Permissions are narrowed after the full overwrite. Where chmod is unsupported
                // the file keeps its default mode.
                File.SetUnixFileMode(FilePath,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            catch
            {
                // Cross-platform fallback: nothing we can do
            }
        }
    }
}
