/*
 * A WinForms user control that shows console-style output as coloured text in a read-only rich
 * text box. Constructing it wraps its Write method in a ConsoleFieldOutStream and installs that as
 * the process-wide Console.Out, so Console writes from anywhere end up here. Write reads the
 * current ForegroundColor at call time and passes the append-and-colour step to
 * UIHelper.InvokeSafely. The coloured WriteLine overloads temporarily swap ForegroundColor around
 * a plain WriteLine.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using SQLLoginHelper.Utils;

namespace SQLLoginHelper.Controls
{
    public class ConsoleField : UserControl
    {
        private IContainer components;
        private RichTextBox rtbConsole;

        private Color _greetingColor = Color.Violet;
        private Color _errorColor = Color.Red;
        private Color _foregroundColor = Color.Black;
        private Color _infoColor = Color.Green;

        public ConsoleField()
        {
            InitializeComponent();
            SetupConsoleStreams();
        }

        private void SetupConsoleStreams()
        {
            // Console.SetOut is process-wide, so each new ConsoleField replaces the previous
            // writer and only the last one constructed receives Console output.
            Console.SetOut(new ConsoleFieldOutStream(Write));
        }

        public void Write(string text)
        {
            // The colour is taken when the text is written, not when the UI thread appends it.
            Color color = _foregroundColor;
            UIHelper.InvokeSafely(rtbConsole, () =>
                                                  {
                                                      // The colour range starts at the old end, where
                                                      // the new text begins.
                                                      int prevLength = rtbConsole.Text.Length;
                                                      rtbConsole.AppendText(text);
                                                      rtbConsole.Select(prevLength, text.Length);
                                                      rtbConsole.SelectionColor = color;
                                                      // Collapsing the selection to the end puts the caret
                                                      // after the new text and leaves nothing selected.
                                                      rtbConsole.Select(rtbConsole.Text.Length, 0);
                                                  });
        }

        public void WriteLine(string text)
        {
            // The text and its newline go through a single Write, so both get the same colour;
            // WriteLine("ok") appends "ok" plus Environment.NewLine as one coloured range.
            Write(text + Environment.NewLine);
        }

        public void WriteLine(string text, Color color)
        {
            // Restoring in finally keeps a failing write from leaving the temporary colour as the
            // default for later writes.
            Color prevForeground = ForegroundColor;
            try
            {
                ForegroundColor = color;
                WriteLine(text);
            }
            finally
            {
                ForegroundColor = prevForeground;
            }
        }

        public void WriteGreeting(string greeting)
        {
            WriteLine(greeting, GreetingColor);
        }

        public void WriteError(string error)
        {
            WriteLine(error, ErrorColor);
        }

        public void WriteInfo(string info)
        {
            WriteLine(info, InfoColor);
        }

        public void Clear()
        {
            // Clearing goes through the same InvokeSafely path as appending, so it is ordered with
            // queued writes the same way.
            UIHelper.InvokeSafely(rtbConsole, () => rtbConsole.Clear());
        }       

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

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.rtbConsole = new RichTextBox();
            this.SuspendLayout();
            // 
            // rtbConsole
            // 
            this.rtbConsole.BackColor = Color.White;
            this.rtbConsole.Dock = DockStyle.Fill;
            this.rtbConsole.Location = new Point(0, 0);
            this.rtbConsole.Name = "rtbConsole";
            this.rtbConsole.ReadOnly = true;
            this.rtbConsole.Size = new Size(319, 238);
            this.rtbConsole.TabIndex = 0;
            this.rtbConsole.Text = "";
            // 
            // ConsoleField
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.rtbConsole);
            this.Name = "ConsoleField";
            this.Size = new Size(319, 238);
            this.ResumeLayout(false);
        }
    }
}
