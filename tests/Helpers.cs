using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaldaRex.Tests
{
    internal static class Helpers
    {
        /// <summary>
        /// A private field of one of the program's forms, such as a text box the user types into.
        /// </summary>
        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>
        /// The lines of a state or log file that the stand-ins for Windows keep in WINDOWS_STUB_DIR.
        /// </summary>
        public static string[] StubLines(string file)
        {
            string path = Path.Combine(Environment.GetEnvironmentVariable("WINDOWS_STUB_DIR") ?? "/tmp/windows-stub", file);
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        /// <summary>
        /// The last line that mstsc.exe or explorer.exe logged, waiting a while for the started process.
        /// </summary>
        public static string LastLaunch(string log, int linesBefore)
        {
            for (int i = 0; i < 100 && StubLines(log).Length <= linesBefore; i++) System.Threading.Thread.Sleep(100);
            return StubLines(log).Last();
        }

        /// <summary>
        /// Clicks a button of the shown form, types the password into each password dialog that
        /// opens and closes the first message box. Returns that box's caption, or null if none came.
        /// </summary>
        public static string ClickAnsweringDialogs(Form form, string buttonText, string password)
        {
            string caption = null;
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    foreach (Form open in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        var dialog = open as GaldaRex.PasswordDialog;
                        if (dialog != null)
                        {
                            Field<TextBox>(dialog, "_password").Text = password;
                            Field<TextBox>(dialog, "_confirm").Text = password;
                            ((Button)dialog.AcceptButton).PerformClick();
                        }
                        else if (open.GetType().Name == "MessageBoxForm" && caption == null) { caption = open.Text; open.Close(); }
                    }
                };
                form.Show();
                timer.Start();
                form.Controls.OfType<Button>().Single(b => b.Text == buttonText).PerformClick();
                for (int i = 0; i < 300 && (caption == null || !form.Enabled); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
            }
            form.Close();
            return caption;
        }

        public static string[] Credential(string target)
        {
            return StubLines("credentials.txt").Select(l => l.Split('\t')).FirstOrDefault(f => f[0] == target);
        }
    }
}
