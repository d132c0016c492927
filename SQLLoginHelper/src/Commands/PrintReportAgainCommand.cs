/*
 * Command that asks the main form to print its last report again.
 */
using SQLLoginHelper.Forms;
using SQLLoginHelper.Utils;

namespace SQLLoginHelper.Commands
{
    internal sealed class PrintReportAgainCommand
        : CommandBase
    {
        private MainForm _mainForm;

        /// <summary>
        /// ctor
        /// </summary>
        /// <exception cref="System.ArgumentNullException">
        ///     <paramref name="mainForm"/> must not be null.
        /// </exception>
        public PrintReportAgainCommand(MainForm mainForm)
        {
            // Throws for a null form, so Execute always has a form to call.
            Verification.CheckArgumentForNull(mainForm, "mainForm");

            _mainForm = mainForm;
        }

        /// <summary>
        /// Delegates the printing to MainForm.PrintLastReport.
        /// </summary>
        public override void Execute()
        {
            if (_mainForm != null)
            {
                _mainForm.PrintLastReport();
            }
        }
    }
}
