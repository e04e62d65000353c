/*
 * Round-trip tests for ProfilePackageService: Export writes a profile to a file protected by a
 * file password, and Import reads it back only with that same password. The second test checks two
 * separate refusals: a damaged package raises CryptographicException, and a file that is not a
 * package raises InvalidDataException.
 */
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace GaldaRex.Tests
{
    public class PackageTests
    {
        /// <summary>
        /// Holds an RDP password and one knock step, so the round trip checks both secrets and
        /// steps.
        /// </summary>
        private static ConnectionProfile Sample()
        {
            var profile = new ConnectionProfile { Name = "Exported", Host = "gw.example", RdpUsername = "alice", RdpPassword = "rdp-secret", SmbPath = @"\\gw.example\share" };
            profile.Steps.Add(new KnockStep { Protocol = "UDP", Value = 4000 });
            return profile;
        }

        [Fact]
        public void ExportedProfileImportsWithItsPasswordOnly()
        {
            string path = Path.GetTempFileName();
            ConnectionProfile profile = Sample();
            ProfilePackageService.Export(profile, "file password 1", path);
            // The plain RDP password must not appear anywhere in the exported file.
            Assert.DoesNotContain("rdp-secret", File.ReadAllText(path));

            ConnectionProfile imported = ProfilePackageService.Import(path, "file password 1");
            Assert.Equal(profile.Id, imported.Id);
            Assert.Equal("Exported", imported.Name);
            Assert.Equal("rdp-secret", imported.RdpPassword);
            Assert.Equal("UDP 4000", imported.Steps[0].ToString());

            // A wrong password fails with the same Russian message that covers a damaged file.
            var wrong = Assert.Throws<CryptographicException>(() => ProfilePackageService.Import(path, "file password 2"));
            Assert.Equal("Неверный пароль файла или файл повреждён.", wrong.Message);
        }

        [Fact]
        public void DamagedOrForeignFileIsRefused()
        {
            string path = Path.GetTempFileName();
            ProfilePackageService.Export(Sample(), "file password 1", path);
            byte[] data = File.ReadAllBytes(path);
            // Flipping one bit near the end must make Import throw instead of returning altered
            // data.
            data[data.Length - 40] ^= 1;
            File.WriteAllBytes(path, data);
            Assert.Throws<CryptographicException>(() => ProfilePackageService.Import(path, "file password 1"));

            // This text is long enough to get past the length check, so the rejection comes from
            // the missing package format.
            File.WriteAllText(path, "just some text file that is long enough to pass the length check of a package");
            var foreign = Assert.Throws<InvalidDataException>(() => ProfilePackageService.Import(path, "file password 1"));
            Assert.Equal("Файл не является защищённым профилем GaldaRex.", foreign.Message);
        }
    }
}
