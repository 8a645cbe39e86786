/*
 * Writes a byte image to a serial device through an FTDI transport on a background task. Program
 * runs DownloadCode on a worker task, which opens the device by serial number. StartFlash then
 * performs the "+++" and "AT$" handshake, and DownloadFile streams the image as AT%BW packets.
 * Each packet goes out in 45-byte lines with periodic byte-sum checksums. FlashStatus records the
 * handshake result and FlashSucc the transfer result, and Completed is told their conjunction.
 */
using System;
using FtdiDriver;
using NullFlashCommands;
using ZennoRix.Devices;
using ZennoRix.Flashers;

namespace DeviceFlashing
{
    partial class SerialFlasher : IFlasher
    {
        internal delegate void LogCallback(string message);

        FlasherProgress ProgressHandler;
        LogCallback MessageHandler;
        FlasherCompleted Completed;
        DevDescr SerDev;
        FtdiDevice Transport;
        NullFlashCommandSet Backup;
        /// <summary>
        /// Set by StartFlash. DownloadFile sends nothing unless it is true.
        /// </summary>
        bool FlashStatus;
        /// <summary>
        /// Starts true in the constructor and is overwritten by DownloadFile's finally block.
        /// </summary>
        bool FlashSucc;
        /// <summary>
        /// Added to each packet's byte offset to form the target address in the AT%BW command.
        /// </summary>
        int BaseAddress;
        public SerialFlasher(DevDescr d, FtdiDevice t, NullFlashCommandSet b)
        {
            SerDev = d;
            Transport = t;
            Backup = b;
            FlashSucc = true;
        }
        public void Program(byte[] image)
        {
            // Returns immediately. The continuation runs once DownloadCode ends, even by an
            // uncaught exception, so the device is closed in every case.
            System.Threading.Tasks.Task.Run(() => DownloadCode(image)).ContinueWith(task => Complete(task));
        }
        private void Complete(IAsyncResult result)
        {
            Transport.CloseDevice();
        }
        private bool DownloadCode(byte[] image)
        {
            try
            {
                // The serial number must be set before OpenDevice so the intended unit is opened.
                Transport.SetSerialNumber(SerDev.SerialStr);
                if (!Transport.OpenDevice())
                {
                    if (!ReferenceEquals(Completed, null))
                    {
                        Completed.Invoke(SerDev, false, "Unable to open device.");
                    }
                    return false;
                }
                // StartFlash catches its own exceptions and clears FlashStatus, so a failed
                // handshake shows up as a false result, not an exception here.
                StartFlash();
                DownloadFile(image);
                if (!ReferenceEquals(Completed, null))
                {
                    // Success needs both a good handshake and no failed packet.
                    Completed.Invoke(SerDev, FlashStatus && FlashSucc, null);
                }
                return true;
            }
            catch (FlasherException fe)
            {
                if (!ReferenceEquals(Completed, null))
                {
                    Completed.Invoke(SerDev, false, fe.Message);
                }
                return false;
            }
        }
        private void StartFlash()
        {
            string ReceivedData;
            try
            {
                Transport.PurgeReceive();
                Transport.WriteString("+++");
                ReceivedData = ReceiveString();
                try
                {
                    // Reads and discards a second reply line. A failure on that read is ignored.
                    ReceiveString();
                }
                catch
                {
                }
                // A reply starting with "ST$" triggers a carriage return, a 500 ms pause and a
                // second escape attempt, whose reply replaces the first.
                if (ReceivedData.StartsWith("ST$"))
                {
                    Transport.PurgeReceive();
                    Transport.WriteString("\r");
                    const int Delay = 500;
                    System.Threading.Thread.Sleep(Delay);
                    Transport.WriteString("+++");
                    ReceivedData = ReceiveString();
                    try
                    {
                        ReceiveString();
                    }
                    catch
                    {
                    }
                }
                // Only a reply beginning with "AT" counts. ConnectFlash still runs after an abort,
                // but it can only keep FlashStatus false, never set it.
                if (ReceivedData.StartsWith("AT"))
                    FlashStatus = true;
                else
                {
                    FlashAborted_Msg();
                    FlashStatus = false;
                }
                if (!ConnectFlash())
                {
                    FlashStatus = false;
                }
            }
            catch (Exception e)
            {
                // On any exception the device is closed here. DownloadFile then reopens it if
                // IsOpen reports it closed.
                Transport.CloseDevice();
                FlashStatus = false;
                if (!ReferenceEquals(MessageHandler, null))
                {
                    MessageHandler.Invoke(e.Message);
                }
            }
        }
        private bool ConnectFlash()
        {
            string ReceivedData = "";
            Transport.WriteString("AT$\r");
            // The device must answer with exactly ">", once CR and LF are stripped. Any other
            // reply is logged.
            if ((ReceivedData = ReceiveString()) != ">")
            {
                Answer_Msg(ReceivedData);
                return false;
            }
            return true;
        }
        private void FlashFail_Msg()
        {
            if (!ReferenceEquals(MessageHandler, null))
            {
                MessageHandler.Invoke("Flashing Fail.");
            }
        }
        private void FlashAborted_Msg()
        {
            if (!ReferenceEquals(MessageHandler, null))
            {
                MessageHandler.Invoke("Flashing Process Aborted.");
            }
        }
        private void Answer_Msg(string Answer)
        {
            if (!ReferenceEquals(MessageHandler, null))
            {
                MessageHandler.Invoke("Flasher->" + Answer + "\r\n");
            }
        }
        private void DownloadFile(byte[] image)
        {
            Transport.SetSerialNumber(SerDev.SerialStr);
            // The finally block closes the device only when it was already open on entry.
            bool WasOpen = Transport.IsOpen();
            if (!WasOpen)
                Transport.OpenDevice();
            if (!FlashStatus)
            {
                if (WasOpen)
                    Transport.CloseDevice();
                return;
            }
            byte[] padded = (byte[]) image.Clone();
            // Rounds the length up to a multiple of 8, and Array.Resize zero-fills the tail. For
            // example, 13 becomes (20 & ~7) = 16. An empty image stays 0, so no packet is sent.
            Array.Resize(ref padded, (padded.Length + 7) & ~7);
            int Count = padded.Length;
            int TransferCount = 0;
            bool Cancel = false;
            try
            {
                try
                {
                    while (!Cancel && Count > 7)
                    {
                        if (!ReferenceEquals(ProgressHandler, null))
                        {
                            // Reports the total padded size and the bytes still remaining.
                            ProgressHandler.Invoke(padded.Length, Count);
                        }
                        // Count is always a multiple of 8, so the mask leaves it unchanged. A
                        // 2568-byte image goes out as 1024, 1024 and 520.
                        int BytesPerPacket = Count > 1024 ? 1024 : Count & 0x7FFFFFF8;
                        // A rejected packet sets Cancel. The counters still advance, and the loop
                        // then stops.
                        Cancel = !SendData((uint) (BaseAddress + TransferCount), padded, TransferCount, BytesPerPacket);
                        Count -= BytesPerPacket;
                        TransferCount += BytesPerPacket;
                    }
                    if (!ReferenceEquals(ProgressHandler, null))
                    {
                        ProgressHandler.Invoke(padded.Length, 0);
                    }
                    // Sent once the loop ends, whether or not a packet was rejected.
                    Transport.WriteString("AT%BM=1\r");
                }
                catch (Exception e)
                {
                    Cancel = true;
                    if (!ReferenceEquals(MessageHandler, null))
                    {
                        MessageHandler.Invoke("Flasher Exception:" + e.Message);
                    }
                }
            }
            finally
            {
                if (WasOpen)
                    Transport.CloseDevice();
                if (!ReferenceEquals(ProgressHandler, null))
                {
                    ProgressHandler.Invoke(padded.Length, padded.Length);
                }
                // False if any packet failed or the transfer threw.
                FlashSucc = !Cancel;
            }
        }
        private bool SendData(uint Addr, byte[] Data, int Offset, int Length)
        {
            string ReceivedData = "";
            // The address is in hex and the length in decimal. For example, address 0x400 with
            // 1024 bytes gives "AT%BW0x400,1024\r".
            Transport.WriteString("AT%BW0x" + Addr.ToString("X") + "," + Length.ToString() + "\r");
            if ((ReceivedData = ReceiveString()) != ">")
            {
                Answer_Msg(ReceivedData);
                return false;
            }
            // The data is sent at most three times in total while the device answers "RESEND".
            // Only a final "OK" counts as success.
            int Retry = 3;
            do
            {
                SendUuLines(Data, Offset, Length);
                ReceivedData = ReceiveString();
            } while (ReceivedData == "RESEND" && --Retry != 0);
            return ReceivedData == "OK";
        }
        /// <summary>
        /// Splits the range into lines of at most 45 bytes. A running byte sum is sent after every
        /// 20th line and after the last line, then reset. For 1024 bytes there are 22 full lines
        /// plus one of 34 bytes. The checksums cover the first 900 bytes and then the last 124.
        /// </summary>
        private void SendUuLines(Byte[] Data, int offset, int len)
        {
            uint ck = 0;
            uint bcnt = (uint) (len);
            uint bk;
            uint CheckSumcnt = 0;
            while (bcnt != 0)
            {
                if (bcnt > 45)
                    bk = 45;
                else
                    bk = bcnt;
                for (uint j = 0; j < bk; j++)
                {
                    CheckSumcnt = CheckSumcnt + Data[offset + (45 * ck + j)];
                }
                SendUuLine(Data, (uint) (offset + 45 * ck), bk);
                bcnt = bcnt - bk;
                if ((ck + 1) % 20 == 0 || bcnt == 0)
                {
                    SendCheckSum(CheckSumcnt);
                    CheckSumcnt = 0;
                }
                ck++;
            }
        }
        private void SendCheckSum(uint Sum)
        {
            Transport.WriteString(Sum.ToString() + "\r");
        }
        private byte UuencodeChar(uint num)
        {
            // Only the low 6 bits are used. For example, 33 gives 65 ('A'), while 0 gives 0x60
            // rather than a space.
            num &= 0x3F;
            if (num == 0)
            {
                return 0x60;
            }
            else
            {
                return (byte) (num + 32);
            }
        }
        private string FilterString(String sString)
        {
            // CR and LF are removed so that replies can be compared exactly against ">", "OK" and
            // "RESEND".
            sString = sString.Replace("\r", "");
            return sString.Replace("\n", "");
        }
        private string ReceiveString()
        {
            string sBuffer;
            // A failed read only logs "Flashing Fail." The buffer is still filtered and returned.
            if (!Transport.ReadLine(out sBuffer))
            {
                FlashFail_Msg();
            }
            return FilterString(sBuffer);
        }
        private string ByteToString(Byte[] Buf)
        {
            string result = "";
            for (int i = 0; i < Buf.Length; i++)
            {
                // Each byte becomes the char with the same code, with no encoding applied.
                result += (Char) (Buf[i]);
            }
            return result;
        }
    }

}
