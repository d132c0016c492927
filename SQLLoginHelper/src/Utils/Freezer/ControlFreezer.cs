using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SQLLoginHelper.Commands;

namespace SQLLoginHelper.Utils.Freezer
{
    /// <summary>
    /// Allows to freeze/unfreeze WinFrom controls collectively
    /// </summary>
    internal sealed class ControlFreezer
    {
        #region Fields

        /// <summary>
        /// Created lazily by the first AddControl, Freeze or Unfreeze and set back to null by Clear.
        /// </summary>
        private List<FreezedItem> _freezedControls;

        private bool _isFreezed;
        /// <summary>
        /// Indicates that current freezer was freezed
        /// </summary>
        public bool IsFreezed
        {
            get { return _isFreezed; }
        }

        /// <summary>
        /// Raised only by Unfreeze, after every item was re-enabled and IsFreezed is false, so
        /// handlers see the unlocked state.
        /// </summary>
        public event EventHandler OnUnfreezed; 

        #endregion

        #region Public methods

        public void AddControl(Control control)
        {
            AddControl(new FreezedControl(control));
        }

        public void AddControl(ToolStripItem control)
        {
            AddControl(new FreezedToolStripItem(control));
        }


        public void AddControl(CommandBase command)
        {
            AddControl(new FreezedCommand(command));
        }

        /// <summary>
        /// All overloads end here; the list is created on first use, so an empty freezer holds no
        /// list at all.
        /// </summary>
        public void AddControl(FreezedItem control)
        {
            Verification.CheckArgumentForNull(control, "control");
            CheckWhetherFreezedControlsListIsNull();

            _freezedControls.Add(control);
        }

        private void CheckWhetherFreezedControlsListIsNull()
        {
            if (_freezedControls == null)
                _freezedControls = new List<FreezedItem>();
        }

        public void AddAListOfControls(IList<Control> controls)
        {
            Verification.CheckArgumentForNull(controls, "controls");

            foreach (Control control in controls)
                AddControl(control);
        }

        /// <summary>
        /// Freezes controls
        /// </summary>
        public void Freeze()
        {
            // Each item is disabled in its own try, so one failing control is logged and the rest
            // are still locked.
            CheckWhetherFreezedControlsListIsNull();
            foreach (FreezedItem freezedControl in _freezedControls)
            {
                try
                {
                    freezedControl.Disable();
                }
                catch (Exception error)
                {
                    Logging.Handle(error);
                }
            }
            // Set even if some items failed to disable.
            _isFreezed = true;
        }

        /// <summary>
        /// Unfreezes controls
        /// </summary>
        public void Unfreeze()
        {
            // Same rule as Freeze: a failing item is logged and skipped so the others still come
            // back enabled.
            CheckWhetherFreezedControlsListIsNull();
            foreach (FreezedItem freezedControl in _freezedControls)
            {
                try
                {
                    freezedControl.Enable();
                }
                catch (Exception error)
                {
                    Logging.Handle(error);
                }
            }

            _isFreezed = false;
            if (OnUnfreezed != null)
                OnUnfreezed(this, EventArgs.Empty);
        }

        /// <summary>
        /// After this the list is null; the next AddControl, Freeze or Unfreeze recreates it.
        /// </summary>
        public void Clear()
        {
            if (_freezedControls != null)
                _freezedControls.Clear();
            _freezedControls = null;
        }

        #endregion
    }
}
