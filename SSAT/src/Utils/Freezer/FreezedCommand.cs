using System;

using SSAT.Commands;

namespace SSAT.Utils.Freezer
{
    /// <summary>
    /// Gets a freezed command which is used by <see cref="SSAT.Utils.Freezer.ControlFreezer"/>.
    /// </summary>
    internal sealed class FreezedCommand : FreezedItem
    {
        /// <summary>
        /// FreezedItem operations toggle only the command's Enabled flag; the command object itself
        /// is never replaced.
        /// </summary>
        private CommandBase _command;

        /// <summary>
        /// Creates a new instance of freezed command with specified command.
        /// </summary>
        /// <param name="command">Specified command</param>
        /// <exception cref="System.ArgumentNullException">Thrown if specified command is null.</exception>
        public FreezedCommand(CommandBase command)
        {
            Verification.CheckArgumentForNull(command, "command");

            this._command = command;
        }

        /// <summary>
        /// Enables freezed command.
        /// </summary>
        public override void Enable()
        {
            // Enabling or disabling goes through the command, so every control bound to it follows
            // the same state.
            _command.Enabled = true;
        }

        /// <summary>
        /// Disables freezed command
        /// </summary>
        public override void Disable()
        {
            _command.Enabled = false;
        }
    }
}
