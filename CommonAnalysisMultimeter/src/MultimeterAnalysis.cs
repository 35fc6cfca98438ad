/*
 * Reassembles frames from byte chunks of any size: AddBytes appends to one shared buffer and
 * ProcessData carves off each complete frame, turning its payload into a MultimeterData raised
 * through DataChange.
 */
using System;
using System.Collections.Generic;

namespace CommonAnalysisMultimeter
{
    public class MultimeterAnalysis
    {
        private List<byte> buffer;
        public delegate void DataChangeDelegate(MultimeterData data);
        public event DataChangeDelegate DataChange;

        public MultimeterAnalysis()
        {
            buffer = new List<byte>();
        }
        public void AddBytes(byte[] b)
        {
            buffer.AddRange(b);
            ProcessData();
        }

        private void ProcessData()
        {
            // Nothing is parsed until more than 15 bytes are held, so a complete shorter frame
            // waits for later bytes.
            if (buffer.Count > 0xf)
            {
                while (buffer.Count > 0 && buffer[0] != 0xd5)
                {
                    buffer.RemoveAt(0);
                }
                if (buffer.Count > 4)
                {
                    byte[] l = new byte[2] { buffer[2], buffer[3] };
                    // Bytes 2 and 3 give the payload length, read by BitConverter in machine byte
                    // order; on a little-endian machine 0C 00 gives 12, so the frame needs 16
                    // bytes.
                    int length = BitConverter.ToInt16(l, 0);
                    if (length < 0)
                    {
                        buffer.Clear();
                        return;
                    }
                    if (buffer.Count >= 4 + length)
                    {
                        byte[] md = new byte[length];
                        buffer.CopyTo(4, md, 0, md.Length);
                        // Only this frame's bytes are removed; a following frame in the same
                        // chunk is parsed next.
                        buffer.RemoveRange(0, 4 + length);
                        MultimeterData m = new MultimeterData(md);
                        if (DataChange != null)
                        {
                            DataChange(m);
                        }
                        ProcessData();

                    }
                }
            }
        }
    }
}
