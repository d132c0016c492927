/*
 * A command that asks the main form supplied at construction to run the monitor; a null form is
 * rejected in the constructor.
 */
using SQLLoginHelper.Forms;
using SQLLoginHelper.Utils;

namespace SQLLoginHelper.Commands
{
    internal sealed class MonitorCommand : CommandBase
    {
        private MainForm _mainForm;

        public MonitorCommand(MainForm mainForm)
        {
            Verification.CheckArgumentForNull(mainForm, "mainForm");

            _mainForm = mainForm;
        }

        public override void Execute()
        {
            if (_mainForm != null)
            {
                _mainForm.RunMonitor();
            }
        }
    }
}
