/*
 * Serves as the base for commands: each holds a ControlFreezer of dependent toolbar or menu items,
 * and setting Enabled freezes or unfreezes them all at once. Subclasses supply Execute and may
 * override the display name.
 */
using System.Windows.Forms;
using SSAT.Utils.Freezer;

namespace SSAT.Commands
{
    abstract class CommandBase
    {
        #region Properties

        private ControlFreezer _dependentControls = new ControlFreezer();

        /// <summary>
        /// Collection of dependent controls.
        /// </summary>
        private ControlFreezer DependentControls
        {
            // If the field were null, a fresh empty freezer is returned, so reading this property
            // never throws.
            get { return _dependentControls ?? new ControlFreezer(); }
            set { _dependentControls = value; }
        }

        public virtual string DisplayName
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Indicates whether dependent controls freezed.
        /// </summary>
        public bool Enabled
        {
            get
            {
                // Enabled mirrors the freezer's state, so it reads false only after a Freeze with
                // no later Unfreeze.
                return !DependentControls.IsFreezed;
            }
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
        #endregion

        public void AddDependentControl(ToolStripItem item)
        {
            DependentControls.AddControl(item);
        }

        /// <summary>
        /// Executes commands's own algorithm.
        /// </summary>
        public abstract void Execute();
    }
}
