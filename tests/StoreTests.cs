/*
 * Tests for SecurityStore, the password dialog and the connection dialog. Save encrypts an
 * AppConfig to config.dat in the user's local application data folder, and a new SecurityStore
 * loads it back. The tests read this real file and also damage it or replace it with a directory,
 * so they depend on test runs not being parallel. Passwords go through SetPassword and
 * VerifyPassword, which work on the config's PasswordHash.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace GaldaRex.Tests
{
    public class StoreTests
    {
        /// <summary>
        /// The file these tests expect Save to write, used to inspect raw bytes, damage them or
        /// block the path.
        /// </summary>
        private static string StorePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaldaRex", "config.dat"); }
        }

        [Fact]
        public void FirstPasswordThroughSetupDialogIsStoredAsSaltedHash()
        {
            var config = new AppConfig();
            string entered;
            // With the argument true the dialog has a confirmation box. Filling both boxes with
            // the same text makes accepting give OK.
            using (var dialog = new PasswordDialog(true))
            {
                Helpers.Field<TextBox>(dialog, "_password").Text = "correct horse 1";
                Helpers.Field<TextBox>(dialog, "_confirm").Text = "correct horse 1";
                dialog.Show();
                ((Button)dialog.AcceptButton).PerformClick();
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                entered = dialog.Password;
            }
            SecurityStore.SetPassword(config, entered);
            new SecurityStore().Save(config);
            AppConfig loaded = new SecurityStore().Load();
            // The stored hash must not contain the entered password text.
            Assert.DoesNotContain(entered, loaded.PasswordHash);
            Assert.True(SecurityStore.VerifyPassword(loaded, "correct horse 1"));
            Assert.False(SecurityStore.VerifyPassword(loaded, "correct horse 2"));
            // Two hashes of one password differ by their salt.
            var other = new AppConfig();
            SecurityStore.SetPassword(other, entered);
            Assert.NotEqual(config.PasswordHash, other.PasswordHash);
        }

        [Fact]
        public void ChangedPasswordReplacesTheOldOne()
        {
            var config = new AppConfig();
            SecurityStore.SetPassword(config, "first password");
            SecurityStore.SetPassword(config, "second password");
            // The second SetPassword replaces the first hash, so the old password no longer
            // verifies.
            Assert.False(SecurityStore.VerifyPassword(config, "first password"));
            Assert.True(SecurityStore.VerifyPassword(config, "second password"));
            // A config that never had a password set verifies nothing, not even an empty one.
            Assert.False(SecurityStore.VerifyPassword(new AppConfig(), ""));

            // With a store that cannot be written, the admin window reports the error and keeps
            // the old password, and the first-time setup stays a setup.
            File.Delete(StorePath);
            // A directory at the file's path makes Save fail, so every password change in this
            // block hits a write error.
            Directory.CreateDirectory(StorePath);
            try
            {
                using (var form = new ConnectionsForm(new SecurityStore(), config, true))
                    Assert.Equal("Ошибка", Helpers.ClickAnsweringDialogs(form, "Сменить пароль", "third password"));
                // After the failed save the in-memory config still checks against the old
                // password.
                Assert.True(SecurityStore.VerifyPassword(config, "second password"));
                var fresh = new AppConfig();
                using (var form = new RoleForm(new SecurityStore(), fresh))
                    Assert.Equal("Ошибка", Helpers.ClickAnsweringDialogs(form, "Администратор", "third password"));
                // The hash stays null, so the next start still asks for a first password.
                Assert.Null(fresh.PasswordHash);
            }
            finally { Directory.Delete(StorePath); }
        }

        [Fact]
        public void ProfilesAddedEditedAndDeletedSurviveARestartEncrypted()
        {
            var config = new AppConfig();
            ConnectionProfile added;
            // A null profile makes the dialog create a new profile, with a fresh Id and default
            // knock steps.
            using (var dialog = new ConnectionDialog(null))
            {
                Helpers.Field<TextBox>(dialog, "_name").Text = "Office";
                Helpers.Field<TextBox>(dialog, "_host").Text = "office.example";
                Helpers.Field<TextBox>(dialog, "_smbPath").Text = @"\\office.example\docs";
                Helpers.Field<TextBox>(dialog, "_rdpUsername").Text = "alice";
                Helpers.Field<TextBox>(dialog, "_rdpPassword").Text = "rdp-secret";
                dialog.Show();
                ((Button)dialog.AcceptButton).PerformClick();
                added = dialog.Result;
            }
            // A new profile gets three ICMP knock steps by default.
            Assert.Equal("ICMP 529, ICMP 482, ICMP 463", string.Join(", ", added.Steps.Select(s => s.ToString())));
            config.Connections.Add(added);
            config.Connections.Add(new ConnectionProfile { Name = "Branch", Host = "branch.example" });
            new SecurityStore().Save(config);

            // Editing an existing profile must keep its Id, so the edited result replaces the old
            // entry at the same index.
            using (var dialog = new ConnectionDialog(added))
            {
                Helpers.Field<TextBox>(dialog, "_name").Text = "Head office";
                dialog.Show();
                ((Button)dialog.AcceptButton).PerformClick();
                Assert.Equal(added.Id, dialog.Result.Id);
                config.Connections[config.Connections.IndexOf(added)] = dialog.Result;
            }
            // Deleting Branch leaves one profile, which Single() below relies on.
            config.Connections.RemoveAll(c => c.Name == "Branch");
            new SecurityStore().Save(config);

            // Neither the host nor the password shows up in the raw bytes, so the whole file is
            // encrypted, not only the secret fields.
            string onDisk = Encoding.UTF8.GetString(File.ReadAllBytes(StorePath));
            Assert.DoesNotContain("rdp-secret", onDisk);
            Assert.DoesNotContain("office.example", onDisk);
            ConnectionProfile loaded = new SecurityStore().Load().Connections.Single();
            Assert.Equal("Head office", loaded.Name);
            Assert.Equal(added.Id, loaded.Id);
            Assert.Equal("rdp-secret", loaded.RdpPassword);
            Assert.Equal(3, loaded.Steps.Count);
        }

        [Fact]
        public void DamagedStoreFileThrowsWithRussianMessage()
        {
            new SecurityStore().Save(new AppConfig());
            byte[] data = File.ReadAllBytes(StorePath);
            // Inverting one byte in the middle of the file must make Load throw with a Russian
            // message instead of returning a partial config.
            data[data.Length / 2] ^= 0xFF;
            File.WriteAllBytes(StorePath, data);
            var error = Assert.Throws<InvalidDataException>(() => new SecurityStore().Load());
            Assert.StartsWith("Не удалось прочитать зашифрованное хранилище подключений.", error.Message);
            File.Delete(StorePath);
            // With no store file, Load returns an empty config instead of throwing.
            Assert.Empty(new SecurityStore().Load().Connections);
        }

        [Fact]
        public void CloneCopiesStepsAndKeepsId()
        {
            var profile = new ConnectionProfile { Name = "A" };
            profile.Steps.Add(new KnockStep { Protocol = "TCP", Value = 1000 });
            // Clone copies the step list and each step, so changing or adding steps in the copy
            // leaves the original's single step at 1000. The Id is kept, while a new profile gets
            // a different one.
            ConnectionProfile copy = profile.Clone();
            copy.Steps[0].Value = 2000;
            copy.Steps.Add(new KnockStep { Protocol = "UDP", Value = 3000 });
            Assert.Equal(profile.Id, copy.Id);
            Assert.Equal(1000, profile.Steps.Single().Value);
            Assert.NotEqual(profile.Id, new ConnectionProfile().Id);
        }
    }
}
