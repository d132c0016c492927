/*
 * Defines the enable and disable calls the freezer makes on each entry, with an implementation
 * that toggles a WinForms control's Enabled property.
 */
using System.Windows.Forms;

namespace SSAT.Utils.Freezer
{
    abstract class FreezedItem
    {
        public abstract void Enable();
        public abstract void Disable();
    }

    sealed class FreezedControl : FreezedItem
    {
        private readonly Control _control;

        public FreezedControl(Control control)
        {
            // A null control is refused here, so Enable and Disable need no check.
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
