using SSAT.Forms;
using SSAT.Utils;

namespace SSAT.Commands
{
    /// <summary>
    /// Contains a command storing a behaviour of <b>Authentification Troubleshooter</b> item's activation,
    /// as well as storing visibility/availability bindings for controls, linked to this command and providing information about displayed name of this command.
    /// </summary>
    internal sealed class AuthentificationTroubleshooterRunCommand : CommandBase
    {
        /// <summary>
        /// Set once in the constructor and never replaced, so the command stays bound to the form
        /// it was created for.
        /// </summary>
        private readonly MainForm _form;

        /// <summary>
        /// Gets displayed name of this command.
        /// </summary>
        /// <value>Displayed name of this command.</value>
        public override string DisplayName
        {
            // The text comes from resources so menu items bound to this command pick up the
            // localized name.
            get { return CommandsResources.AuthentificationTroubleshooterRunCommandDisplayName; }
        }

        /// <summary>
        /// Creates a new instance of command used to run the authentification troubleshooting.
        /// </summary>
        /// <param name="form">Parent of this control.</param>
        public AuthentificationTroubleshooterRunCommand(MainForm form)
        {
            Verification.CheckArgumentForNull(form, "form");

            this._form = form;
        }

        /// <summary>
        /// Invokes <see cref="SSAT.Forms.MainForm"/>'s business method to retrieve AuthentificationFailures information.
        /// </summary>
        public override void Execute()
        {
            // The constructor already rejects a null form, so this check only matters if the field
            // could be cleared later; it keeps the command a no-op instead of throwing.
            if (_form != null)
                _form.FetchAuthentificationInfo();
        }
    }
}
