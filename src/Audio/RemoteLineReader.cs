/*
 * Turns a byte stream into text lines one byte at a time, returning each finished line decoded as
 * UTF-8 and null while a line is incomplete. Invalid UTF-8 throws rather than being replaced.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace raldaZa.Audio
{
    internal sealed class RemoteLineReader
    {
        internal const int MaximumBytes = 4096;
        private readonly int maximumBytes;
        private readonly List<byte> frame = new List<byte>();

        internal RemoteLineReader(int maximumBytes = MaximumBytes)
        {
            if (maximumBytes < 1) throw new ArgumentOutOfRangeException("maximumBytes");
            this.maximumBytes = maximumBytes;
        }

        internal string Push(byte value)
        {
            if (value == 10)
            {
                // A CRLF ending is accepted too: bytes "hi\r\n" yield "hi".
                if (frame.Count > 0 && frame[frame.Count - 1] == 13) frame.RemoveAt(frame.Count - 1);
                string message = new UTF8Encoding(false, true).GetString(frame.ToArray(), 0, frame.Count);
                frame.Clear();
                return message;
            }
            // The limit counts bytes before the newline, CR included, so with 4096 the 4097th byte
            // throws.
            if (frame.Count >= maximumBytes) throw new InvalidOperationException("Bluetooth frame is too large.");
            frame.Add(value);
            return null;
        }
    }
}
