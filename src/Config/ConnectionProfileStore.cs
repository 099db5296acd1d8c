/*
 * Keeps named connection profiles in memory and stores them as one AES-256-GCM encrypted JSON list
 * at ProfilesPath, with a random key kept in KeyPath. Load reads the file, gets or creates the
 * key, decrypts and deserializes. A failed decryption moves the file aside, and any other failure
 * leaves the file in place and an empty list. Callers change the list with AddOrReplace or Remove
 * and must then call Save, because nothing reaches disk before that. Names are matched
 * case-insensitively everywhere.
 */
using System.Security.Cryptography;
using System.Text;
using AlvoVia.Linux.Core;
using Newtonsoft.Json;

namespace AlvoVia.Linux.Config;

/// <summary>
/// Profile'lar AES-GCM şifreli JSON olarak diske yazılır.
/// Anahtar uygulamanın ilk açılışında random olarak üretilir ve
/// dosya sistemi izinleriyle korunur (machine'e özel).
/// </summary>
public sealed class ConnectionProfileStore
{
    private const int KeySizeBytes = 32; // AES-256
    /// <summary>
    /// These sizes fix the on-disk layout shared by Encrypt and Decrypt: a 12-byte nonce, then a
    /// 16-byte tag, then ciphertext. Any file shorter than 28 bytes is therefore rejected.
    /// </summary>
    private const int NonceSizeBytes = 12;
    private const int TagSizeBytes = 16;

    public List<ConnectionProfile> Profiles { get; private set; } = new();

    public static ConnectionProfileStore Load()
    {
        var store = new ConnectionProfileStore();
        var path = AgentSettings.ProfilesPath;
        // With no vault file, Load returns an empty store without creating a key.
        if (!File.Exists(path)) return store;

        try
        {
            var payload = File.ReadAllBytes(path);
            // If the key file is missing, a new random key is created here. It cannot open the
            // existing payload, so Decrypt fails and the file is quarantined.
            var key = LoadOrCreateKey();
            var json = Decrypt(payload, key);
            var profiles = JsonConvert.DeserializeObject<List<ConnectionProfile>>(json);
            // JSON "null" leaves the empty list in place.
            if (profiles is not null) store.Profiles = profiles;
        }
        catch (CryptographicException)
        {
            // Bozuk anahtar / oynanmış dosya. Sessiz yutma — kullanıcıya görünür olsun.
            Logger.Error("Profile vault corrupted (decrypt failed). Backup at " + path + ".corrupted-" + DateTime.UtcNow.ToString("yyyyMMdd"));
            // Moving the file aside lets the next Save write a fresh vault instead of failing on
            // every Load. The renamed file carries a timestamp down to the second.
            QuarantineCorruptedFile(path);
        }
        catch (Exception ex)
        {
            // Non-crypto failures, such as bad JSON or IO errors, leave the file where it is.
            Logger.Warn("Profile vault load failed: " + ex.Message);
        }

        return store;
    }

    public void Save()
    {
        var path = AgentSettings.ProfilesPath;
        var json = JsonConvert.SerializeObject(Profiles, Formatting.None);
        var key = LoadOrCreateKey();
        // Encrypt draws a new random nonce on every call, although the key stays the same across
        // saves.
        var payload = Encrypt(json, key);

        // Mevcut dosyanın .bak yedeği alınır
        if (File.Exists(path))
        {
            // The .bak file is overwritten on every Save, so it holds only the previous version. A
            // failed copy does not stop the write.
            try { File.Copy(path, path + ".bak", true); } catch { }
        }
        File.WriteAllBytes(path, payload);

        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch { }
    }

