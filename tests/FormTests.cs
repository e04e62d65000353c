/*
 * Tests of the program's Windows Forms windows: they build a RoleForm or ConnectionsForm, act on
 * it and then check its controls, reading private fields through Helpers.Field. They share static
 * state: the language flag in LanguageManager, the saved window placement and the credential list
 * that Helpers.Credential reads. They rely on the assembly-wide setting in Helpers that turns off
 * parallel test runs, and each test puts any global setting it changes back.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PelmeVia.Licensing;
using Xunit;

namespace GaldaRex.Tests
{
    public class FormTests
    {
        /// <summary>
        /// Searches only the direct children of parent, not controls nested in panels, and returns
        /// null when no control of type T has exactly this text.
        /// </summary>
        private static T Find<T>(Control parent, string text) where T : Control
        {
            return parent.Controls.OfType<T>().FirstOrDefault(c => c.Text == text);
        }

        [Fact]
        public void StartRestoresPendingRdpBackupAndOpensRoleFormWithLogo()
        {
            // PrepareRdp stores a credential under "TERMSRV/" plus the host, and the recovery call
            // must then remove it. The second check shows that no entry under host:port is left
            // either.
            var profile = new ConnectionProfile { Host = "start.example", RdpPort = 3389, RdpUsername = "alice", RdpPassword = "pw" };
            CredentialService.PrepareRdp(profile);
            Assert.NotNull(Helpers.Credential("TERMSRV/start.example"));
            CredentialService.RecoverPendingRdpBackups();
            Assert.Null(Helpers.Credential("TERMSRV/start.example"));
            Assert.Null(Helpers.Credential("TERMSRV/start.example:3389"));

            var store = new SecurityStore();
            // Single() also asserts that the role window has exactly one PictureBox, and that box
            // must hold an image.
            using (var form = new RoleForm(store, store.Load()))
            {
                Assert.NotNull(form.Controls.OfType<PictureBox>().Single().Image);
                Assert.NotNull(Find<Label>(form, "Выберите режим"));
            }
        }

        [Fact]
        public void UserModeListsProfilesByNameOrSaysThereAreNone()
        {
            var config = new AppConfig();
            // An empty connection list shows a status text in place of rows.
            using (var form = new ConnectionsForm(new SecurityStore(), config, false))
                Assert.Equal("Администратор ещё не добавил подключения.", Helpers.Field<Label>(form, "_status").Text);
            // Profiles are added out of name order so that the row order proves the list is sorted
            // by name.
            config.Connections.Add(new ConnectionProfile { Name = "Zeta", Host = "z.example", ShowSmb = false });
            config.Connections.Add(new ConnectionProfile { Name = "Alpha", Host = "a.example", SmbPath = @"\\a.example\s" });
            using (var form = new ConnectionsForm(new SecurityStore(), config, false))
            {
                var rows = Helpers.Field<ListView>(form, "_list").Items.Cast<ListViewItem>().ToArray();
                Assert.Equal(new[] { "Alpha", "Zeta" }, rows.Select(r => r.Text));
                // Zeta has ShowSmb off, so its SMB column, the second subitem, shows a dash.
                Assert.Equal("—", rows[1].SubItems[2].Text);
                // Alpha sets no RdpPort, so its address column shows the host with port 3389.
                Assert.Equal("a.example:3389", rows[0].SubItems[1].Text);
            }
        }

        [Fact]
        public void LanguagePickerSwitchesOpenWindowsAndMessages()
        {
            var store = new SecurityStore();
            using (var form = new RoleForm(store, new AppConfig()))
            {
                // Showing the form and pumping messages lets the window and its language picker
                // exist before the flag changes.
                form.Show();
                Application.DoEvents();
                LanguageManager.UseEnglish = true;
                try
                {
                    var picker = (ComboBox)form.Controls["PelmeViaLanguageHost"].Controls[0];
                    Assert.Equal("English", picker.SelectedItem);
                    Assert.NotNull(Find<Button>(form, "Administrator"));
                    Assert.NotNull(Find<Label>(form, "A user connects to ready resources.\r\nAn administrator creates and edits connections."));
                    Assert.Equal("Wrong password.", LanguageManager.Translate("Неверный пароль."));
                    // A known table text followed by text the table lacks is translated in its
                    // known part, and the rest is kept as written.
                    Assert.Equal("Could not load the profile.\r\n\r\nnot a table text", LanguageManager.Translate("Не удалось загрузить профиль.\r\n\r\nnot a table text"));
                    // T returns text that is not in the table unchanged.
                    Assert.Equal("gw.example", LanguageManager.T("gw.example"));
                    // Choosing the first picker entry must clear the static flag and turn the open
                    // window's texts back to Russian.
                    picker.SelectedIndex = 0;
                    Assert.False(LanguageManager.UseEnglish);
                    Assert.NotNull(Find<Button>(form, "Администратор"));
                    Assert.Equal("Неверный пароль.", LanguageManager.Translate("Неверный пароль."));
                }
                finally { LanguageManager.UseEnglish = false; }
                form.Close();
            }
        }

        [Fact]
        public void WindowPlacementIsKeptPerRole()
        {
            var store = new SecurityStore();
            using (var user = new ConnectionsForm(store, new AppConfig(), false))
            {
                user.Show();
                // Placement is saved when a window closes. The admin window saves other bounds
                // afterwards, and the third window proves that the user role got its own bounds
                // back.
                user.Bounds = new Rectangle(40, 50, 900, 600);
                user.Close();
            }
            using (var admin = new ConnectionsForm(store, new AppConfig(), true))
            {
                admin.Show();
                admin.Bounds = new Rectangle(60, 70, 1000, 700);
                admin.Close();
            }
            using (var user = new ConnectionsForm(store, new AppConfig(), false))
            {
                user.Show();
                Assert.Equal(new Rectangle(40, 50, 900, 600), user.Bounds);
                user.Close();
            }
        }
    }
}
