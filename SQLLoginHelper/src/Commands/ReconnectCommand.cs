/*
 * Re-establishes the main form's current connection: it logs the server name, hands the same
 * connection back to the form and then opens it. Without a current connection it does nothing.
 */
using SQLLoginHelper.Forms;
using SQLLoginHelper.Utils;

namespace SQLLoginHelper.Commands
{
    internal sealed class ReconnectCommand : CommandBase
    {
        private readonly MainForm _mainForm;

        public override string DisplayName
        {
            get { return CommandsResources.ReconnectCommandDisplayName; }
        }

        public ReconnectCommand(MainForm form)
        {
            Verification.CheckArgumentForNull(form, "form");

            _mainForm = form;
        }

        public override void Execute()
        {
            if (_mainForm == null || _mainForm.CurrentConnection == null)
            {
                return;
            }

            AppConsole.WriteLine(string.Format(Resources.Reconnecting, ConnectionHelper.GetServerName(_mainForm.CurrentConnection)));
            // The form receives the connection it already holds before the open call below.
            _mainForm.SetCurrentConnection(_mainForm.CurrentConnection);

            ConnectionHelper.OpenConnection(_mainForm.CurrentConnection, false, false);
        }
    }
}
