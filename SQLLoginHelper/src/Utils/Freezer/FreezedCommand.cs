using SQLLoginHelper.Commands;

namespace SQLLoginHelper.Utils.Freezer
{
    /// <summary>
    /// Represents command that can be temporary disable.
    /// </summary>
    internal sealed class FreezedCommand : FreezedItem
    {
        private CommandBase _command;

        /// <summary>
        /// Initializes new instance of the class.
        /// </summary>
        /// <param name="command">Command that will be managed by the <see cref="FreezedCommand"/>.</param>
        public FreezedCommand(CommandBase command)
        {
            // Rejects null here so Enable and Disable never need their own null checks.
            Verification.CheckArgumentForNull(command, "command");
            _command = command;
        }


        /// <summary>
        /// Only toggles the flag, so repeated calls are harmless and nothing is counted.
        /// </summary>
        public override void Enable()
        {
            _command.Enabled = true;
        }

        public override void Disable()
        {
            _command.Enabled = false;
        }
    }
}
