using SQLLoginHelper.Forms;
using SQLLoginHelper.Utils;

namespace SQLLoginHelper.Commands
{
    /// <summary>
    /// Saves report to user-defined destination
    /// </summary>
    internal sealed class SaveReportCommand : CommandBase
    {
        #region Fields

        /// <summary>
        /// Instance of main form of current application
        /// </summary>
        private MainForm _mainForm;

        #endregion

        #region Commands

        /// <summary>
        /// Null is rejected here, so a command always starts bound to a form.
        /// </summary>
        public SaveReportCommand(MainForm mainForm)
        {
            Verification.CheckArgumentForNull(mainForm, "mainForm");

            _mainForm = mainForm;
        }

        public override void Execute()
        {
            // The constructor already rules out null; the check only matters if the field is
            // cleared later, since it is not readonly.
            if (_mainForm != null)
                _mainForm.SaveLastReport();
        }

        #endregion
    }
}
