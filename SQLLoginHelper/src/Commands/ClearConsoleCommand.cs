using SQLLoginHelper.Controls;
using SQLLoginHelper.Utils;

namespace SQLLoginHelper.Commands
{
    /// <summary>
    /// Clears <see cref="ConsoleField"/> control's content
    /// </summary>
    internal sealed class ClearConsoleCommand : CommandBase
    {
        #region Fields

        /// <summary>
        /// <see cref="ConsoleField"/> instance to clear
        /// </summary>
        private readonly ConsoleField _consoleField;

        #endregion

        #region Properties

        /// <summary>
        /// Used by the menu registration as the item's text when not empty.
        /// </summary>
        public override string DisplayName
        {
            get { return CommandsResources.ClearConsoleCommandDisplayName; }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Creates a new instance of <see cref="ClearConsoleCommand"/> class.
        /// </summary>
        /// <param name="consoleField">A <see cref="ConsoleField"/> control instance to clear</param>
        public ClearConsoleCommand(ConsoleField consoleField)
        {
            // Null is rejected, so Execute can clear without a check.
            Verification.CheckArgumentForNull(consoleField, "consoleField");

            _consoleField = consoleField;
        }

        public override void Execute()
        {
            _consoleField.Clear();
        }

        #endregion
    }
}
