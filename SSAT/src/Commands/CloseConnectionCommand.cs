/*
 * Wraps a caller-supplied close delegate as a command; Execute just invokes it, and the display
 * name comes from the command resources.
 */
using System;
using SSAT.Utils;

namespace SSAT.Commands {
    internal sealed class CloseConnectionCommand : CommandBase {
        private readonly Action _closeMethod;

        public override string DisplayName {
            get {
                return CommandsResources.CloseConnectionCommandDisplayName;
            }
        }

        public CloseConnectionCommand(Action closeMethod) {
            Verification.CheckArgumentForNull(closeMethod, "closeMethod");
            _closeMethod = closeMethod;
        }

        public override void Execute() {
            if (_closeMethod != null) {
                // Runs whatever delegate the constructor received; the command holds no connection
                // of its own.
                _closeMethod();
            }
        }
    }
}
