/*
 * Edits one connection profile in a modal form. The constructor lays out labelled controls from
 * top to bottom, then LoadProfile copies an existing profile into them, and each of the two show
 * checkboxes enables or disables its resource fields through UpdateResourceFields. Save runs
 * OnSave, which checks the inputs, builds a profile from the control values, stores it in Result
 * and closes with DialogResult.OK, while Cancel closes without setting Result. The three ICMP
 * payload sizes become the profile's whole knock step list.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelmeVia.Licensing;

namespace GaldaRex
{
    public sealed class ConnectionDialog : Form
    {
        private readonly TextBox _name;
        private readonly TextBox _host;
        private readonly NumericUpDown _rdpPort;
        private readonly TextBox _smbPath;
        private readonly CheckBox _showRdp;
        private readonly CheckBox _showSmb;
        private readonly TextBox _rdpUsername;
        private readonly TextBox _rdpPassword;
        private readonly TextBox _smbUsername;
        private readonly TextBox _smbPassword;
        private readonly NumericUpDown _icmp1;
        private readonly NumericUpDown _icmp2;
        private readonly NumericUpDown _icmp3;
        private readonly NumericUpDown _delay;
        private readonly NumericUpDown _timeout;
        /// <summary>
        /// Holds the profile given to the constructor, or null when creating a new one. OnSave
        /// starts from a Clone of it and never writes to this object directly.
        /// </summary>
        private readonly ConnectionProfile _original;

        /// <summary>
        /// Set only by OnSave after every check passes, so it stays null when the dialog is
        /// cancelled or closed, and callers should read it only after an OK result.
        /// </summary>
        public ConnectionProfile Result { get; private set; }

        public ConnectionDialog(ConnectionProfile profile)
        {
            _original = profile;
            Text = profile == null ? "Новое подключение" : "Изменение подключения";
            ClientSize = new Size(610, 665);
            Ui.Style(this);

            // Labels sit at x and inputs at x2. The row position y grows by 38 pixels per row, by
            // 32 after a checkbox row and by 45 before the buttons, so every row fits inside the
            // 665-pixel client height.
            int x = 20, x2 = 190, width = 390, y = 22;
            Controls.Add(Ui.Label("Название:", x, y, 160));
            _name = AddText(x2, y, width); y += 38;
            Controls.Add(Ui.Label("Внешний адрес MikroTik:", x, y, 165));
            _host = AddText(x2, y, width); y += 38;

            _showRdp = new CheckBox { Text = "Показывать пользователю терминальный сервер", Left = x2, Top = y, Width = width, Checked = true };
            _showRdp.CheckedChanged += (s, e) => UpdateResourceFields();
            Controls.Add(_showRdp); y += 32;
            Controls.Add(Ui.Label("Порт RDP:", x, y, 160));
            // 3389 is the standard RDP port, used when a new profile is created.
            _rdpPort = new NumericUpDown { Left = x2, Top = y, Width = 180, Minimum = 1, Maximum = 65535, Value = 3389 };
            Controls.Add(_rdpPort); y += 38;
            Controls.Add(Ui.Label("Пользователь RDP:", x, y, 160));
            _rdpUsername = AddText(x2, y, width); y += 38;
            Controls.Add(Ui.Label("Пароль RDP:", x, y, 160));
            _rdpPassword = AddPassword(x2, y, width); y += 38;

            _showSmb = new CheckBox { Text = "Показывать пользователю общую папку", Left = x2, Top = y, Width = width, Checked = true };
            _showSmb.CheckedChanged += (s, e) => UpdateResourceFields();
            Controls.Add(_showSmb); y += 32;
            Controls.Add(Ui.Label("Путь SMB:", x, y, 160));
            _smbPath = AddText(x2, y, width); y += 38;
            Controls.Add(Ui.Label("Пользователь SMB:", x, y, 160));
            _smbUsername = AddText(x2, y, width); y += 38;
            Controls.Add(Ui.Label("Пароль SMB:", x, y, 160));
            _smbPassword = AddPassword(x2, y, width); y += 38;
            Controls.Add(Ui.Label("ICMP 1, байт:", x, y, 165));
            // The defaults 529, 482 and 463 apply to a new profile. LoadProfile also falls back to
            // them when a stored step is missing or unusable.
            _icmp1 = AddIcmpValue(x2, y, 529); y += 38;
            Controls.Add(Ui.Label("ICMP 2, байт:", x, y, 165));
            _icmp2 = AddIcmpValue(x2, y, 482); y += 38;
            Controls.Add(Ui.Label("ICMP 3, байт:", x, y, 165));
            _icmp3 = AddIcmpValue(x2, y, 463); y += 38;

            Controls.Add(Ui.Label("Пауза между шагами, мс:", x, y, 165));
            // Sets the pause between knock steps, from 0 to 60000 ms in steps of 100. KnockService
            // skips the pause when it is 0.
            _delay = new NumericUpDown { Left = x2, Top = y, Width = 180, Minimum = 0, Maximum = 60000, Value = 1000, Increment = 100 };
            Controls.Add(_delay); y += 38;
            Controls.Add(Ui.Label("Таймаут пакета, мс:", x, y, 165));
            // The minimum of 100 ms keeps the ping and connect waits from ever being zero.
            _timeout = new NumericUpDown { Left = x2, Top = y, Width = 180, Minimum = 100, Maximum = 30000, Value = 1000, Increment = 100 };
            Controls.Add(_timeout); y += 45;

            var save = Ui.Button("Сохранить", 390, y, 90, OnSave);
            var cancel = Ui.Button("Отмена", 490, y, 90, (s, e) => { DialogResult = DialogResult.Cancel; });
            Controls.Add(save); Controls.Add(cancel);
            // Enter presses Save and Esc presses Cancel.
            AcceptButton = save; CancelButton = cancel;

            // Must run after every control exists, because LoadProfile writes into all of them.
            // For a new profile it returns at once, and both checkboxes keep their checked
            // default, which leaves all fields enabled.
            LoadProfile(profile);
        }

        private TextBox AddText(int x, int y, int width)
        {
            var box = new TextBox { Left = x, Top = y, Width = width };
            Controls.Add(box); return box;
        }
        private TextBox AddPassword(int x, int y, int width)
        {
            var box = AddText(x, y, width); box.UseSystemPasswordChar = true; return box;
        }
        private NumericUpDown AddIcmpValue(int x, int y, int value)
        {
            var box = new NumericUpDown { Left = x, Top = y, Width = 180, Minimum = 1, Maximum = 65000, Value = value };
            Controls.Add(box); return box;
        }

        private void LoadProfile(ConnectionProfile profile)
        {
            if (profile == null) return;
            _name.Text = profile.Name;
            _host.Text = profile.Host;
            // Setting NumericUpDown.Value outside Minimum..Maximum throws
            // ArgumentOutOfRangeException, so the stored port is clamped first. For example, 0
            // becomes 1 and 70000 becomes 65535.
            _rdpPort.Value = Math.Max(_rdpPort.Minimum, Math.Min(_rdpPort.Maximum, profile.RdpPort));
            _smbPath.Text = profile.SmbPath;
            _showRdp.Checked = profile.ShowRdp;
            _showSmb.Checked = profile.ShowSmb;
            _rdpUsername.Text = profile.RdpUsername;
            _rdpPassword.Text = profile.RdpPassword;
            _smbUsername.Text = profile.SmbUsername;
            _smbPassword.Text = profile.SmbPassword;
            // Step indexes 0, 1 and 2 map to the first, second and third ICMP field.
            _icmp1.Value = ReadIcmpValue(profile, 0, 529);
            _icmp2.Value = ReadIcmpValue(profile, 1, 482);
            _icmp3.Value = ReadIcmpValue(profile, 2, 463);
            // Uses the same clamping, so a stored delay of 90000 shows as 60000 and a stored
            // timeout of 50 shows as 100.
            _delay.Value = Math.Max(_delay.Minimum, Math.Min(_delay.Maximum, profile.StepDelayMs));
            _timeout.Value = Math.Max(_timeout.Minimum, Math.Min(_timeout.Maximum, profile.PacketTimeoutMs));
            // Called directly because assigning Checked a value equal to its current one raises no
            // CheckedChanged event, so the handlers would not update the fields.
            UpdateResourceFields();
        }

        /// <summary>
        /// Returns the stored value only when the step at index exists, its protocol is ICMP in any
        /// letter case and its value lies in 1..65000, the control's range. Otherwise it returns
        /// defaultValue, so a TCP step at index 1 yields 482.
        /// </summary>
        private static decimal ReadIcmpValue(ConnectionProfile profile, int index, int defaultValue)
        {
            if (profile.Steps != null && index < profile.Steps.Count &&
                string.Equals(profile.Steps[index].Protocol, "ICMP", StringComparison.OrdinalIgnoreCase) &&
                profile.Steps[index].Value >= 1 && profile.Steps[index].Value <= 65000)
            {
                return profile.Steps[index].Value;
            }
            return defaultValue;
        }

        /// <summary>
        /// Disabling a field keeps its text, and OnSave still copies disabled fields into the
        /// result.
        /// </summary>
        private void UpdateResourceFields()
        {
            _rdpPort.Enabled = _showRdp.Checked;
            _rdpUsername.Enabled = _showRdp.Checked;
            _rdpPassword.Enabled = _showRdp.Checked;
            _smbPath.Enabled = _showSmb.Checked;
            _smbUsername.Enabled = _showSmb.Checked;
            _smbPassword.Enabled = _showSmb.Checked;
        }

        /// <summary>
        /// The checks run in order and stop at the first failure, which shows one message and
        /// leaves the dialog open. A profile is built only after all of them pass.
        /// </summary>
        private void OnSave(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_name.Text) || string.IsNullOrWhiteSpace(_host.Text))
            {
                MessageBox.Show(LanguageManager.Translate("Заполните название и внешний адрес."));
                return;
            }
            if (!_showRdp.Checked && !_showSmb.Checked)
            {
                MessageBox.Show(LanguageManager.Translate("Включите хотя бы один режим: терминальный сервер или общую папку."));
                return;
            }
            // The SMB path and SMB credentials are checked only while SMB is shown, and the RDP
            // credentials only while RDP is shown.
            if (_showSmb.Checked && !IsValidUnc(_smbPath.Text))
            {
                MessageBox.Show(LanguageManager.Translate("Для SMB укажите UNC-путь, например \\\\server\\share."));
                return;
            }
            if (_showRdp.Checked && !CredentialsAreComplete(_rdpUsername.Text, _rdpPassword.Text))
            {
                MessageBox.Show(LanguageManager.Translate("Для RDP заполните и имя пользователя, и пароль либо оставьте оба поля пустыми."));
                return;
            }
            if (_showSmb.Checked && !CredentialsAreComplete(_smbUsername.Text, _smbPassword.Text))
            {
                MessageBox.Show(LanguageManager.Translate("Для SMB заполните и имя пользователя, и пароль либо оставьте оба поля пустыми."));
                return;
            }

            // Name, host, path and user names are trimmed before saving, but the checks above ran
            // on the untrimmed text.
            var result = _original == null ? new ConnectionProfile() : _original.Clone();
            result.Name = _name.Text.Trim();
            result.Host = _host.Text.Trim();
            result.RdpPort = decimal.ToInt32(_rdpPort.Value);
            result.SmbPath = _smbPath.Text.Trim();
            result.ShowRdp = _showRdp.Checked;
            result.ShowSmb = _showSmb.Checked;
            result.RdpUsername = _rdpUsername.Text.Trim();
            // Пароль сохраняется как есть: пробелы могут быть частью пароля.
            result.RdpPassword = _rdpPassword.Text;
            result.SmbUsername = _smbUsername.Text.Trim();
            result.SmbPassword = _smbPassword.Text;
            result.StepDelayMs = decimal.ToInt32(_delay.Value);
            result.PacketTimeoutMs = decimal.ToInt32(_timeout.Value);
            // Always replaces the step list with exactly three ICMP steps, so any other steps in
            // an edited profile are dropped.
            result.Steps = new System.Collections.Generic.List<KnockStep>
            {
                new KnockStep { Protocol = "ICMP", Value = decimal.ToInt32(_icmp1.Value) },
                new KnockStep { Protocol = "ICMP", Value = decimal.ToInt32(_icmp2.Value) },
                new KnockStep { Protocol = "ICMP", Value = decimal.ToInt32(_icmp3.Value) }
            };
            Result = result;
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Returns true when both values are given or both are empty. A whitespace-only user name
        /// counts as empty, but a password made of spaces counts as given. So "bob" with "" fails,
        /// "" with "" passes, and "  " with " " fails.
        /// </summary>
        private static bool CredentialsAreComplete(string username, string password)
        {
            bool hasUser = !string.IsNullOrWhiteSpace(username);
            bool hasPassword = !string.IsNullOrEmpty(password);
            return hasUser == hasPassword;
        }

        /// <summary>
        /// The path must start with two backslashes, contain no double quote, and still contain a
        /// backslash after the outer backslashes are trimmed. \\server\share passes, while \\server
        /// and \\server\ fail because trimming leaves only "server".
        /// </summary>
        private static bool IsValidUnc(string path)
        {
            return !string.IsNullOrWhiteSpace(path) &&
                   path.IndexOf('"') < 0 &&
                   path.StartsWith(@"\\") &&
                   path.Trim('\\').Contains(@"\");
        }
    }
}
