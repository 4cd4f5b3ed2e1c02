using System;
using System.Collections.Generic;
using cmmLib;

namespace Example
{
    /// <summary>
    /// A datagram: one line, with its '\n'.
    /// </summary>
    public class LineDatagram : IDatagram
    {
        private byte[] _DataBuffer;

        public LineDatagram(byte[] bytes)
        {
            _DataBuffer = bytes;
        }

        public byte[] DataBuffer
        {
            get { return _DataBuffer; }
        }

        public IDatagram Copy()
        {
            return new LineDatagram((byte[])_DataBuffer.Clone());
        }
    }

    /// <summary>
    /// Cuts the received bytes at '\n'; the unfinished rest goes to the start of the buffer.
    /// </summary>
    public class LineResolver : IResolver
    {
        /// <summary>
        /// Returns one datagram per complete line. The bytes after the last '\n' move to index 0
        /// and RemainLength becomes their count. For example, "ab\ncd" with RemainLength 5 yields
        /// "ab\n" and leaves "cd" with RemainLength 2.
        /// </summary>
        public IDatagram[] Resolve(ref byte[] OriginBytes, ref int RemainLength)
        {
            List<IDatagram> datagrams = new List<IDatagram>();
            int start = 0;
            for (int i = 0; i < RemainLength; i++)
            {
                if (OriginBytes[i] != (byte)'\n')
                    continue;
                // The range makes a copy, so the datagram survives the buffer being overwritten by
                // the next read.
                datagrams.Add(new LineDatagram(OriginBytes[start..(i + 1)]));
                start = i + 1;
            }
            RemainLength -= start;
            Array.Copy(OriginBytes, start, OriginBytes, 0, RemainLength);
            return datagrams.ToArray();
        }
    }
}
