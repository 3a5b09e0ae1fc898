/*
 * Entry point: sets up the theme, puts back RustDesk settings left by a support session that did
 * not end cleanly, and runs the main window.
 */
using System;
using System.Windows.Forms;

namespace BraroTo
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Theme.Init();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            RemoteSupport.RecoverIfNeeded();
            Application.Run(new MainForm());
        }
    }
}
