/*
 * Builds request packets for a device flashing protocol and parses the device's replies. A
 * ten-byte command packet carries Start, WritePrepare or Version, and a variable-length packet
 * carries Write data. Both put the device serial and type first and end with a CRC16 over
 * everything before it. ParseResponse checks that a reply belongs to the same device and command
 * and decodes its status before returning the command's result.
 */
using System;
using ZennoRix.Devices;
using ZennoRix.Tools;
using ZennoRix.Flashers;
using FlashErrors;
using FlashProtocol;

namespace DeviceFlashing2
{
    class FlashProtocol2 : DeviceFlasher
    {
        /// <summary>
        /// Status codes read from byte 6 of a reply, numbered in order from Success = 0 up to
        /// ERR_FIRMWARE_DEPRECATED = 11.
        /// </summary>
        protected enum FlashResult : int
        {
            Success = 0,
            ERR_RETRY,
            ERR_IAP,
            ERR_NO_USER_CODE,
            ERR_UNSUPPORTED_CMD,
            ERR_UNPREPARED,
            ERR_WRONG_OFFSET,
            ERR_FLASH_WRITER,
            ERR_NOT_FIT,
            ERR_ERASE,
            ERR_WRONG_PACKET,
            ERR_FIRMWARE_DEPRECATED
        };

        /// <summary>
        /// Set up for CRC16 once in the constructor and shared by both packet builders.
        /// </summary>
        private readonly CRCTool m_CRC;

        public FlashProtocol2()
        {
            m_CRC = new CRCTool();
            m_CRC.Init(CRCTool.CRCCode.CRC16);
        }

        private byte[] BuildCommandPacket(FlashCommand op, DevDescr ddev)
        {
            // Layout: serial in bytes 0–2, type in byte 3, length in 4–5, command in 6, byte 7
            // zero, CRC in 8–9.
            byte[] arr = new byte[10];
            // The four-byte serial write spills into byte 3, which the next line overwrites with
            // the type.
            Convertor.UInt32ToArray((uint)ddev.Serial, arr, 0);
            arr[3] = (byte)ddev.Type;
            arr[6] = (byte)op;
            Convertor.UInt16ToArray(8, arr, 4);
            // The CRC covers only the first 8 bytes and is stored low byte first.
            ulong crc = m_CRC.crctablefast(arr, 8);
            arr[8] = (byte)crc;
            arr[9] = (byte)(crc >> 8);
            return arr;
        }

        public byte[] GetStartPacket(DevDescr ddev)
        {
            return BuildCommandPacket(FlashCommand.Start, ddev);
        }
        public byte[] GetWritePreparePacket(DevDescr ddev)
        {
            return BuildCommandPacket(FlashCommand.WritePrepare, ddev);
        }

        public byte[] GetVersionPacket(DevDescr ddev)
        {
            return BuildCommandPacket(FlashCommand.Version, ddev);
        }

        public byte[] BuildWritePacket(DevDescr ddev, byte[] data, uint cmdOffset, int length, bool isLast)
        {
            // For example, length 256 gives packetSize 268 and a 270-byte array, with the CRC at
            // 268 and 269.
            ushort packetSize = (ushort)(length + 12);
            byte[] arr = new byte[packetSize + 2];
            Convertor.UInt32ToArray((uint)ddev.Serial, arr, 0);
            arr[3] = (byte)ddev.Type;
            Convertor.UInt16ToArray(packetSize, arr, 4);
            arr[6] = (byte)FlashCommand.Write;
            // This writes four offset bytes, but byte 11 is then reset to hold the flags.
            Convertor.UInt32ToArray(cmdOffset, arr, 8);
            arr[11] = 0;
            if (isLast)
            {
                // Bit 0 of byte 11 marks the final chunk.
                arr[11] |= 1;
            }
            // cmdOffset is both the device offset and the index into data, so data must hold the
            // whole image.
            Array.Copy(data, cmdOffset, arr, 12, length);
            ulong crc = m_CRC.crctablefast(arr, packetSize);
            arr[packetSize] = (byte)crc;
            arr[(packetSize + 1)] = (byte)(crc >> 8);
            return arr;
        }
        public object ParseResponse(DevDescr ddev, FlashCommand op, byte[] data)
        {
            if (data.Length < 8)
            {
                throw new FlasherException("buf.Length < 8");
            }
            // Only the low 24 bits are compared, because requests send three serial bytes.
            uint headSerial = (Convertor.ToUInt32(data, 0) & 0xFFFFFF);
            if (headSerial != ((uint)ddev.Serial & 0xFFFFFF))
            {
                return FlashError.FE_ANOTHER_DEVICE;
            }
            if ((DevTypes)data[3] != ddev.Type)
            {
                return FlashError.FE_ANOTHER_DEVICE;
            }
            // Replies echo the command at byte 5, not at byte 6 as requests do.
            if (op != (FlashCommand)data[5])
            {
                return FlashError.FE_WRONG_CMD_RESPONSE;
            }
            FlashResult stateResp = (FlashResult)data[6];
            if (stateResp != FlashResult.Success)
            {
                // A wrong offset throws FlasherFailure, while other failures throw
                // FlasherException with a message such as "result error:Write:ERR_ERASE(3)", where
                // the number is byte 7.
                if (stateResp != FlashResult.ERR_WRONG_OFFSET)
                {
                    string[] strLog;
                    strLog = new string[7];
                    strLog[0] = "result error:";
                    strLog[1] = op.ToString();
                    strLog[2] = ":";
                    strLog[3] = stateResp.ToString();
                    strLog[4] = "(";
                    strLog[5] = data[7].ToString();
                    strLog[6] = ")";
                    throw new FlasherException(String.Concat(strLog));
                }
                throw new FlasherFailure();
            }
            switch (op)
            {
                case FlashCommand.Version:
                    {
                        ResultVersion resultVersion = new ResultVersion();
                        resultVersion.version = new FlashVer(Convertor.ToUInt32(data, 8));
                        return resultVersion;
                    }
                case FlashCommand.WritePrepare:
                case FlashCommand.Start:
                    {
                        return null;
                    }
                case FlashCommand.Write:
                    {
                        ResultWrite resultWrite = new ResultWrite();
                        // The device reports the offset it expects next.
                        resultWrite.next_offset = Convertor.ToUInt32(data, 8);
                        return resultWrite;
                    }
                default:
                    {
                        throw new FlasherException("internal error");
                    }
            }
        }
    }
}
