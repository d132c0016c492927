/*
 * Wraps one Windows Forms control so a freezer can lock and unlock it by toggling the control's
 * Enabled flag.
 */
using System.Windows.Forms;

namespace SQLLoginHelper.Utils.Freezer
{
    /// <summary>
    /// Represents WinForm's control to be freezed/unfreezed
    /// </summary>
    internal sealed class FreezedControl : FreezedItem
    {
        /// <summary>
        /// Associated control
        /// </summary>
        private readonly Control _control;

        /// <summary>
        /// Rejects a null control here, so Enable and Disable can use _control without further
        /// checks.
        /// </summary>
        public FreezedControl(Control control)
        {
            Verification.CheckArgumentForNull(control, "control");

            _control = control;
        }

        public override void Enable()
        {
            _control.Enabled = true;
        }

        public override void Disable()
        {
            _control.Enabled = false;
        }
    }
}
