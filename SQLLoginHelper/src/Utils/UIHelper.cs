using System;
using System.Data.Common;
using System.Windows.Forms;
using SQLLoginHelper.Commands;

namespace SQLLoginHelper.Utils
{
    /// <summary>
    /// Provides you with support related to user interface
    /// </summary>
    internal static class UIHelper
    {
        /// <summary>
        /// Handles <see cref="ToolStripItem.Click"/> event to run commands
        /// </summary>
        private static void GeneralToolStripMenuItemClickHandler(object sender, EventArgs e)
        {
            // extract sender object
            ToolStripItem toolStripItem = sender as ToolStripItem;
            // Only ToolStripItem senders are handled; any other sender is ignored.
            if (toolStripItem == null)
                return;

            // extract a command to run
            CommandBase command = toolStripItem.Tag as CommandBase;

            // run command
            if (command != null)
                command.Execute();
        }

        /// <summary>
        /// Registers a command for <see cref="ToolStripItem.Click"/> event 
        /// </summary>
        /// <param name="menuItem">A menu item that's supposed to execute a command</param>
        /// <param name="command">A command to run</param>
        public static void RegisterToolStripMenuClickHandler(ToolStripItem menuItem, CommandBase command)
        {
            // The command goes into Tag, so any earlier Tag value is lost, and the item is added
            // to the command's dependent controls.
            Verification.CheckArgumentForNull(menuItem, "menuItem");
            Verification.CheckArgumentForNull(command, "command");

            // save command to the tag property
            menuItem.Tag = command;

            // initialize menu item
            if (!string.IsNullOrEmpty(command.DisplayName))
                menuItem.Text = command.DisplayName;

            // subscribe on item click
            menuItem.Click += GeneralToolStripMenuItemClickHandler;

            // register as dependent control
            command.AddDependentControl(menuItem);
        }

        /// <summary>
        /// Unregisters a command from <see cref="ToolStripItem.Click"/> event 
        /// </summary>
        /// <param name="menuItem">A menu item for which a command has to be unregistered</param>
        public static void UnregisterToolStripMenuClickHandler(ToolStripItem menuItem)
        {
            // Only the click handler and Tag are removed; the item stays registered with the
            // command as a dependent control.
            Verification.CheckArgumentForNull(menuItem, "menuItem");

            // remove click handler
            menuItem.Click -= GeneralToolStripMenuItemClickHandler;
            // clear "Tag"
            menuItem.Tag = null;
        }

        #region Error handling

        /// <summary>
        /// Displays an error dialog with specified parameters
        /// </summary>
        /// <param name="message">A text message to display</param>
        public static void ShowErrorDialog(string message)
        {
            // Every error dialog in this class ends here, with the same title and icon.
            MessageBox.Show(message,
                            Resources.ErrorInTheApplication,
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
        }

        /// <summary>
        /// Displays an error dialog with specified parameters
        /// </summary>
        /// <param name="error">An error to display</param>
        public static void ShowErrorDialog(Exception error)
        {
            ShowExceptionOccuredDialog(error, Resources.WeAreSorryButThereFollowingErrorOccured);
        }

        /// <summary>
        /// Shows a dialog window with a specified error description
        /// </summary>
        /// <param name="error">An exception object</param>
        public static void ShowConnectionErrorDialog(DbException error)
        {
            ShowExceptionOccuredDialog(error, Resources.ErrorOccuredDuringOpeningConnectionWithMessage);
        }

        /// <summary>
        /// Shows a exception dialog with the specified format
        /// </summary>
        /// <param name="error">An exception object</param>
        /// <param name="format">A format to present an exception</param>
        private static void ShowExceptionOccuredDialog(Exception error, string format)
        {
            Verification.CheckArgumentForNull(error, "error");

            // The format gets the message as its first placeholder.
            string description = string.Format(format, error.Message);

            ShowErrorDialog(description);
        }

        #endregion

        #region Support

        /// <summary>
        /// Calls a specified control via delegate
        /// </summary>
        /// <param name="control">A control to apply method on</param>
        /// <param name="method">A method that has to be applied on the control's thread</param>
        public static void InvokeSafely(Control control, Action method)
        {
            // Control.Invoke blocks until the method has run on the UI thread, so both branches
            // return only after it has finished.
            Verification.CheckArgumentForNull(control, "control");
            Verification.CheckArgumentForNull(method, "method");

            // check whether current control invocation is required
            if (control.InvokeRequired)
                control.Invoke(method);
            else
                method();
        }

        #endregion
    }
}
