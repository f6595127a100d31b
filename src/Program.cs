/*
 * Shows one UpdaterForm with visual styles enabled, on an STA thread, until the form closes.
 */
using System;
using System.Windows.Forms;

namespace xfire_updater
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UpdaterForm());
        }
    }
}
