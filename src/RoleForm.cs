/*
 * Lets the person choose user or administrator mode. User mode opens ConnectionsForm with false.
 * Administrator mode first asks for a password, creates it when none is stored or verifies it
 * otherwise, then opens ConnectionsForm with true. When either child form returns OK this window
 * closes. Any other result reloads the configuration from the store, so changes made in the child
 * form are used the next time.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelmeVia.Licensing;

namespace GaldaRex
{
    public sealed class RoleForm : Form
    {
        private readonly SecurityStore _store;
        /// <summary>
        /// Not readonly, because Reload replaces it after a child form closes and OnAdmin writes
        /// the new password hash into it.
        /// </summary>
        private AppConfig _config;

        public RoleForm(SecurityStore store, AppConfig config)
        {
            _store = store;
            _config = config;
            Text = "GaldaRex 2.0.5";
            ClientSize = new Size(500, 300);
            Ui.Style(this);
            Panel languageHost = new Panel { Name = "PelmeViaLanguageHost", Left = 352, Top = 5, Width = 140, Height = 34, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            Controls.Add(languageHost);

            Image logo = Brand.LoadLogo();
            // The logo is optional, and the labels keep their fixed positions when it is missing.
            if (logo != null)
            {
                Controls.Add(new PictureBox { Image = logo, Left = 214, Top = 12, Width = 72, Height = 72, SizeMode = PictureBoxSizeMode.Zoom });
            }
            Controls.Add(new Label { Text = "GaldaRex", Left = 0, Top = 87, Width = 500, Height = 35, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI Semibold", 17) });
            Controls.Add(new Label { Text = "Выберите режим", Left = 0, Top = 124, Width = 500, Height = 28, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI Semibold", 12) });
            Controls.Add(new Label { Text = "Пользователь подключается к готовым ресурсам.\r\nАдминистратор создаёт и изменяет подключения.", Left = 50, Top = 157, Width = 400, Height = 45, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.DimGray });
            var user = Ui.Button("Пользователь", 85, 225, 150, OnUser);
            var admin = Ui.Button("Администратор", 265, 225, 150, OnAdmin);
            user.Height = admin.Height = 48;
            Controls.Add(user); Controls.Add(admin);
        }

        private void OnUser(object sender, EventArgs e)
        {
            DialogResult result;
            using (var connections = new ConnectionsForm(_store, _config, false))
            {
                result = connections.ShowDialog(this);
            }
            // The child form is disposed before its result is used.
            if (result == DialogResult.OK) { Close(); return; }
            Reload();
        }

        /// <summary>
        /// async void because it is a click handler, so exceptions that escape from it are not
        /// returned to any caller.
        /// </summary>
        private async void OnAdmin(object sender, EventArgs e)
        {
            string enteredPassword;
            // Passes true when no administrator password hash is stored yet.
            using (var password = new PasswordDialog(string.IsNullOrEmpty(_config.PasswordHash)))
            {
                if (password.ShowDialog(this) != DialogResult.OK) return;
                enteredPassword = password.Password;
            }
            // Disabling the form stops a second click during hashing. The finally block re-enables
            // it on every path, including the early returns.
            Enabled = false; UseWaitCursor = true;
            try
            {
                if (string.IsNullOrEmpty(_config.PasswordHash))
                {
                    try
                    {
                        // Hashing runs on a worker thread and is awaited, so the window keeps
                        // repainting meanwhile. A failure while saving also lands in the catch
                        // below.
                        await Task.Run(() => SecurityStore.SetPassword(_config, enteredPassword));
                        _store.Save(_config);
                    }
                    catch (Exception ex)
                    {
                        // Nothing was stored, so the next attempt is a first-time setup again.
                        _config.PasswordHash = null;
                        MessageBox.Show(LanguageManager.Translate("Не удалось создать пароль администратора.\r\n\r\n" + ex.Message), LanguageManager.T("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    MessageBox.Show(LanguageManager.Translate("Пароль администратора создан."), LanguageManager.T("Готово"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (!await Task.Run(() => SecurityStore.VerifyPassword(_config, enteredPassword)))
                {
                    MessageBox.Show(LanguageManager.Translate("Неверный пароль."), LanguageManager.T("Вход"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            finally { Enabled = true; UseWaitCursor = false; }

            // Reached only after a password was created or verified, and by then the form is
            // already enabled again.
            using (var admin = new ConnectionsForm(_store, _config, true))
            {
                if (admin.ShowDialog(this) == DialogResult.OK) Close(); else Reload();
            }
        }

        private void Reload()
        {
            // If loading fails, the previous _config stays in use and the error is shown.
            try { _config = _store.Load(); }
            catch (Exception ex) { MessageBox.Show(LanguageManager.Translate(ex.Message), LanguageManager.T("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
