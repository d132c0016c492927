using System;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics.Contracts;
using SSAT.Utils;

namespace SSAT.Controls
{
    public partial class ConsoleField : UserControl
    {
        #region Settings

        private Color _greetingColor = Color.Violet;
        private Color _errorColor = Color.Red;
        private Color _foregroundColor = Color.Black;
        private Color _infoColor = Color.Green;

        public Color InfoColor
        {
            get { return _infoColor; }
            set { _infoColor = value; }
        }

        public Color GreetingColor
        {
            get { return _greetingColor; }
            set { _greetingColor = value; }
        }

        public Color ErrorColor
        {
            get { return _errorColor; }
            set { _errorColor = value; }
        }

        public Color ForegroundColor
        {
            get { return _foregroundColor; }
            set { _foregroundColor = value; }
        }

        #endregion

        public ConsoleField()
        {
            InitializeComponent();
            SetupConsoleStreams();
        }

        /// <summary>
        /// Sets up custom system stream to redirect output from builtin form output
        /// </summary>
        private void SetupConsoleStreams()
        {
            // Console.SetOut replaces Console.Out for the whole process, so all Console output
            // goes to the most recently constructed ConsoleField.
            Console.SetOut(new ConsoleFieldOutStream(Write));
        }

        /// <summary>
        /// Writes to console output text 
        /// </summary>
        /// <param name="text"></param>
        public void Write(string text)
        {
            // text must not be null, because its Length is read. The colour comes from
            // _foregroundColor as it is when Write is called.
            Color color = _foregroundColor;
            UIHelper.InvokeSafely(rtbConsole, delegate
            {
                // The colour range starts at the old end, where the new text begins.
                int selStart = rtbConsole.Text.Length;

                rtbConsole.AppendText(text);
                rtbConsole.Select(selStart, text.Length);

                // The colour is applied after appending, by selecting a range and setting
                // SelectionColor.
                rtbConsole.SelectionColor = color;

                rtbConsole.Select(rtbConsole.Text.Length, 0);
            });
        }

        /// <summary>
        /// Writes to console output text ending with new line character
        /// </summary>
        /// <param name="text"></param>
        public void WriteLine(string text)
        {
            Write(text + Environment.NewLine);
        }

        /// <summary>
        /// Writes to console output text ending with new line character, works in color
        /// </summary>
        /// <param name="text"></param>
        /// <param name="color"></param>
        public void WriteLine(string text, Color color)
        {
            // The colour is swapped for one write and restored in finally, so ForegroundColor
            // keeps its value even if writing throws.
            Color oldForeColor = ForegroundColor;

            try
            {
                ForegroundColor = color;
                WriteLine(text);
            }
            finally
            {
                ForegroundColor = oldForeColor;
            }
        }

        /// <summary>
        /// Writes to console output text colored in greeting color
        /// </summary>
        /// <param name="greeting"></param>
        public void WriteGreeting(string greeting)
        {
            WriteLine(greeting, GreetingColor);
        }

        /// <summary>
        /// Writes to console output text colored in error color
        /// </summary>
        /// <param name="error"></param>
        public void WriteError(string error)
        {
            WriteLine(error, ErrorColor);
        }

        /// <summary>
        /// Writes to console output text colored in inform color
        /// </summary>
        /// <param name="info"></param>
        public void WriteInfo(string info)
        {
            WriteLine(info, InfoColor);
        }

        /// <summary>
        /// Clears console
        /// </summary>
        public void Clear()
        {
            // Only the text is removed. The colour settings keep their values.
            UIHelper.InvokeSafely(rtbConsole, delegate{ rtbConsole.Clear(); });
        }
    }
}
