using System;
using SQLLoginHelper.Utils;
using Action = SQLLoginHelper.Utils.Action;

namespace SQLLoginHelper.Commands
{
    /// <summary>
    /// Tries to connect to the selected server
    /// </summary>
    internal sealed class ConnectToServerCommand : CommandBase
    {
        #region Fields

        /// <summary>
        /// Delegate to a method that should be called to connect to the server
        /// </summary>
        private readonly Action _connectMethod;

        #endregion

        #region Properties

        /// <summary>
        /// Used by the menu registration as the item's text when not empty.
        /// </summary>
        public override string DisplayName
        {
            get { return CommandsResources.ConnectToServerCommandDisplayName; }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Creates a new instance of <see cref="ConnectToServerCommand"/> class
        /// </summary>
        /// <param name="connectMethod">A delegate to a method that will be called to connect to the server</param>
        public ConnectToServerCommand(Action connectMethod)
        {
            // Null is rejected, so the check in Execute never fails while this field is readonly.
            Verification.CheckArgumentForNull(connectMethod, "connectMethod");

            _connectMethod = connectMethod;
        }

        public override void Execute()
        {
            if (_connectMethod != null)
                _connectMethod();
        }
        #endregion
    }
}
