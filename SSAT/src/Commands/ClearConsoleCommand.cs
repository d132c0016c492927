/*
 * Defines a command that empties the given ConsoleField when executed, and shows a display name
 * taken from the command resources.
 */
using SSAT.Controls;
using SSAT.Utils;

namespace SSAT.Commands
{
    sealed class ClearConsoleCommand : CommandBase
    {
        public override string DisplayName
        {
            get { return CommandsResources.ClearConsoleCommandDisplayName; }
        }

        private readonly ConsoleField _consoleField;

        public ClearConsoleCommand(ConsoleField consoleField)
        {
            // A null field is refused here, so Execute can call Clear without a check.
            Verification.CheckArgumentForNull(consoleField, "consoleField");

            _consoleField = consoleField;
        }

        public override void Execute()
        {
            _consoleField.Clear();
        }
    }
}
