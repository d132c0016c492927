/*
 * Command that asks the main form to save the most recent report. All work, including choosing
 * what "last" means, stays in the form.
 */
using SSAT.Forms;
using SSAT.Utils;

namespace SSAT.Commands
{    
    internal sealed class SaveReportCommand : CommandBase
    {
        private MainForm _mainForm;

        public SaveReportCommand(MainForm mainForm)
        {
            Verification.CheckArgumentForNull(mainForm, "mainForm");

            _mainForm = mainForm;
        }

        public override void Execute()
        {
            if (_mainForm != null)
            {
                _mainForm.SaveLastReport();
            }
        }
    }
}
