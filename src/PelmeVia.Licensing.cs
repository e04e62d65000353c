/*
 * Translates the Windows Forms interface between Russian and English and remembers where each
 * window was placed. LanguageManager hooks the message loop's idle event in its static
 * constructor, so every idle pass walks all open forms and their child controls, list columns and
 * cells. The Russian text the program set is kept per object in a weak table, so each pass
 * translates from that original and switching back restores it. UseEnglish, T and Translate are
 * the public entry points, and the picker placed in the host panel drives UseEnglish.
 * WindowPlacementStore restores a form's saved bounds when it loads and writes them back when it
 * closes, keeping every form's entry in one shared text file.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace PelmeVia.Licensing
{
    /// <summary>
    /// Russian (the texts as written) and English. While the message loop is idle, the open windows
    /// are brought into the chosen language, and an empty panel named PelmeViaLanguageHost gets the
    /// language picker.
    /// </summary>
    public static class LanguageManager
    {
        /// <summary>
        /// Apply looks for a control with exactly this Name. The panel gets a picker only while it
        /// has no children, so each host receives a single picker however many idle passes run.
        /// </summary>
        private const string HostName = "PelmeViaLanguageHost";
        // Per control, column or list cell: the text as the program set it, and the text shown.
        private static readonly ConditionalWeakTable<object, string[]> Texts = new ConditionalWeakTable<object, string[]>();
        /// <summary>
        /// Read by T, Apply and CreatePicker, and changed only through UseEnglish, so every change
        /// is followed at once by a full pass over the open forms.
        /// </summary>
        private static bool _useEnglish;

        /// <summary>
        /// Keys are the Russian texts exactly as the program sets them, trailing dots and ellipses
        /// included, and the lookup is ordinal and case-sensitive. A text missing here, or
        /// differing by a single character, stays in Russian in English mode.
        /// </summary>
        private static readonly Dictionary<string, string> EnglishTexts = new Dictionary<string, string>
        {
            { "Выберите режим", "Choose a mode" },
            { "Пользователь подключается к готовым ресурсам.", "A user connects to ready resources." },
            { "Администратор создаёт и изменяет подключения.", "An administrator creates and edits connections." },
            { "Пользователь", "User" },
            { "Администратор", "Administrator" },
            { "Пароль администратора создан.", "The administrator password has been created." },
            { "Готово", "Done" },
            { "Неверный пароль.", "Wrong password." },
            { "Вход", "Login" },
            { "Ошибка", "Error" },
            { "GaldaRex 2.0.5 — Подключения — администратор", "GaldaRex 2.0.5 — Connections — administrator" },
            { "GaldaRex 2.0.5 — Профили подключений", "GaldaRex 2.0.5 — Connection profiles" },
            { "Имя подключения", "Connection name" },
            { "Терминальный сервер", "Terminal server" },
            { "Общая папка", "Shared folder" },
            { "Имя профиля", "Profile name" },
            { "Добавить", "Add" },
            { "Изменить", "Edit" },
            { "Удалить", "Delete" },
            { "Сменить пароль", "Change password" },
            { "Загрузить профиль", "Load profile" },
            { "Выгрузить профиль", "Export profile" },
            { "Удалить профиль", "Delete profile" },
            { "Отключено", "Off" },
            { "Подключений пока нет. Нажмите «Добавить».", "No connections yet. Click \"Add\"." },
            { "Администратор ещё не добавил подключения.", "The administrator has not added any connections yet." },
            { "Изменения сохранены в зашифрованном хранилище.", "Changes saved in the encrypted store." },
            { "Защищённый профиль сохранён.", "The protected profile has been saved." },
            { "Не удалось выгрузить профиль.", "Could not export the profile." },
            { "Не удалось загрузить профиль.", "Could not load the profile." },
            { "Подключение не выполнено.", "The connection failed." },
            { "Ошибка подключения.", "Connection error." },
            { "Пароль администратора изменён.", "The administrator password has been changed." },
            { "Не удалось сменить пароль.", "Could not change the password." },
            { "Не удалось создать пароль администратора.", "Could not create the administrator password." },
            { "Новое подключение", "New connection" },
            { "Изменение подключения", "Edit connection" },
            { "Название:", "Name:" },
            { "Внешний адрес MikroTik:", "MikroTik external address:" },
            { "Показывать пользователю терминальный сервер", "Show the terminal server to the user" },
            { "Порт RDP:", "RDP port:" },
            { "Пользователь RDP:", "RDP user:" },
            { "Пароль RDP:", "RDP password:" },
            { "Показывать пользователю общую папку", "Show the shared folder to the user" },
            { "Путь SMB:", "SMB path:" },
            { "Пользователь SMB:", "SMB user:" },
            { "Пароль SMB:", "SMB password:" },
            { "ICMP 1, байт:", "ICMP 1, bytes:" },
            { "ICMP 2, байт:", "ICMP 2, bytes:" },
            { "ICMP 3, байт:", "ICMP 3, bytes:" },
            { "Пауза между шагами, мс:", "Pause between steps, ms:" },
            { "Таймаут пакета, мс:", "Packet timeout, ms:" },
            { "Сохранить", "Save" },
            { "Отмена", "Cancel" },
            { "Заполните название и внешний адрес.", "Fill in the name and the external address." },
            { "Включите хотя бы один режим: терминальный сервер или общую папку.", "Turn on at least one mode: terminal server or shared folder." },
            { "Для SMB укажите UNC-путь, например \\\\server\\share.", "For SMB enter a UNC path, for example \\\\server\\share." },
            { "Для RDP заполните и имя пользователя, и пароль либо оставьте оба поля пустыми.", "For RDP fill in both the user name and the password, or leave both empty." },
            { "Для SMB заполните и имя пользователя, и пароль либо оставьте оба поля пустыми.", "For SMB fill in both the user name and the password, or leave both empty." },
            { "Windows уже использует другое имя пользователя для этого SMB-сервера.", "Windows already uses another user name for this SMB server." },
            { "Windows не может обработать сетевой путь (ошибка 0x800704b3). Проверьте имя общей папки и состояние службы «Рабочая станция» (LanmanWorkstation).", "Windows cannot process the network path (error 0x800704b3). Check the share name and the state of the Workstation service (LanmanWorkstation)." },
            { "SMB-сервер или сетевой путь не найден. Проверьте адрес и правила MikroTik.", "The SMB server or network path was not found. Check the address and the MikroTik rules." },
            { "На SMB-сервере не найдена указанная общая папка. Проверьте имя ресурса после адреса сервера.", "The shared folder was not found on the SMB server. Check the share name after the server address." },
            { "SMB-сервер отклонил имя пользователя или пароль.", "The SMB server rejected the user name or password." },
            { "SMB-сервер отказал в доступе к общей папке для указанного пользователя.", "The SMB server denied this user access to the shared folder." },
            { "Не удалось выполнить вход в общую папку.", "Could not log in to the shared folder." },
            { "Не удалось получить список текущих SMB-подключений.", "Could not list the current SMB connections." },
            { "Не удалось отключить прежнее SMB-подключение.", "Could not disconnect the previous SMB connection." },
            { "SMB-сервер не отвечает на TCP-порту 445 после port knocking. Обратитесь к администратору.", "The SMB server does not answer on TCP port 445 after port knocking. Contact the administrator." },
            { "TCP-порт 445 на SMB-сервере недоступен после port knocking. Обратитесь к администратору.", "TCP port 445 of the SMB server is unreachable after port knocking. Contact the administrator." },
            { "Не удалось создать резервную копию сохранённых учётных данных RDP.", "Could not back up the saved RDP credentials." },
            { "Не удалось передать учётные данные RDP в Windows Credential Manager.", "Could not hand the RDP credentials to the Windows Credential Manager." },
            { "Первичная настройка администратора", "Administrator setup" },
            { "Вход администратора", "Administrator login" },
            { "Создайте пароль администратора (не менее 10 символов).", "Create the administrator password (at least 10 characters)." },
            { "Он будет храниться как стойкий salted-hash.", "It will be kept as a strong salted hash." },
            { "Пароль:", "Password:" },
            { "Повторите:", "Repeat:" },
            { "Создать", "Create" },
            { "Войти", "Log in" },
            { "Введите пароль.", "Enter the password." },
            { "Пароль должен содержать не менее 10 символов.", "The password must have at least 10 characters." },
            { "Пароли не совпадают.", "The passwords do not match." },
            { "Защита экспортируемого профиля", "Protecting the exported profile" },
            { "Открытие профиля GaldaRex", "Opening a GaldaRex profile" },
            { "Имя будет показано пользователю после импорта.", "The user will see this name after the import." },
            { "Имя профиля:", "Profile name:" },
            { "Пароль файла:", "File password:" },
            { "Повторите пароль:", "Repeat password:" },
            { "Продолжить", "Continue" },
            { "Открыть", "Open" },
            { "Введите имя профиля длиной до 200 символов.", "Enter a profile name of up to 200 characters." },
            { "Введите пароль файла профиля.", "Enter the profile file password." },
            { "Пароль файла должен содержать не менее 10 символов.", "The file password must have at least 10 characters." },
            { "Подготовка подключения...", "Preparing the connection..." },
            { "Выполняется защитная knock-последовательность...", "Sending the protective knock sequence..." },
            { "Проверка доступности общей папки...", "Checking that the shared folder is reachable..." },
            { "Авторизация для общей папки...", "Logging in to the shared folder..." },
            { "Открытие общей папки...", "Opening the shared folder..." },
            { "Подготовка защищённого входа RDP...", "Preparing the protected RDP login..." },
            { "Запуск терминального сервера...", "Starting the terminal server..." },
            { "Отключение прежнего SMB-сеанса...", "Disconnecting the previous SMB session..." },
            { "Авторизация с новыми учётными данными...", "Logging in with the new credentials..." },
            { "Не удалось прочитать зашифрованное хранилище подключений.", "Could not read the encrypted connection store." },
            { "Файл не является защищённым профилем GaldaRex.", "The file is not a protected GaldaRex profile." },
            { "Неверный пароль файла или файл повреждён.", "Wrong file password, or the file is damaged." },
            { "Файл профиля повреждён.", "The profile file is damaged." }
        };

        /// <summary>
        /// A static constructor runs before the first member of the class is used, so the idle hook
        /// exists only once some code has touched LanguageManager.
        /// </summary>
        static LanguageManager()
        {
            // Idle is raised each time the message loop runs out of queued messages, so texts set
            // later (new forms, status lines, list rows) are translated shortly after they appear,
            // without any call from the form code. The handler is never removed.
            Application.Idle += delegate { ApplyToOpenForms(); };
        }

        /// <summary>
        /// False: Russian, the texts as written.
        /// </summary>
        public static bool UseEnglish
        {
            get { return _useEnglish; }
            // The early return on an unchanged value stops recursion: the picker's handler sets
            // UseEnglish, the pass then finds the picker already at the right index, and Apply
            // does not set it again.
            set { if (_useEnglish == value) return; _useEnglish = value; ApplyToOpenForms(); }
        }

        /// <summary>
        /// A whole-string lookup. It returns the input unchanged in Russian mode, for null, and for
        /// any text the table does not contain, so callers can pass any string.
        /// </summary>
        public static string T(string text)
        {
            string english;
            if (_useEnglish && text != null && EnglishTexts.TryGetValue(text, out english)) return english;
            return text;
        }

        /// <summary>
        /// Each line on its own, so a fixed text followed by an exception's message is translated
        /// as far as the table knows it.
        /// </summary>
        public static string Translate(string message)
        {
            if (message == null) return null;
            // Example: "Не удалось прочитать зашифрованное хранилище подключений.\r\nAccess
            // denied" splits into the first line ending in "\r" and "Access denied". The "\r" is
            // removed for the lookup and added back, giving "Could not read the encrypted
            // connection store.\r\nAccess denied".
            return string.Join("\n", message.Split('\n').Select(line =>
                line.EndsWith("\r") ? T(line.Substring(0, line.Length - 1)) + "\r" : T(line)).ToArray());
        }

        private static void ApplyToOpenForms()
        {
            // Iterates over an array copied from Application.OpenForms rather than over the live
            // collection.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) Apply(form);
        }

        private static void Apply(Control control)
        {
            // A host panel that already has children is not given another picker.
            if (control.Name == HostName && control.Controls.Count == 0) control.Controls.Add(CreatePicker());
            ComboBox picker = control as ComboBox;
            // Only the picker inside the host is kept in step with _useEnglish. Its own items are
            // not translated, and any other combo box is handled by the check below.
            if (picker != null && picker.Parent != null && picker.Parent.Name == HostName)
            {
                if (picker.SelectedIndex != (_useEnglish ? 1 : 0)) picker.SelectedIndex = _useEnglish ? 1 : 0;
                return;
            }
            // What the user types stays as it is.
            if (control is TextBoxBase || control is UpDownBase || control is ComboBox) return;
            // Localize returns the translation of the stored original. For example, a button set
            // to "Сохранить" shows "Save" in English and "Сохранить" again after switching back to
            // Russian.
            string text = Localize(control, control.Text);
            // The text is assigned only when it differs, so an idle pass with nothing new leaves
            // the control untouched.
            if (control.Text != text) control.Text = text;
            ListView list = control as ListView;
            if (list != null)
            {
                // Column headers and list cells are not Controls, so they are localized here, each
                // with its own table entry keyed on the header or cell object. SubItems[0] is the
                // item's own text, so the first column is covered as well.
                foreach (ColumnHeader column in list.Columns) column.Text = Localize(column, column.Text);
                foreach (ListViewItem item in list.Items)
                    foreach (ListViewItem.ListViewSubItem cell in item.SubItems) cell.Text = Localize(cell, cell.Text);
            }
            // Recursion reaches controls nested in panels and group boxes. A picker added above is
            // already in Controls, so it is synchronised in this same pass.
            foreach (Control child in control.Controls) Apply(child);
        }

        /// <summary>
        /// A text the program set since the last visit becomes the new original.
        /// </summary>
        private static string Localize(object owner, string shown)
        {
            // state[0] is the original text the program set, and state[1] is the text this class
            // last displayed.
            string[] state;
            // A shown text that differs from the one last displayed was set by the program, so it
            // becomes the new original. Example: a label shows "Done", then the program sets
            // "Ошибка". "Done" no longer matches, so the entry becomes {"Ошибка","Ошибка"} and
            // English mode shows "Error". A first visit takes the same path.
            if (!Texts.TryGetValue(owner, out state) || state[1] != shown)
            {
                // ConditionalWeakTable.Add throws for an existing key, so the old entry is removed
                // first. Entries disappear with their owner because keys are held weakly.
                Texts.Remove(owner);
                state = new[] { shown, shown };
                Texts.Add(owner, state);
            }
            // The translation is recomputed from the original on every visit, so a language switch
            // never translates an already translated text.
            state[1] = Translate(state[0]);
            return state[1];
        }

        private static ComboBox CreatePicker()
        {
            // DropDownList allows only the listed entries. Index 0 is Russian and 1 is English,
            // matching the checks in Apply and the handler below.
            ComboBox picker = new ComboBox { Left = 5, Top = 5, Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
            picker.Items.AddRange(new object[] { "Русский", "English" });
            // Set before the handler is attached, so creating the picker does not trigger
            // UseEnglish.
            picker.SelectedIndex = _useEnglish ? 1 : 0;
            picker.SelectedIndexChanged += delegate { UseEnglish = picker.SelectedIndex == 1; };
            return picker;
        }
    }

    /// <summary>
    /// Remembers a window's size, position and maximised state per key, in one small file.
    /// </summary>
    public static class WindowPlacementStore
    {
        private static string FilePath
        {
            // A path under the per-user local application data folder, built again on each access.
            // Each line has the form "key=x,y,width,height,maximised".
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelmeVia", "window-placement.txt"); }
        }

        /// <summary>
        /// Restores the saved placement when the form loads and saves it when the form closes.
        /// </summary>
        public static void Attach(Form form, string key)
        {
            // Subscribed even when nothing is saved yet, so the first close creates the entry.
            form.FormClosing += delegate { Save(form, key); };
            string saved;
            // For an unknown key, the form keeps its own start position and size.
            if (!ReadAll().TryGetValue(key, out saved)) return;
            // Parsed at Attach time into five integers: x, y, width, height and the maximised
            // flag.
            int[] values = saved.Split(',').Select(int.Parse).ToArray();
            // Manual makes the form keep the location assigned in Load instead of one chosen by
            // its start position.
            form.StartPosition = FormStartPosition.Manual;
            form.Load += delegate
            {
                form.Bounds = new Rectangle(values[0], values[1], values[2], values[3]);
                // Bounds are set first, so they become the size the window returns to when it is
                // un-maximised.
                if (values[4] == 1) form.WindowState = FormWindowState.Maximized;
            };
        }

        private static void Save(Form form, string key)
        {
            // While the form is maximised or minimised, Bounds is not its normal rectangle, so
            // RestoreBounds supplies it. A minimised form is saved with flag 0 and reopens normal.
            Rectangle bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
            Dictionary<string, string> all = ReadAll();
            // Example: a maximised form whose normal bounds are 100,80 with size 800×600 writes
            // "100,80,800,600,1".
            all[key] = string.Join(",", bounds.X, bounds.Y, bounds.Width, bounds.Height, form.WindowState == FormWindowState.Maximized ? 1 : 0);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // The whole file is rewritten, and other keys survive because they were read back by
            // ReadAll above.
            File.WriteAllLines(FilePath, all.Select(entry => entry.Key + "=" + entry.Value).ToArray());
        }

        private static Dictionary<string, string> ReadAll()
        {
            Dictionary<string, string> all = new Dictionary<string, string>();
            if (!File.Exists(FilePath)) return all;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                // Splitting at the last '=' lets a key contain '='. Lines without '=', or starting
                // with it, are skipped, and a later duplicate key overrides an earlier one.
                int split = line.LastIndexOf('=');
                if (split > 0) all[line.Substring(0, split)] = line.Substring(split + 1);
            }
            return all;
        }
    }
}
