/*
 * Entry point. With the four cleanup arguments it runs only the RDP cleanup and exits. Otherwise
 * it restores pending RDP backups, loads the encrypted configuration and opens RoleForm. If
 * loading fails, it shows the error in the current language and exits.
 */
using System;
using System.Windows.Forms;
using PelmeVia.Licensing;

namespace GaldaRex
{
    internal static class Program
    {
        /// <summary>
        /// "--cleanup-rdp HOST PORT BACKUP" is the hidden copy that CredentialService.CleanupRdpLater
        /// starts; it shows no window.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length == 4 && args[0] == "--cleanup-rdp")
            {
                CredentialService.RunRdpCleanupHelper(args[1], int.Parse(args[2]), args[3]);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            CredentialService.RecoverPendingRdpBackups();
            SecurityStore store = new SecurityStore();
            AppConfig config;
            try { config = store.Load(); }
            catch (Exception ex)
            {
                // Translate handles the multi-line message from Load, translating the fixed first
                // line.
                MessageBox.Show(LanguageManager.Translate(ex.Message), LanguageManager.T("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Application.Run(new RoleForm(store, config));
        }
    }
}
