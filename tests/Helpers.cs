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
                // As under Application.Run, the handler's awaits come back to this thread's message
                // loop. Without this, the test runner's context or the one that creating a dialog
                // installs would send them to another thread, which never runs them.
                var runnerContext = System.Threading.SynchronizationContext.Current;
                bool autoInstall = WindowsFormsSynchronizationContext.AutoInstall;
                WindowsFormsSynchronizationContext.AutoInstall = false;
                System.Threading.SynchronizationContext.SetSynchronizationContext(new FormContext(form));
                try
                {
                    form.Controls.OfType<Button>().Single(b => b.Text == buttonText).PerformClick();
                    for (int i = 0; i < 300 && (caption == null || !form.Enabled); i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
                }
                finally
                {
                    System.Threading.SynchronizationContext.SetSynchronizationContext(runnerContext);
                    WindowsFormsSynchronizationContext.AutoInstall = autoInstall;
                }
            }
            form.Close();
            return caption;
        }

        /// <summary>
        /// Posts to the form's thread. Mono's WindowsFormsSynchronizationContext posts to the thread
        /// that first used Windows Forms, which under the test runner need not be this test's.
        /// </summary>
        private sealed class FormContext : System.Threading.SynchronizationContext
        {
            private readonly Control _form;
            public FormContext(Control form) { _form = form; }
            public override void Post(System.Threading.SendOrPostCallback callback, object state) { _form.BeginInvoke(callback, new[] { state }); }
        }

        public static string[] Credential(string target)
        {
            return StubLines("credentials.txt").Select(l => l.Split('\t')).FirstOrDefault(f => f[0] == target);
        }
    }
}
