using SSAT.Forms;
using SSAT.Utils;

namespace SSAT.Commands
{
    /// <summary>
    /// Contains a command storing a behaviour of <b>Print reports again</b> item's activation,
    /// as well as storing visibility/availability bindings for controls, linked to this command and providing information about displayed name of this command.
    /// </summary>
    internal sealed class PrintReportAgainCommand : CommandBase
    {
        /// <summary>
        /// Only assigned in the constructor, so the command always targets the form that created
        /// it.
        /// </summary>
        private MainForm _mainForm;

        /// <summary>
        /// Creates a new instance of command used to print the last report again.
        /// </summary>
        /// <param name="mainForm">Parent of this control.</param>
        public PrintReportAgainCommand(MainForm mainForm)
        {
            // A null form is rejected here, so the check in Execute only guards the field being
            // cleared later.
            Verification.CheckArgumentForNull(mainForm, "mainForm");

            this._mainForm = mainForm;
        }

        /// <summary>
        /// Shows a PrintPreview dialog, where user can send report to printer ot save on disk.
        /// </summary>
        public override void Execute()
        {
            // Reprints whatever report the form holds last; this command does not decide what
            // happens when none exists.
            if (_mainForm != null)
                _mainForm.PrintLastReport();
        }
    }
}
