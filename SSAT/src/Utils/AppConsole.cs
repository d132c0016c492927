/*
 * A static front for the application's on-screen console. Writes are silently dropped until
 * ConsoleField is assigned. After that, plain, coloured, error and info lines are passed to the
 * ConsoleField. Separators are the resource separating line drawn in SeparatorColor, dark red
 * unless changed. WriteSeparately frames a single line between two separators.
 */
using System;
using System.Drawing;
using SSAT.BrasaFen;
using SSAT.Controls;

namespace SSAT.Utils
{
    internal static class AppConsole
    {
        /// <summary>
        /// Assigned from outside through the ConsoleField property; until then every write method
        /// is a no-op.
        /// </summary>
        private static ConsoleField _consoleField;
        private static Color _separatorColor = Color.DarkRed;

        public static ConsoleField ConsoleField
        {
            get { return _consoleField; }
            set { _consoleField = value; }
        }

        public static Color SeparatorColor
        {
            get { return _separatorColor; }
            set { _separatorColor = value; }
        }
        
        public static void WriteLine(string text)
        {
            WriteIfConsoleIsNotNull(() => _consoleField.WriteLine(text));
        }

        public static void WriteLine(string text, Color color)
        {
            WriteIfConsoleIsNotNull(() => _consoleField.WriteLine(text, color));
        }

        public static void WriteError(string text)
        {
            WriteIfConsoleIsNotNull(() => _consoleField.WriteError(text));
        }

        public static void WriteInfo(string info)
        {
            WriteIfConsoleIsNotNull(() => _consoleField.WriteInfo(info));
        }

        /// <summary>
        /// Every public write goes through this guard, so callers never need their own null check
        /// on the console field.
        /// </summary>
        private static void WriteIfConsoleIsNotNull(Action writeMethod)
        {
            if (_consoleField != null)
            {
                writeMethod();
            }
        }

        public static void WriteSeparator()
        {
            // SeparatorColor is read on each call, so changing it affects only separators written
            // afterwards.
            WriteLine(BrasaFenResources.SeparatingLine, SeparatorColor);
        }

        public static void WriteSeparately(string text)
        {
            // The output order is separator, text, separator. Each goes through the same null
            // guard, so nothing appears without a console.
            WriteSeparator();
            WriteLine(text);
            WriteSeparator();
        }
    }
}
