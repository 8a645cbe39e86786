/*
 * Filters incoming packets so that only those addressed to one device pass. A packet passes when
 * its type byte and the low 24 bits of its leading address word match the descriptor given at
 * construction. Outgoing data is passed through unchanged.
 */
using System;
using ZennoRix.Tools;
using ZennoRix.Devices;
using ZennoRix.Communication;

namespace DeviceProtocol
{
    class DevicePacketChecker : IPacketChecker
    {
        DevDescr dd;

        // Methods
        public DevicePacketChecker(DevDescr o)
        {
            this.dd = o;
            
        }
        /// <summary>
        /// Returns the same array on a match and null otherwise. Packets shorter than 8 bytes are
        /// always rejected. The mask drops the top byte of the first word on both sides, so only 24
        /// bits of the serial are compared.
        /// </summary>
        public byte[] parse(byte[] packet)
        {
            DevTypes s;
            UInt32 u32addr;

	        if (packet.Length < 8)
                return null;
	        s = (DevTypes)packet[3];
   	        u32addr = Convertor.ToUInt32(packet, 0) & 0x00ffffff;
	        if ((s != this.dd.Type) || (u32addr != (this.dd.Serial & 0x00ffffff)))
		        return null;
	        return packet;

        }
        public byte[] prepare(byte[] o)
        {
            return o;
        }
    }
}
