/*
 * Base for menu commands. Each command holds a ControlFreezer of tool strip items, and its Enabled
 * property freezes or unfreezes them. Subclasses supply Execute and, optionally, DisplayName.
 */
using SQLLoginHelper.Utils.Freezer;
using System.Windows.Forms;

namespace SQLLoginHelper.Commands
{
    internal abstract class CommandBase
    {
        private ControlFreezer _dependentControls =
            new ControlFreezer();

        public abstract void Execute();

        public virtual string DisplayName
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Reads as the inverse of the freezer's IsFreezed flag. Setting it calls Unfreeze or
        /// Freeze on the freezer that holds the items added through AddDependentControl.
        /// </summary>
        public bool Enabled
        {
            get { return !DependentControls.IsFreezed; }
            set
            {
                if (value)
                {
                    DependentControls.Unfreeze();
                }
                else
                {
                    DependentControls.Freeze();
                }
            }
        }

        private ControlFreezer DependentControls
        {
            // A null field yields a new, empty freezer on each read, and that freezer is not
            // stored back into the field.
            get { return _dependentControls ?? new ControlFreezer(); }
            set { _dependentControls = value; }
        }

        public void AddDependentControl(ToolStripItem item)
        {
            DependentControls.AddControl(item);
        }
    }
}
