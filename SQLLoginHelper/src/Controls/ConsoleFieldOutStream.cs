/*
 * TextWriter adapter that hands everything written to it to a string callback. The base TextWriter
 * routes string and line writes into the two Write overrides here.
 */
using SQLLoginHelper.Utils;
using System;
using System.IO;
using System.Text;

namespace SQLLoginHelper.Controls
{
    internal sealed class ConsoleFieldOutStream
        : TextWriter
    {
        private readonly Action<string> _receiver;

        public override Encoding Encoding
        {
            get
            {
                // The receiver gets .NET strings, so this reported encoding doesn't change the
                // text it receives.
                return Encoding.Unicode;
            }
        }

        public ConsoleFieldOutStream(Action<string> receiveCallback)
        {
            Verification.CheckArgumentForNull(receiveCallback, "receiveCallback");

            _receiver = receiveCallback;
        }

        /// <summary>
        /// Writing single characters triggers one callback per character.
        /// </summary>
        public override void Write(char value)
        {
            WriteToReceiver(value.ToString());
        }

        /// <summary>
        /// Copies exactly length characters starting at startIndex; out-of-range values make the
        /// string constructor throw.
        /// </summary>
        public override void Write(char[] buffer, int startIndex, int length)
        {
            WriteToReceiver(new string(buffer, startIndex, length));
        }

        private void WriteToReceiver(string text)
        {
            _receiver(text);
        }
    }
}
