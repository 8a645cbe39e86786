/*
 * Lists attached FTDI cables with two kinds of FT_ListDevices call: one counts the devices, the
 * other copies the serial number of the device at an index into a buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ZennoRix.Communication
{
    // the FTDI cables that FTDI's D2XX driver sees
    public class CommFTDI
    {
        private const uint FT_OPEN_BY_SERIAL_NUMBER = 1;
        private const uint FT_LIST_BY_INDEX = 0x40000000;
        private const uint FT_LIST_NUMBER_ONLY = 0x80000000;

        [DllImport("FTD2XX.dll", EntryPoint = "FT_ListDevices")]
        private static extern uint FT_ListDevices(ref uint numDevices, IntPtr unused, uint flags);
        [DllImport("FTD2XX.dll", EntryPoint = "FT_ListDevices")]
        private static extern uint FT_ListDevices(IntPtr index, byte[] buffer, uint flags);

        // the serial numbers of the attached cables
        public string[] GetPorts()
        {
            uint count = 0;
            // A failed count returns an empty array rather than throwing.
            if (FT_ListDevices(ref count, IntPtr.Zero, FT_LIST_NUMBER_ONLY) != 0)
                return new string[0];
            string[] ports = new string[count];
            byte[] buffer = new byte[64];
            for (int i = 0; i < count; i++)
            {
                if (FT_ListDevices((IntPtr)i, buffer, FT_LIST_BY_INDEX | FT_OPEN_BY_SERIAL_NUMBER) != 0)
                    buffer[0] = 0;
                // The serial ends at the first zero byte, and the same buffer is reused for each
                // index.
                ports[i] = Encoding.ASCII.GetString(buffer, 0, Array.IndexOf(buffer, (byte)0));
            }
            return ports;
        }
    }
}