    public void AddOrReplace(ConnectionProfile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.Name))
            throw new ArgumentException("Profile name boş olamaz");

        // The match ignores case, so adding "Prod" replaces an existing "prod" and the stored name
        // takes the new casing.
        var idx = Profiles.FindIndex(p => p.Name.Equals(profile.Name, StringComparison.OrdinalIgnoreCase));
        if (idx >= 0) Profiles[idx] = profile;
        else Profiles.Add(profile);
    }

    public bool Remove(string name)
    {
        // Only the first case-insensitive match is removed.
        var idx = Profiles.FindIndex(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (idx < 0) return false;
        Profiles.RemoveAt(idx);
        return true;
    }

    public ConnectionProfile? Find(string name)
        => Profiles.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Profiles flagged IsCorrupted are left out here, but Find still returns them.
    /// </summary>
    public IEnumerable<string> SupportedProfileNames =>
        Profiles.Where(p => !p.IsCorrupted).Select(p => p.Name);

    // ------- internals -------

    private static byte[] LoadOrCreateKey()
    {
        var path = AgentSettings.KeyPath;
        if (File.Exists(path))
        {
            var key = File.ReadAllBytes(path);
            // A key of any other length is replaced by a new one that overwrites the file. Vault
            // data encrypted with the old key then fails to decrypt.
            if (key.Length == KeySizeBytes) return key;
            // wrong length: regenerate (existing profiles become unreadable)
            Logger.Warn("Vault key length mismatch, regenerating.");
        }

        var newKey = RandomNumberGenerator.GetBytes(KeySizeBytes);
        File.WriteAllBytes(path, newKey);

        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch { }

        return newKey;
    }

    private static byte[] Encrypt(string plaintext, byte[] key)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSizeBytes);
        var plaintextBytes = Encoding.UTF8.GetBytes(plaintext);
        // GCM output is the same length as the plaintext, and the authentication tag is kept
        // separately.
        var ciphertext = new byte[plaintextBytes.Length];
        var tag = new byte[TagSizeBytes];

        using var aes = new AesGcm(key, TagSizeBytes);
        aes.Encrypt(nonce, plaintextBytes, ciphertext, tag);

        // Format: [12 nonce][16 tag][N ciphertext]
        var combined = new byte[NonceSizeBytes + TagSizeBytes + ciphertext.Length];
        Buffer.BlockCopy(nonce, 0, combined, 0, NonceSizeBytes);
        Buffer.BlockCopy(tag, 0, combined, NonceSizeBytes, TagSizeBytes);
        Buffer.BlockCopy(ciphertext, 0, combined, NonceSizeBytes + TagSizeBytes, ciphertext.Length);
        return combined;
    }

    private static string Decrypt(byte[] payload, byte[] key)
    {
        // Throwing CryptographicException sends short files down Load's quarantine path. For
        // example, a 20-byte file is treated as corrupted.
        if (payload.Length < NonceSizeBytes + TagSizeBytes)
            throw new CryptographicException("Vault payload too short");

        var nonce = new byte[NonceSizeBytes];
        var tag = new byte[TagSizeBytes];
        // A payload of exactly 28 bytes gives empty ciphertext and an empty string. Deserializing
        // that returns null, so Load keeps an empty list.
        var ciphertext = new byte[payload.Length - NonceSizeBytes - TagSizeBytes];
        Buffer.BlockCopy(payload, 0, nonce, 0, NonceSizeBytes);
        Buffer.BlockCopy(payload, NonceSizeBytes, tag, 0, TagSizeBytes);
        Buffer.BlockCopy(payload, NonceSizeBytes + TagSizeBytes, ciphertext, 0, ciphertext.Length);

        var plaintext = new byte[ciphertext.Length];
        using var aes = new AesGcm(key, TagSizeBytes);
        // A tag mismatch from a wrong key or altered bytes throws a CryptographicException
        // subtype, and Load handles it.
        aes.Decrypt(nonce, ciphertext, tag, plaintext);

        return Encoding.UTF8.GetString(plaintext);
    }

    private static void QuarantineCorruptedFile(string path)
    {
        try
        {
            var newPath = path + ".corrupted-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            File.Move(path, newPath);
        }
        catch { }
    }
}
