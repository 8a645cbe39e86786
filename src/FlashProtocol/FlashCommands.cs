/*
 * Builds the command packets for the flasher protocol and decodes the device's replies. Start,
 * write-prepare and version requests are 4-byte buffers holding the command code. Write packets
 * carry a 12-byte header followed by the payload. The CRC tool is created as CRC-32 in the
 * constructor, and write packets depend on it. A reply of exactly 16 bytes is read as four 32-bit
 * words: command echo, status, value and next offset. A reply of any other length is treated as
 * ASCII version text.
 */
using System;
using ZennoRix.Flashers;
using ZennoRix.Tools;
using FlashErrors;
using ZennoRix.Devices;

namespace FlashProtocol
{
    class FlashCommands : DeviceFlasher
    {
        private CRCTool CRCHandler;
        /// <summary>
        /// The command code is cast to a byte and stored in byte 0. The other three bytes stay
        /// zero.
        /// </summary>
        private byte[] prepare_packet(FlashCommand cmd)
        {
            byte[] data = new byte[4];
            data[0] = (byte) cmd;
            return data;
        }

        private static string LookupText(int id)
        {
            return ResourceHost.StringResources.GetString(id);
        }

        // Methods
        public byte[] GetStartPacket(DevDescr dd)
        {
            return prepare_packet(FlashCommand.Start);
        }

        public byte[] GetWritePreparePacket(DevDescr dd)
        {
            return prepare_packet(FlashCommand.WritePrepare);
        }

        public byte[] GetVersionPacket(DevDescr dd)
        {
            return prepare_packet(FlashCommand.Version);
        }

        /// <summary>
        /// Header layout is command at 0, start offset at 4 and CRC at 8. The payload is copied
        /// from buf at the same start offset. For example, length 256 gives a 268-byte packet.
        /// </summary>
        public byte[] BuildWritePacket(DevDescr dd, byte[] buf, uint start_offset, int length, bool isLast)
        {
            int packet_length;
            uint crc;
            byte[] packet;

            packet_length = 12;
            packet = new byte[packet_length + length];
            Convertor.UInt32ToArray((uint)FlashCommand.Write, packet, 0);
            Convertor.UInt32ToArray(start_offset, packet, 4);
            Array.Copy(buf, start_offset, packet, packet_length, length);
            // The CRC covers only the bytes after the 12-byte header.
            crc = (uint)CRCHandler.crctablefast(packet, packet_length, length);
            if (isLast)
                crc |= 0x80000000;
            Convertor.UInt32ToArray(crc, packet, 8);
            return packet;
        }

        public FlashCommands()
        {
            this.CRCHandler = new CRCTool();
            this.CRCHandler.Init(CRCTool.CRCCode.CRC_32);
        }

        public object ParseResponse(DevDescr dd, FlashCommand command, byte[] answer)
        {
            FlashCommand cmd;
            FlashError status;
            uint value;
            ResultWrite resW;
            ResultVersion resV;
            string verStr;

            // A reply whose text matches no known version (VerInt of 0) throws.
            if (answer.Length != 16)
            {
                verStr = System.Text.Encoding.ASCII.GetString(answer, 0, answer.Length);
                resV = new ResultVersion();
                resV.version = FlashVer.Find(verStr);
                if (resV.version.VerInt == 0)
                    throw new FlasherException(LookupText(2096) + verStr + LookupText(2188));
                return resV;
            }

            cmd = (FlashCommand)Convertor.ToUInt32(answer, 0);
            status = (FlashError)Convertor.ToUInt32(answer, 4);
            value = Convertor.ToUInt32(answer, 8);
            // A command mismatch returns an error value instead of throwing, so callers must check
            // the type of the result.
            if (cmd != command)
                return FlashError.FE_WRONG_CMD_RESPONSE;

            if (status != 0)
                throw new FlasherException(LookupText(1956) + cmd.ToString() + LookupText(2008) + status.ToString() + LookupText(2016) + value.ToString() + LookupText(1232));

            switch (cmd)
            {
                case FlashCommand.Start:
                case FlashCommand.WritePrepare:
                    return null;

                case FlashCommand.Write:
                    resW = new ResultWrite();
                    resW.next_offset = Convertor.ToUInt32(answer, 12);
                    return resW;

                // This includes Version when it arrives as a 16-byte reply.
                default:
                    throw new FlasherException(LookupText(2022));
            }

        }

    }

}
