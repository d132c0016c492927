/*
 * Starts the Windows Forms app on an STA thread with MainForm. Before that it hooks a handler that
 * logs any unhandled exception in the process and shows its message in an error dialog.
 */
using System;
using System.Windows.Forms;
using SQLLoginHelper.Forms;
using SQLLoginHelper.Utils;

namespace SQLLoginHelper
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The "as" cast gives null when the thrown object isn't an Exception. The message text
            // below is built from the raw object instead.
            Logging.Handle(e.ExceptionObject as Exception);

            string errorText = Logging.GetExceptionMessage(e.ExceptionObject);
            UIHelper.ShowErrorDialog(string.Format(Resources.UnhandledExceptionOccured, errorText));
        }
    }
}
