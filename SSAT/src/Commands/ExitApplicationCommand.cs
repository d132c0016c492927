/*
 * Command, labelled from command resources, that asks the Windows Forms application to close all
 * its windows and stop its message loops.
 */
using System.Windows.Forms;

namespace SSAT.Commands
{
    internal sealed class ExitApplicationCommand : CommandBase
    {
        public override string DisplayName { get { return CommandsResources.ExitApplicationCommandDisplayName; } }

        public override void Execute()
        {
            Application.Exit();
        }
    }
}
