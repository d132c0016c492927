/*
 * Routes text lines, errors and info messages to one settable ConsoleField shared across the
 * process, and can frame text between colored separator lines. Every write passes through a single
 * null check, so output sent before a field is assigned is dropped.
 */
using SQLLoginHelper.BrasaFen;
using SQLLoginHelper.Controls;
using System;
using System.Drawing;

namespace SQLLoginHelper.Utils
{
    static class AppConsole
    {
        /// <summary>
        /// Read at each write, so assigning a new field redirects all later output.
        /// </summary>
        static ConsoleField _consoleField;

        public static ConsoleField ConsoleField
        {
            get { return _consoleField; }
            set { _consoleField = value; }
        }

        public static Color SeparatorColor { get; set; } = Color.DarkRed;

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
        /// Calls made while no field is set do nothing and throw nothing.
        /// </summary>
        static void WriteIfConsoleIsNotNull(Action writeMethod)
        {
            if (_consoleField != null)
            {
                writeMethod();
            }
        }

        public static void WriteSeparator()
        {
            WriteLine(BrasaFenResources.SeparatingLine, SeparatorColor);
        }

        /// <summary>
        /// Writes three lines: only the separators use SeparatorColor, while the text goes through
        /// the WriteLine overload that takes no color.
        /// </summary>
        public static void WriteSeparately(string text)
        {
            WriteSeparator();
            WriteLine(text);
            WriteSeparator();
        }
    }
}
