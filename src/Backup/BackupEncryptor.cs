/*
 * Encrypts a raw dump into one file. It writes a 37-byte header, then streams the input through
 * GZip into an AES-GCM cipher that writes straight to the file, and finally appends the cipher's
 * trailing bytes and tag. The key comes from PBKDF2 over the passphrase with a fresh random salt.
 * Salt, nonce and iteration count are stored in the header so a reader can derive the same key.
 * The nested using blocks must close before DoFinal, so that GZip has pushed its last compressed
 * bytes through the cipher.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace AlvoVia.Linux.Backup
{
    /// <summary>
    /// Yedek dosyalarının AES-256-GCM ile şifrelenmesi.
    /// Format:
    /// [4B MAGIC 'MUBK'][1B ver 1][16B salt][12B nonce][4B iter][ciphertext + 16B tag]
    /// GZip önce, sonra AES-GCM.
    /// </summary>
    public static class BackupEncryptor
    {
        public const int SaltLen = 16;
        public const int NonceLen = 12;
        public const int TagLen = 16;
        /// <summary>
        /// The count is written into each header, so a reader takes it from the file rather than
        /// from this constant.
        /// </summary>
        public const int DefaultIterations = 100_000;
        public const byte CurrentVersion = 1;
        public static readonly byte[] Magic = { 0x4D, 0x55, 0x42, 0x4B }; // 'MUBK'

        /// <summary>
        /// Tam akış: input (GZip'lenmemiş ham dump) → GZip → encrypt → output.
        /// progress callback (okunan, toplam) byte ilerleme verir.
        /// </summary>
        public static async Task EncryptFileAsync(string inputPath, string outputPath,
            string passphrase, CancellationToken ct, Action<long, long>? progress = null)
        {
            // Null or empty passphrases are rejected before any output file is created.
            if (string.IsNullOrEmpty(passphrase))
                throw new ArgumentException("Passphrase boş olamaz", nameof(passphrase));

            byte[] salt = RandomNumberGenerator.GetBytes(SaltLen);
            byte[] nonce = RandomNumberGenerator.GetBytes(NonceLen);
            // A 32-byte key selects AES-256. Because the salt is random per call, the same
            // passphrase gives a different key for each file.
            byte[] key = Rfc2898DeriveBytes.Pbkdf2(
                passphrase, salt, DefaultIterations,
                HashAlgorithmName.SHA256, 32);

            var cipher = new GcmBlockCipher(new AesEngine());
            // true selects encryption. The tag length is given in bits, so 16 bytes becomes 128.
            cipher.Init(true, new AeadParameters(
                new KeyParameter(key), TagLen * 8, nonce));

            // FileMode.Create truncates any existing file at outputPath.
            await using (var outFs = new FileStream(outputPath, FileMode.Create,
                FileAccess.Write, FileShare.None, 65536))
            {
                // Header
                await outFs.WriteAsync(Magic, ct);
                outFs.WriteByte(CurrentVersion);
                await outFs.WriteAsync(salt, ct);
                await outFs.WriteAsync(nonce, ct);
                // iter (big-endian 4 byte)
                var iterBytes = BitConverter.GetBytes(DefaultIterations);
                // The header stores the count big-endian: 100000 is written as 00 01 86 A0.
                if (BitConverter.IsLittleEndian) Array.Reverse(iterBytes);
                await outFs.WriteAsync(iterBytes, ct);

                // GZip + AES-GCM akışı: input → GZip (ciphertext pipe) → AES output
                long inputSize = new FileInfo(inputPath).Length;
                // Disposal runs in reverse: inFs, then gzip, which writes its remaining data and
                // footer into gcmStream, then gcmStream. GcmWriteStream does not override Dispose,
                // so outFs stays open for the tag.
                await using (var gcmStream = new GcmWriteStream(cipher, outFs))
                await using (var gzip = new GZipStream(gcmStream, CompressionLevel.Fastest, leaveOpen: true))
                await using (var inFs = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                {
                    byte[] buf = new byte[65536];
                    int n;
                    long read = 0;
                    while ((n = await inFs.ReadAsync(buf, ct)) > 0)
                    {
                        await gzip.WriteAsync(buf.AsMemory(0, n), ct);
                        read += n;
                        progress?.Invoke(read, inputSize);
                    }
                }

                // GCM tag'ı yaz
                byte[] tag = new byte[cipher.GetOutputSize(0)];
                // DoFinal emits any partial block the cipher still holds plus the 16-byte tag.
                // GetOutputSize(0) sizes the buffer for both.
                int finalLen = cipher.DoFinal(tag, 0);
                if (finalLen > 0)
                    await outFs.WriteAsync(tag.AsMemory(0, finalLen), ct);

                // Memory cleanup
                Array.Clear(key, 0, key.Length);
            }
        }

        /// <summary>ProcessBytes doğrudan stream'e yazabilen BouncyCastle wrapper'ı.</summary>
        private sealed class GcmWriteStream : Stream
        {
            private readonly GcmBlockCipher _cipher;
            private readonly Stream _inner;
            public GcmWriteStream(GcmBlockCipher cipher, Stream inner) { _cipher = cipher; _inner = inner; }

            /// <summary>
            /// Bridges GZip output into the cipher. GZipStream's async writes reach this
            /// synchronous Write through the base Stream implementation.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                if (count == 0) return;
                // ProcessBytes can return fewer bytes than count, because GCM holds back an
                // incomplete block until a later call or DoFinal.
                byte[] outBuf = new byte[_cipher.GetUpdateOutputSize(count)];
                int len = _cipher.ProcessBytes(buffer, offset, count, outBuf, 0);
                if (len > 0) _inner.Write(outBuf, 0, len);
            }
            /// <summary>
            /// Only the file is flushed. Bytes still buffered inside the cipher are written only by
            /// DoFinal.
            /// </summary>
            public override void Flush() { _inner.Flush(); }
            /// <summary>
            /// The stream is write-only and cannot seek. Every read, seek or length member throws.
            /// </summary>
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }
    }
}
