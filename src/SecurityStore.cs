using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace GaldaRex
{
    /// <summary>
    /// Keeps the whole AppConfig in one file, as JSON encrypted with ProtectedData for the current
    /// Windows user, and hashes the administrator password.
    /// </summary>
    public sealed class SecurityStore
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GaldaRex.SecurityStore.v1");
        private const int Iterations = 100000;
        private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaldaRex", "config.dat");

        /// <summary>
        /// No file yet gives an empty AppConfig; a file that cannot be read throws.
        /// </summary>
        public AppConfig Load()
        {
            if (!File.Exists(_path)) return new AppConfig();
            try
            {
                byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
                AppConfig config = new JavaScriptSerializer().Deserialize<AppConfig>(Encoding.UTF8.GetString(plain));
                if (config == null) throw new InvalidDataException("пустой файл");
                return config;
            }
            catch (Exception ex)
            {
                throw new InvalidDataException("Не удалось прочитать зашифрованное хранилище подключений.\r\n" + ex.Message, ex);
            }
        }

        public void Save(AppConfig config)
        {
            byte[] plain = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(config));
            byte[] encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            Array.Clear(plain, 0, plain.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllBytes(_path, encrypted);
        }

        /// <summary>
        /// Stores "iterations:salt:hash" (PBKDF2-SHA256 with a random 16-byte salt).
        /// </summary>
        public static void SetPassword(AppConfig config, string password)
        {
            byte[] salt = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            config.PasswordHash = Iterations + ":" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Pbkdf2(password, salt, Iterations, 32));
        }

        public static bool VerifyPassword(AppConfig config, string password)
        {
            string[] parts = (config.PasswordHash ?? "").Split(':');
            int iterations;
            if (parts.Length != 3 || !int.TryParse(parts[0], out iterations) || iterations <= 0) return false;
            return SameBytes(Convert.FromBase64String(parts[2]), Pbkdf2(password, Convert.FromBase64String(parts[1]), iterations, 32));
        }

        /// <summary>
        /// PBKDF2-SHA256; ProfilePackageService derives its file keys with it too.
        /// </summary>
        internal static byte[] Pbkdf2(string password, byte[] salt, int iterations, int length)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(password ?? "", salt, iterations, HashAlgorithmName.SHA256))
                return pbkdf2.GetBytes(length);
        }

        /// <summary>
        /// Compares in a time that does not depend on where the bytes differ.
        /// </summary>
        internal static bool SameBytes(byte[] expected, byte[] actual)
        {
            int difference = expected.Length ^ actual.Length;
            for (int i = 0; i < Math.Min(expected.Length, actual.Length); i++) difference |= expected[i] ^ actual[i];
            return difference == 0;
        }
    }
}
