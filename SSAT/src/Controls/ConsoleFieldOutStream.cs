/*
 * A TextWriter that forwards every written chunk of text to a callback as a string. The base
 * TextWriter's other Write and WriteLine overloads funnel into the two overrides, so all output
 * reaches the receiver.
 */
using System;
using System.IO;
using System.Text;
using SSAT.Utils;

namespace SSAT.Controls
{
    internal sealed class ConsoleFieldOutStream : TextWriter
    {
        private readonly Action<string> _receiver;
        /// <summary>
        /// Reports UTF-16, but nothing is ever encoded into bytes; text passes to the receiver as
        /// .NET strings.
        /// </summary>
        public override Encoding Encoding { get { return Encoding.Unicode; } }

        public ConsoleFieldOutStream(Action<string> receiveCallback)
        {
            Verification.CheckArgumentForNull(receiveCallback, "receiveCallback");

            _receiver = receiveCallback;
        }

        public override void Write(char value)
        {
            WriteToReceiver(value.ToString());
        }

        public override void Write(char[] buffer, int startIndex, int length)
        {
            // A whole buffer segment goes to the receiver as one string, not character by
            // character.
            WriteToReceiver(new string(buffer, startIndex, length));
        }

        private void WriteToReceiver(string text)
        {
            _receiver(text);
        }
    }
}
