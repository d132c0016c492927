/*
 * A menu command that, when executed, calls FetchAuthentificationInfo on the main form given at
 * construction; the constructor rejects a null form.
 */
using SQLLoginHelper.Forms;
using SQLLoginHelper.Utils;

namespace SQLLoginHelper.Commands
{
    internal sealed class AuthentificationTroubleshooterRunCommand : CommandBase
    {
        private readonly MainForm _form;

        public override string DisplayName
        {
            get { return CommandsResources.AuthentificationTroubleshooterRunCommandDisplayName; }
        }

        public AuthentificationTroubleshooterRunCommand(MainForm form)
        {
            Verification.CheckArgumentForNull(form, "form");

            _form = form;
        }

        public override void Execute()
        {
            // The constructor already rejects null, so this check only guards against later
            // changes.
            if (_form != null)
            {
                _form.FetchAuthentificationInfo();
            }
        }
    }
}
