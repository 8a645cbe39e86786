/*
 * Describes discovered devices. The base class carries identity, type and version, and each
 * subclass fixes MediaType in its constructor and adds the addressing its medium needs.
 */
using System.Net;

namespace ZennoRix.Devices
{
    public enum DevTypes : byte
    {
        Normal = 1,
        Bootloader = 2
    }

    public enum DevMediaType
    {
        UART,
        IP,
        FTDI,
        USB,
        Flash
    }

    // a device as discovery found it
    public class DevDescr
    {
        public DevTypes Type { get; set; }
        public uint Serial { get; set; }
        public string SerialStr { get; set; }
        /// <summary>
        /// Only constructors set this, so a plain DevDescr keeps the enum's default, UART.
        /// </summary>
        public DevMediaType MediaType { get; protected set; }
        public uint VerInt { get; set; }
        public bool BLMode { get; set; }

        public override bool Equals(object obj)
        {
            DevDescr other = obj as DevDescr;
            // Two descriptors are equal when medium and serial text match, so the same serial on
            // USB and on FTDI stays distinct.
            return other != null && other.MediaType == MediaType && other.SerialStr == SerialStr;
        }

        public override int GetHashCode()
        {
            // Hashes only SerialStr, which equal descriptors share, and a null serial hashes like
            // an empty one.
            return (SerialStr ?? "").GetHashCode();
        }

        public override string ToString()
        {
            // Shows major and minor from the top two bytes and leaves out the low 16 bits: VerInt
            // 0x01020003 prints as version 1.2.
            return MediaType + " " + SerialStr + " (" + Type + ", version " + (VerInt >> 24) + "." + (VerInt >> 16 & 0xFF) + (BLMode ? ", bootloader)" : ")");
        }
    }

    public class IPDevDescr : DevDescr
    {
        public IPDevDescr()
        {
            MediaType = DevMediaType.IP;
        }

        // the local address the device answered on
        public IPAddress Interface { get; set; }
        public IPAddress Address { get; set; }
    }

    public class USBDevDescr : DevDescr
    {
        public USBDevDescr()
        {
            MediaType = DevMediaType.USB;
        }

        public ushort VID { get; set; }
        public ushort PID { get; set; }
        public string Family { get; set; }
    }

    public class FTDIDevDescr : USBDevDescr
    {
        public FTDIDevDescr()
        {
            // This runs after the USBDevDescr constructor, so the final medium is FTDI.
            MediaType = DevMediaType.FTDI;
        }
    }

    public class UARTDevDescr : DevDescr
    {
        public UARTDevDescr()
        {
            MediaType = DevMediaType.UART;
        }

        public string PortName { get; set; }
        public string Family { get; set; }
    }
}
