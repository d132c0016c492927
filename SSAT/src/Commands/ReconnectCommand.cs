/*
 * Command that re-opens the main form's current connection. It does nothing when no connection has
 * been chosen. Otherwise it logs the server name, hands the same connection back to the form, and
 * then opens it.
 */
using SSAT.Forms;
using SSAT.Utils;

namespace SSAT.Commands
{
    internal sealed class ReconnectCommand : CommandBase
    {
        private readonly MainForm _mainForm;

        public override string DisplayName { get { return CommandsResources.ReconnectCommandDisplayName; } }

        public ReconnectCommand(MainForm form)
        {
            Verification.CheckArgumentForNull(form, "form");

            _mainForm = form;
        }

        public override void Execute()
        {
            // With no form or no connection there is nothing to reconnect to, so it returns
            // without writing anything to the console.
            if (_mainForm == null || _mainForm.CurrentConnection == null)
            {
                return;
            }

            AppConsole.WriteLine(string.Format(Resources.Reconnecting, ConnectionHelper.GetServerName(_mainForm.CurrentConnection)));

            // The form receives its own current connection again, so whatever the form does on
            // setting a connection runs again before the open call.
            _mainForm.SetCurrentConnection(_mainForm.CurrentConnection);
            ConnectionHelper.OpenConnection(_mainForm.CurrentConnection, false, false);
        }
    }
}
