/*
 * A Windows Forms window that lists connection profiles held in an AppConfig. From it the user can
 * open a profile's terminal server (RDP) or shared folder (SMB) through KnockService, and can
 * import password-protected profile packages. In admin mode the same form also adds, edits,
 * deletes and exports profiles, shows an extra port-knocking column and can change the admin
 * password. Every change to the profile list goes through SaveAndRefresh, which writes the config
 * with SecurityStore and then rebuilds the list. Buttons created only in one mode are looked up
 * again later by their Name, so the names set in the constructor and the strings passed to
 * Controls.Find must match.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelmeVia.Licensing;

namespace GaldaRex
{
    public sealed class ConnectionsForm : Form
    {
        /// <summary>
        /// Persists the whole AppConfig after every edit, import or password change.
        /// </summary>
        private readonly SecurityStore _store;
        /// <summary>
        /// The shared, mutable configuration; the list view is rebuilt from its Connections list
        /// and the password hash on it may be replaced.
        /// </summary>
        private readonly AppConfig _config;
        /// <summary>
        /// Fixed for the form's lifetime; it decides layout, columns, which buttons exist and the
        /// placeholder text for disabled resources.
        /// </summary>
        private readonly bool _admin;
        private readonly ListView _list;
        private readonly Button _rdpButton;
        private readonly Button _smbButton;
        /// <summary>
        /// Shows progress text from running connections as well as save results; Status writes to
        /// it from other threads.
        /// </summary>
        private readonly Label _status;

        /// <summary>
        /// Builds one of two layouts from the admin flag. Sizes, column widths and button rows
        /// differ, and controls that exist in only one mode get a Name so UpdateButtons and SetBusy
        /// can find them.
        /// </summary>
        public ConnectionsForm(SecurityStore store, AppConfig config, bool admin)
        {
            _store = store;
            _config = config;
            _admin = admin;
            Text = "GaldaRex 2.0.5 — " + (admin ? "Подключения — администратор" : "Профили подключений");
            ClientSize = admin ? new Size(850, 550) : new Size(760, 405);
            Ui.Style(this);
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = admin ? new Size(750, 500) : new Size(680, 380);
            MaximizeBox = true;
            // Admin and user windows are stored under separate keys, so each mode keeps its own
            // size and position.
            WindowPlacementStore.Attach(this, admin ? "GaldaRex.Admin" : "GaldaRex.User");

            var languageHost = new Panel
            {
                Name = "PelmeViaLanguageHost",
                Left = ClientSize.Width - 155, Top = 4, Width = 140, Height = 34,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            Controls.Add(languageHost);
            _list = new ListView
            {
                Left = 15, Top = 44,
                Width = admin ? 820 : 730, Height = admin ? 321 : 221,
                View = View.Details, FullRowSelect = true, MultiSelect = false, Scrollable = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            if (admin)
            {
                _list.Columns.Add("Имя подключения", 180);
                _list.Columns.Add("Терминальный сервер", 220);
                _list.Columns.Add("Общая папка", 250);
                _list.Columns.Add("Port knocking", 260);
            }
            else
            {
                _list.Columns.Add("Имя профиля", 180);
                _list.Columns.Add("Терминальный сервер", 240);
                _list.Columns.Add("Общая папка", 300);
            }
            // A double-click opens the selected profile's default resource; see OnDefaultAction.
            _list.DoubleClick += OnDefaultAction;
            _list.SelectedIndexChanged += delegate { UpdateButtons(); };
            Controls.Add(_list);
            int rowTop = admin ? 380 : 280;
            _rdpButton = Ui.Button("Терминальный сервер", 15, rowTop, 165, OnRdp);
            _smbButton = Ui.Button("Общая папка", 190, rowTop, 140, OnSmb);
            _rdpButton.Anchor = _smbButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            Controls.Add(_rdpButton);
            Controls.Add(_smbButton);
            if (admin)
            {
                var addButton = Ui.Button("Добавить", 345, rowTop, 90, OnAdd);
                var editButton = Ui.Button("Изменить", 445, rowTop, 90, OnEdit);
                var deleteButton = Ui.Button("Удалить", 545, rowTop, 90, OnDelete);
                var passwordButton = Ui.Button("Сменить пароль", 645, rowTop, 135, OnChangePassword);
                addButton.Anchor = editButton.Anchor = deleteButton.Anchor = passwordButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                addButton.Name = "add"; editButton.Name = "edit"; deleteButton.Name = "delete";
                Controls.Add(addButton); Controls.Add(editButton); Controls.Add(deleteButton); Controls.Add(passwordButton);
            }
            // In admin mode the import and export buttons sit on a second row below the management
            // buttons. In user mode import shares the first row, placed after the RDP and SMB
            // buttons.
            int toolsTop = admin ? 425 : rowTop;
            var importButton = Ui.Button("Загрузить профиль", admin ? 15 : 340, toolsTop, 155, OnImportProfile);
            importButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            importButton.Name = "import_profile";
            Controls.Add(importButton);
            if (admin)
            {
                var exportButton = Ui.Button("Выгрузить профиль", 180, toolsTop, 155, OnExportProfile);
                exportButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                exportButton.Name = "export_profile";
                Controls.Add(exportButton);
            }
            else
            {
                // Plain users get their own delete button, named user_delete, which runs the same
                // OnDelete handler as the admin button.
                var deleteProfileButton = Ui.Button("Удалить профиль", 505, toolsTop, 145, OnDelete);
                deleteProfileButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
                deleteProfileButton.Name = "user_delete";
                Controls.Add(deleteProfileButton);
            }

            _status = new Label
            {
                Left = 15, Top = admin ? 475 : 335,
                Width = admin ? 810 : 730, Height = admin ? 55 : 50,
                Text = "Готово", ForeColor = Color.DimGray,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            Controls.Add(_status);
            // Fills the list and sets the initial button state before the form is shown.
            RefreshList();
        }

        /// <summary>
        /// Each row's Tag holds the ConnectionProfile object itself. Edit and delete therefore find
        /// the profile in _config.Connections by that reference.
        /// </summary>
        private ConnectionProfile Selected => _list.SelectedItems.Count == 0 ? null : (ConnectionProfile)_list.SelectedItems[0].Tag;

        /// <summary>
        /// Rebuilds every row from _config.Connections in name order. Afterwards no row is
        /// selected, so UpdateButtons disables the actions that need a selection.
        /// </summary>
        private void RefreshList()
        {
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var profile in _config.Connections.OrderBy(c => c.Name))
            {
                // A disabled resource is shown as a word in admin mode and as a dash for plain
                // users. For example, an RDP-enabled profile with Host srv1 and RdpPort 3389 shows
                // "srv1:3389".
                var rdp = profile.ShowRdp ? profile.Host + ":" + profile.RdpPort : (_admin ? "Отключено" : "—");
                var smb = profile.ShowSmb ? profile.SmbPath : (_admin ? "Отключено" : "—");
                // The port-knocking steps are joined with ToString. They are built for every
                // profile but only shown in the admin column set.
                var steps = string.Join(", ", profile.Steps.Select(s => s.ToString()).ToArray());
                var row = _admin
                    ? new[] { profile.Name, rdp, smb, steps }
                    : new[] { profile.Name, rdp, smb };
                var item = new ListViewItem(row);
                item.Tag = profile;
                _list.Items.Add(item);
            }
            _list.EndUpdate();
            UpdateButtons();
            // The status text is replaced only when the list is empty; otherwise any earlier
            // message stays.
            if (_config.Connections.Count == 0)
            {
                _status.Text = _admin
                    ? "Подключений пока нет. Нажмите «Добавить»."
                    : "Администратор ещё не добавил подключения.";
            }
        }

        /// <summary>
        /// With nothing selected, both connect buttons are visible but disabled. With a selection,
        /// a button whose resource the profile does not offer is hidden.
        /// </summary>
        private void UpdateButtons()
        {
            bool selected = Selected != null;
            _rdpButton.Visible = !selected || Selected.ShowRdp;
            _smbButton.Visible = !selected || Selected.ShowSmb;
            // When only SMB is offered, the SMB button moves into the hidden RDP button's slot at
            // x=15, so no gap is left; otherwise it returns to x=190.
            _smbButton.Left = selected && !Selected.ShowRdp ? 15 : 190;
            _rdpButton.Enabled = selected && Selected.ShowRdp;
            _smbButton.Enabled = selected && Selected.ShowSmb;
            if (_admin)
            {
                // Controls.Find is used because these buttons are local variables in the
                // constructor and exist only in admin mode. An empty result is skipped.
                var edit = Controls.Find("edit", true); if (edit.Length > 0) edit[0].Enabled = selected;
                var delete = Controls.Find("delete", true); if (delete.Length > 0) delete[0].Enabled = selected;
                var exportProfile = Controls.Find("export_profile", true); if (exportProfile.Length > 0) exportProfile[0].Enabled = selected;
            }
            else
            {
                var delete = Controls.Find("user_delete", true); if (delete.Length > 0) delete[0].Enabled = selected;
            }
        }

        private void OnAdd(object sender, EventArgs e)
        {
            // Passing null opens the dialog for a new profile; its Result is appended only after
            // OK.
            using (var dialog = new ConnectionDialog(null))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                _config.Connections.Add(dialog.Result);
                SaveAndRefresh();
            }
        }

        private void OnEdit(object sender, EventArgs e)
        {
            var selected = Selected;
            if (selected == null) return;
            using (var dialog = new ConnectionDialog(selected))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The edited profile replaces the original in the same position. Order in the list
                // view is still by name after the refresh.
                int index = _config.Connections.IndexOf(selected);
                _config.Connections[index] = dialog.Result;
                SaveAndRefresh();
            }
        }

        private void OnDelete(object sender, EventArgs e)
        {
            var selected = Selected;
            if (selected == null) return;
            // Deletion always asks for confirmation; any answer other than Yes leaves the config
            // untouched.
            if (MessageBox.Show("Удалить подключение «" + selected.Name + "»?", "Подтверждение",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            _config.Connections.Remove(selected);
            SaveAndRefresh();
        }

        /// <summary>
        /// Returns false on failure so callers such as import can skip their success message. The
        /// caller has already changed _config, and a failed save leaves that change in memory
        /// without refreshing the list.
        /// </summary>
        private bool SaveAndRefresh()
        {
            try
            {
                _store.Save(_config);
                RefreshList();
                _status.Text = "Изменения сохранены в зашифрованном хранилище.";
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Ошибка сохранения", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Asks for the package name and password, then a target file, and writes the package on a
        /// worker thread. Cancelling either dialog ends the method with nothing written.
        /// </summary>
        private async void OnExportProfile(object sender, EventArgs e)
        {
            var selected = Selected;
            if (selected == null) return;
            string profileName, password, path;
            using (var packageDialog = new ProfilePackageDialog(true, selected.Name))
            {
                if (packageDialog.ShowDialog(this) != DialogResult.OK) return;
                profileName = packageDialog.ProfileName;
                password = packageDialog.Password;
            }
            string safeName = profileName;
            // Characters not allowed in file names are replaced with underscores only for the
            // suggested file name. For example, "Office: main" becomes "Office_ main.lspk" on
            // Windows, while the package keeps the name typed by the user.
            foreach (char c in Path.GetInvalidFileNameChars()) safeName = safeName.Replace(c, '_');
            using (var save = new SaveFileDialog())
            {
                save.Title = "Сохранение защищённого профиля"; save.Filter = "Профиль GaldaRex (*.lspk)|*.lspk";
                save.DefaultExt = "lspk"; save.AddExtension = true;
                save.FileName = safeName + ".lspk";
                if (save.ShowDialog(this) != DialogResult.OK) return;
                path = save.FileName;
            }
            // The export works on a copy, so renaming it does not change the stored profile.
            var exportedProfile = selected.Clone();
            exportedProfile.Name = profileName;
            // The whole form is disabled while the background export runs, so no second operation
            // can start. The finally block re-enables it whatever the outcome.
            Enabled = false; UseWaitCursor = true;
            try
            {
                await Task.Run(() => ProfilePackageService.Export(exportedProfile, password, path));
                MessageBox.Show(LanguageManager.Translate("Защищённый профиль сохранён."), LanguageManager.T("Готово"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(LanguageManager.Translate("Не удалось выгрузить профиль.\r\n\r\n" + ex.Message), LanguageManager.T("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Enabled = true; UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Reads a package with the given password on a worker thread. A profile whose Id matches
        /// an installed one, compared case-insensitively, replaces it after confirmation; any other
        /// profile is appended.
        /// </summary>
        private async void OnImportProfile(object sender, EventArgs e)
        {
            string path, password;
            using (var open = new OpenFileDialog())
            {
                open.Title = "Загрузка защищённого профиля"; open.Filter = "Профиль GaldaRex (*.lspk)|*.lspk|Все файлы (*.*)|*.*";
                open.CheckFileExists = true;
                if (open.ShowDialog(this) != DialogResult.OK) return;
                path = open.FileName;
            }
            using (var passwordDialog = new ProfilePackageDialog(false, null))
            {
                if (passwordDialog.ShowDialog(this) != DialogResult.OK) return;
                password = passwordDialog.Password;
            }
            Enabled = false; UseWaitCursor = true;
            try
            {
                var imported = await Task.Run(() => ProfilePackageService.Import(path, password));
                var existing = _config.Connections.FirstOrDefault(c => string.Equals(c.Id, imported.Id, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    var answer = MessageBox.Show("Профиль «" + existing.Name + "» уже установлен. Заменить его профилем «" + imported.Name + "»?", "Замена профиля", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    // Returning here still runs the finally block, so the form is re-enabled when
                    // the user declines the replacement.
                    if (answer != DialogResult.Yes) return;
                    int index = _config.Connections.IndexOf(existing);
                    _config.Connections[index] = imported;
                }
                else _config.Connections.Add(imported);
                // The success message appears only if the config was actually saved.
                if (SaveAndRefresh()) MessageBox.Show("Профиль «" + imported.Name + "» загружен.", "Готово", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(LanguageManager.Translate("Не удалось загрузить профиль.\r\n\r\n" + ex.Message), LanguageManager.T("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Enabled = true; UseWaitCursor = false;
            }
        }

        private void OnRdp(object sender, EventArgs e) { StartConnection("RDP"); }

        /// <summary>
        /// On double-click RDP is preferred; a profile without RDP opens its shared folder instead.
        /// </summary>
        private void OnDefaultAction(object sender, EventArgs e)
        {
            var selected = Selected;
            if (selected == null) return;
            StartConnection(selected.ShowRdp ? "RDP" : "SMB");
        }
        private void OnSmb(object sender, EventArgs e) { StartConnection("SMB"); }

        /// <summary>
        /// Runs the selected profile's knocking and connection steps on a copy. If SMB credentials
        /// conflict, it offers to disconnect and retry until success, cancel or another error. On
        /// success the form closes with DialogResult.OK; otherwise it stays open and becomes usable
        /// again.
        /// </summary>
        private async void StartConnection(string resourceType)
        {
            var selected = Selected;
            if (selected == null) return;
            // These guards repeat the button rules, because the double-click path and direct calls
            // can ask for a resource that is disabled or has no SMB path.
            if (resourceType == "RDP" && !selected.ShowRdp) return;
            if (resourceType == "SMB" && (!selected.ShowSmb || string.IsNullOrWhiteSpace(selected.SmbPath))) return;
            SetBusy(true);
            bool resourceOpened = false;
            Exception failure = null;
            try
            {
                var operation = selected.Clone();
                // Progress messages may come from another thread; Status marshals them onto the UI
                // thread.
                await KnockService.ExecuteAsync(operation, resourceType, msg => Status(msg));
                resourceOpened = true;
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            // Only a credential conflict gets the interactive recovery path; any other failure
            // goes straight to the error box further down.
            if (!resourceOpened && failure is SmbCredentialConflictException)
            {
                var answer = MessageBox.Show(
                    "Windows уже подключена к этому SMB-серверу с другими учётными данными.\r\n\r\n" +
                    "Отключить прежние SMB-соединения с этим сервером и войти с данными выбранного профиля?\r\n\r\n" +
                    "Перед нажатием «Да» сохраните открытые файлы и закройте все окна Проводника с папками этого сервера. " +
                    "Иначе Проводник может немедленно восстановить старое соединение.",
                    "Смена учётных данных SMB", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (answer == DialogResult.Yes)
                {
                    // From here on, failure is cleared wherever the user chose to stop, so
                    // declining or cancelling ends quietly without an error box.
                    failure = null;
                    while (true)
                    {
                        try
                        {
                            // Each attempt uses a fresh clone of the profile, in the same way as
                            // the first attempt.
                            var operation = selected.Clone();
                            await KnockService.ReconnectSmbAsync(operation, msg => Status(msg));
                            resourceOpened = true;
                            break;
                        }
                        catch (Exception ex)
                        {
                            failure = ex;
                        }
                        // Another conflict means the old connection was restored. The user may
                        // retry after closing open windows, or cancel. Any other exception leaves
                        // the loop with failure set and is reported below.
                        if (failure is SmbCredentialConflictException)
                        {
                            var retry = MessageBox.Show(
                                "Общая папка или другой SMB-ресурс этого сервера всё ещё открыт. Windows снова восстановила соединение со старыми учётными данными.\r\n\r\n" +
                                "Закройте все окна Проводника и документы, открытые с этого сервера, затем нажмите «Повторить».",
                                "SMB-папка всё ещё используется", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                            if (retry != DialogResult.Retry)
                            {
                                failure = null;
                                break;
                            }
                            failure = null;
                            continue;
                        }
                        break;
                    }
                }
                else failure = null;
            }
            // Example: the first attempt throws a timeout, so the conflict branch is skipped,
            // failure is still set, and the error box and status text are shown.
            if (!resourceOpened && failure != null)
            {
                MessageBox.Show(LanguageManager.Translate("Подключение не выполнено.\r\n\r\n" + failure.Message), LanguageManager.T("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                _status.Text = "Ошибка подключения.";
            }
            // On success SetBusy(false) is skipped on purpose, since the form is closing.
            if (resourceOpened)
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            SetBusy(false);
        }

        /// <summary>
        /// Toggles the list, the connect buttons and the import, export and user delete buttons.
        /// The admin add, edit, delete and password buttons are left as they are.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _list.Enabled = !busy;
            // Leaving busy mode re-applies the selection rules, so the connect buttons come back
            // enabled only for resources the profile offers.
            _rdpButton.Enabled = !busy && Selected != null && Selected.ShowRdp;
            _smbButton.Enabled = !busy && Selected != null && Selected.ShowSmb;
            var import = Controls.Find("import_profile", true); if (import.Length > 0) import[0].Enabled = !busy;
            var export = Controls.Find("export_profile", true); if (export.Length > 0) export[0].Enabled = !busy && Selected != null;
            var userDelete = Controls.Find("user_delete", true); if (userDelete.Length > 0) userDelete[0].Enabled = !busy && Selected != null;
            UseWaitCursor = busy;
        }

        /// <summary>
        /// Replaces the admin password: SetPassword runs on a worker thread, then the config is
        /// saved on the UI thread after the await.
        /// </summary>
        private async void OnChangePassword(object sender, EventArgs e)
        {
            string newPassword;
            using (var dialog = new PasswordDialog(true))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                newPassword = dialog.Password;
            }
            Enabled = false;
            UseWaitCursor = true;
            // The hash is read before the background call so the catch block can put it back
            // whether SetPassword or Save failed.
            string oldHash = _config.PasswordHash;
            try
            {
                await Task.Run(() => SecurityStore.SetPassword(_config, newPassword));
                _store.Save(_config);
                MessageBox.Show(LanguageManager.Translate("Пароль администратора изменён."), LanguageManager.T("Готово"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // The old password stays, so a later save does not store the new one unannounced.
                _config.PasswordHash = oldHash;
                MessageBox.Show(LanguageManager.Translate("Не удалось сменить пароль.\r\n\r\n" + ex.Message), LanguageManager.T("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Enabled = true;
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// BeginInvoke posts the update without waiting, so a worker thread is never blocked by the
        /// UI. Messages that arrive before the window handle exists are dropped, because
        /// BeginInvoke needs a handle.
        /// </summary>
        private void Status(string message)
        {
            if (IsHandleCreated) BeginInvoke(new Action(delegate { _status.Text = message; }));
        }
    }
}
