/*
 * Keeps a list of wrapped items that can be disabled and enabled together. The AddControl
 * overloads wrap controls, toolstrip items or commands into FreezedItem objects; Freeze disables
 * each one, and Unfreeze enables each one and then raises OnUnfreezed. IsFreezed records which of
 * the two ran last. The list is created lazily, and Clear drops it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;
using SSAT.Commands;

namespace SSAT.Utils.Freezer
{
    sealed class ControlFreezer
    {
        /// <summary>
        /// Stays null until the first add, freeze or unfreeze, and becomes null again after Clear.
        /// </summary>
        private List<FreezedItem> _freezedControls;

        private bool _isFreezed;

        public bool IsFreezed
        {
            get
            {
                return _isFreezed;
            }
        }

        /// <summary>
        /// Raised only by Unfreeze, after every item has been enabled and the flag cleared; Freeze
        /// raises nothing.
        /// </summary>
        public event EventHandler OnUnfreezed;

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

        public void AddControl(FreezedItem control)
        {
            Verification.CheckArgumentForNull(control, "control");

            CheckWhetherFreezedControlsListIsNull();

            _freezedControls.Add(control);
        }
        
        private void CheckWhetherFreezedControlsListIsNull()
        {
            if (_freezedControls == null)
            {
                _freezedControls = new List<FreezedItem>();
            }
        }

        public void AddAListOfControls(IList<Control> controls)
        {
            Verification.CheckArgumentForNull(controls, "controls");

            foreach (Control control in controls)
            {
                AddControl(control);
            }
        }

        public void Freeze()
        {
            CheckWhetherFreezedControlsListIsNull();

            foreach (FreezedItem control in _freezedControls)
            {
                // A failure on one item is logged and the loop goes on, so the other items are
                // still disabled and the flag is set regardless.
                try
                {
                    control.Disable();
                }
                catch(Exception exc)
                {
                    Logging.Handle(exc);
                }
            }

            _isFreezed = true;
        }

        public void Unfreeze()
        {
            CheckWhetherFreezedControlsListIsNull();

            foreach (FreezedItem control in _freezedControls)
            {
                try
                {
                    control.Enable();
                }
                catch (Exception exc)
                {
                    Logging.Handle(exc);
                }
            }

            _isFreezed = false;

            if (OnUnfreezed != null)
            {
                OnUnfreezed(this, EventArgs.Empty);
            }
        }

        public void Clear()
        {
            if (_freezedControls != null)
            {
                _freezedControls.Clear();
            }
            // After this, the list is recreated on the next add, so earlier items are no longer
            // frozen or unfrozen.
            _freezedControls = null;
        }
    }
}
