/*
 * Command that runs a close action supplied by its creator; the caller decides what closing a
 * connection means.
 */
using SQLLoginHelper.Utils;

namespace SQLLoginHelper.Commands
{
    internal sealed class CloseConnectionCommand
        : CommandBase
    {
        private readonly Action _closeMethod;

        public override string DisplayName
        {
            get { return CommandsResources.CloseConnectionCommandDisplayName; }
        }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="closeMethod">close method</param>
        /// <exception cref="System.ArgumentNullException">
        ///     <paramref name="closeMethod"/> is not expected to be null.
        /// </exception>
        public CloseConnectionCommand(Action closeMethod)
        {
            // Throws for a null delegate, so Execute can rely on _closeMethod being set.
            Verification.CheckArgumentForNull(closeMethod, "closeMethod");

            _closeMethod = closeMethod;
        }

        /// <summary>
        /// Invokes the supplied delegate synchronously; any exception it throws propagates to the
        /// caller.
        /// </summary>
        public override void Execute()
        {
            if (_closeMethod != null)
            {
                _closeMethod();
            }
        }
    }
}
