/*
 * Packs one ConnectionProfile into a password-protected file and reads it back. Export serialises
 * the profile to JSON and derives an AES key and an HMAC key from the password and a fresh salt.
 * It then writes the header, the ciphertext and finally the MAC over everything before it. Import
 * checks the magic bytes and minimum length, derives the same keys from the stored salt, and
 * verifies the MAC with SecurityStore.SameBytes before it decrypts. Only after that does it
 * deserialise the profile.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace GaldaRex
{
    /// <summary>
    /// A .lspk file: "LSPK1", a 16-byte salt, a 16-byte IV, the profile as JSON encrypted with
    /// AES-256-CBC, and an HMAC-SHA256 of all before it. Both keys come from the file password
    /// through PBKDF2-SHA256.
    /// </summary>
    public static class ProfilePackageService
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("LSPK1");
        /// <summary>
        /// The count is not stored in the file, so a file written with another count fails the MAC
        /// check.
        /// </summary>
        private const int Iterations = 100000;
        private const int SaltSize = 16, IvSize = 16, MacSize = 32;

        public static void Export(ConnectionProfile profile, string password, string path)
        {
            byte[] salt = new byte[SaltSize];
            // A new salt on each export gives different keys for the same password.
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            byte[] plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(profile));
            using (var stream = new MemoryStream())
            using (Aes aes = Aes.Create())
            {
                byte[] macKey;
                aes.Key = DeriveKeys(password, salt, out macKey);
                aes.GenerateIV();
                stream.Write(Magic, 0, Magic.Length);
                stream.Write(salt, 0, salt.Length);
                stream.Write(aes.IV, 0, aes.IV.Length);
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    stream.Write(cipher, 0, cipher.Length);
                }
                // Wipes this byte copy of the JSON, which contains the profile's passwords, once
                // it has been encrypted.
                Array.Clear(plain, 0, plain.Length);
                using (var hmac = new HMACSHA256(macKey))
                {
                    // The MAC covers the magic, salt, IV and ciphertext, and is appended last: 5 +
                    // 16 + 16 + ciphertext + 32 bytes.
                    byte[] mac = hmac.ComputeHash(stream.ToArray());
                    stream.Write(mac, 0, mac.Length);
                }
                File.WriteAllBytes(path, stream.ToArray());
            }
        }

        public static ConnectionProfile Import(string path, string password)
        {
            byte[] data = File.ReadAllBytes(path);
            int header = Magic.Length + SaltSize + IvSize;
            // The minimum is 101 bytes: a 37-byte header, one 16-byte block (padded CBC output is
            // never shorter) and a 32-byte MAC.
            if (data.Length < header + 16 + MacSize || !data.Take(Magic.Length).SequenceEqual(Magic))
                throw new InvalidDataException("Файл не является защищённым профилем GaldaRex.");
            byte[] salt = new byte[SaltSize], iv = new byte[IvSize];
            Buffer.BlockCopy(data, Magic.Length, salt, 0, SaltSize);
            Buffer.BlockCopy(data, Magic.Length + SaltSize, iv, 0, IvSize);
            byte[] macKey;
            // A wrong password yields different keys, so it shows up as a MAC mismatch rather than
            // a decryption error.
            byte[] key = DeriveKeys(password, salt, out macKey);
            // The HMAC is checked before anything is decrypted.
            using (var hmac = new HMACSHA256(macKey))
            {
                byte[] mac = hmac.ComputeHash(data, 0, data.Length - MacSize);
                if (!SecurityStore.SameBytes(data.Skip(data.Length - MacSize).ToArray(), mac)) throw new CryptographicException("Неверный пароль файла или файл повреждён.");
            }
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // The ciphertext lies between the header and the MAC. For a 133-byte file that
                    // is offset 37, length 133 − 37 − 32 = 64.
                    byte[] plain = decryptor.TransformFinalBlock(data, header, data.Length - header - MacSize);
                    ConnectionProfile profile = new JavaScriptSerializer().Deserialize<ConnectionProfile>(Encoding.UTF8.GetString(plain));
                    Array.Clear(plain, 0, plain.Length);
                    if (profile == null || string.IsNullOrWhiteSpace(profile.Id)) throw new InvalidDataException("Файл профиля повреждён.");
                    return profile;
                }
            }
        }

        private static byte[] DeriveKeys(string password, byte[] salt, out byte[] macKey)
        {
            // One 64-byte derivation: the first 32 bytes are the AES-256 key and the last 32 are
            // the HMAC key.
            byte[] keys = SecurityStore.Pbkdf2(password, salt, Iterations, 64);
            macKey = keys.Skip(32).ToArray();
            return keys.Take(32).ToArray();
        }
    }
}
