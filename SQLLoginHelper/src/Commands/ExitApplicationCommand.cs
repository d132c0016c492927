/*
 * A command whose DisplayName comes from command resources and whose Execute asks Windows Forms to
 * end the application.
 */
using System.Windows.Forms;

namespace SQLLoginHelper.Commands
{
    internal sealed class ExitApplicationCommand : CommandBase
    {
        public override string DisplayName
        {
            get { return CommandsResources.ExitApplicationCommandDisplayName; }
        }

        public override void Execute()
        {
            // exit application
            Application.Exit();
        }
    }
}
