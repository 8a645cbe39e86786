using ZennoRix.Flashers;

namespace DeviceFlashing
{
    // the events and the uuencoded lines of the FTDI text protocol
    partial class SerialFlasher
    {
        public event FlasherProgress OnProgress
        {
            add { ProgressHandler += value; }
            remove { ProgressHandler -= value; }
        }

        public event FlasherCompleted OnCompeleted
        {
            add { Completed += value; }
            remove { Completed -= value; }
        }

        // one line: its length, four characters for each three bytes (zero-padded), then "\r"
        private void SendUuLine(byte[] data, uint offset, uint length)
        {
            // a length char, four chars for each started group of three bytes, and "\r": 45 bytes
            // give 2 + 15 * 4 = 62 chars.
            byte[] line = new byte[2 + (length + 2) / 3 * 4];
            line[0] = UuencodeChar(length);
            for (uint i = 0; i < length; i += 3)
            {
                // bytes past length are left zero, so a 2-byte tail is encoded as if a zero byte
                // followed it.
                uint bits = (uint) (data[offset + i] << 16);
                if (i + 1 < length)
                    bits |= (uint) (data[offset + i + 1] << 8);
                if (i + 2 < length)
                    bits |= data[offset + i + 2];
                for (int k = 0; k < 4; k++)
                    line[1 + i / 3 * 4 + k] = UuencodeChar(bits >> (18 - 6 * k));
            }
            line[line.Length - 1] = (byte) '\r';
            Transport.WriteString(ByteToString(line));
        }
    }
}
