using System;
using System.Data.Common;
using System.Windows.Forms;

using SSAT.Commands;

namespace SSAT.Utils
{
    /// <summary>
    /// Provides some helpful methods for hanling user interface.
    /// </summary>
    internal static class UIHelper
    {
        /// <summary>
        /// Shared by every registered menu item; the command is read from Tag, so items without a
        /// CommandBase tag are ignored rather than throwing.
        /// </summary>
        private static void GeneralToolStripMenuItemClickHandler(object sender, EventArgs e)
        {
            var menuItem = sender as ToolStripItem;

            if (menuItem == null)
                return;

            var command = menuItem.Tag as CommandBase;

            if (command != null)
                command.Execute();
        }

        /// <summary>
        /// Registers common method for click event.
        /// </summary>
        /// <param name="menuItem">Menu item</param>
        /// <param name="command">Command</param>
        /// <remarks>
        /// Actually the common method invokes <b>Execute</b> method of specified command.
        /// </remarks>
        public static void RegisterToolStripMenuClickHandler(ToolStripItem menuItem, CommandBase command)
        {
            Verification.CheckArgumentForNull(menuItem, "menuItem");
            Verification.CheckArgumentForNull(command, "command");

            // The click handler finds the command through Tag, so Tag must not be reused for
            // anything else while the item is registered.
            menuItem.Tag = command;
            
            // An empty display name keeps the item's designer text.
            if (!String.IsNullOrEmpty(command.DisplayName))
            {
                menuItem.Text = command.DisplayName;
            }

            // Registering the same item twice attaches the handler twice and the command would run
            // twice per click.
            menuItem.Click += GeneralToolStripMenuItemClickHandler;

            command.AddDependentControl(menuItem);
        }

        /// <summary>
        /// Unregisters some methods for click event.
        /// </summary>
        /// <param name="menuItem">Specified menu item</param>
        public static void UnregisterToolStripMenuClickHandler(ToolStripItem menuItem)
        {
            Verification.CheckArgumentForNull(menuItem, "menuItem");

            // Removes one subscription and clears Tag, so any stray remaining handler finds no
            // command and does nothing.
            menuItem.Click -= GeneralToolStripMenuItemClickHandler;
            menuItem.Tag = null;
        }

        /// <summary>
        /// Shows a message dialog with specified message about error.
        /// </summary>
        /// <param name="message">Informing message</param>
        public static void ShowErrorDialog(string message)
        {
            MessageBox.Show(message, Resources.ErrorInTheApplication, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Shows a message dialog with the exception's message.
        /// </summary>
        /// <param name="error">An occured exception</param>
        public static void ShowErrorDialog(Exception error)
        {
            ShowExceptionOccuredDialog(error, Resources.WeAreSorryButThereFollowingErrorOccured);
        }

        /// <summary>
        /// Shows a message dialog with database error triggered when open a database connection.
        /// </summary>
        /// <param name="error">Database exception</param>
        public static void ShowConnectionErrorDialog(DbException error)
        {
            ShowExceptionOccuredDialog(error, Resources.ErrorOccuredDuringOpeningConnectionWithMessage);
        }

        /// <summary>
        /// The format receives the exception message as argument {0}.
        /// </summary>
        private static void ShowExceptionOccuredDialog(Exception error, string format)
        {
            Verification.CheckArgumentForNull(error, "error");
            ShowErrorDialog(String.Format(format, error.Message));
        }

        /// <summary>
        /// Executes a method with checking on necessity of cross-thread queries.
        /// </summary>
        /// <param name="control">Specified control</param>
        /// <param name="method">Executing method</param>
        public static void InvokeSafely(Control control, Action method)
        {
            Verification.CheckArgumentForNull(control, "control");
            Verification.CheckArgumentForNull(method, "method");

            // Invoke is synchronous, so the calling worker thread blocks until the UI thread has
            // run the method.
            if (control.InvokeRequired)
            {
                control.Invoke(method);
            }
            else
            {
                method();
            }
        }
    }
}
