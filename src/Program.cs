/*
 * Entry point: calls Helper.AppInit before any window exists, then runs MainForm as the
 * application's message loop until it closes.
 */
using System;
using System.Windows.Forms;

namespace weber
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Helper.AppInit();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
