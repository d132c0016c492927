/*
 * Wraps a caller-supplied delegate as a command labelled from command resources. Executing the
 * command just invokes that delegate.
 */
using System;
using SSAT.Utils;

namespace SSAT.Commands
{
    internal sealed class ConnectToServerCommand : CommandBase
    {
        /// <summary>
        /// Supplied by whoever creates the command, so what "connecting" means is decided by the
        /// caller and not by this class.
        /// </summary>
        private readonly Action _connectMethod;

        public override string DisplayName { get { return CommandsResources.ConnectToServerCommandDisplayName; } }

        public ConnectToServerCommand(Action connectMethod)
        {
            Verification.CheckArgumentForNull(connectMethod, "connectMethod");

            _connectMethod = connectMethod;
        }

        public override void Execute()
        {
            if (_connectMethod != null)
            {
                _connectMethod();
            }
        }
    }
}
