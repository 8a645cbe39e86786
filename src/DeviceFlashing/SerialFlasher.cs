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
        internal delegate bool WriteChunkCallback(byte[] data);

        object ProgressHandler;
        object MessageHandler;
        object Completed;
        object SerDev;
        object Transport;
        object Backup;
        bool FlashStatus;
        bool FlashSucc;
        int BaseAddress;
        public SerialFlasher(DevDescr d, FtdiDevice t, NullFlashCommandSet b)
        {
            SerDev = d;
            Transport = t;
            Backup = b;
            FlashSucc = true;
        }
        public void Program(byte[] P)
        {
            WriteChunkCallback fn = DownloadCode;
            AsyncCallback fncb = Complete;
            System.Threading.Tasks.Task.Run(() => fn(P)).ContinueWith(task => fncb(task));
        }
        private void Complete(IAsyncResult o)
        {
            ((FtdiDevice) (Transport)).CloseDevice();
        }
        private bool DownloadCode(byte[] i)
        {
            try
            {
                ((FtdiDevice) (Transport)).SetPendingText(((DevDescr) (SerDev)).SerialStr);
                if (!((FtdiDevice) (Transport)).OpenDevice())
                {
                    if (!ReferenceEquals(Completed, null))
                    {
                        ((FlasherCompleted) (Completed)).Invoke((DevDescr) (SerDev), false, "Unable to open device.");
                    }
                    return false;
                }
                StartFlash();
                DownloadFile(i);
                if (!ReferenceEquals(Completed, null))
                {
                    ((FlasherCompleted) (Completed)).Invoke((DevDescr) (SerDev), FlashStatus && FlashSucc, null);
                }
                return true;
            }
            catch (FlasherException fe)
            {
                if (!ReferenceEquals(Completed, null))
                {
                    ((FlasherCompleted) (Completed)).Invoke((DevDescr) (SerDev), false, ((Exception) (fe)).Message);
                }
                return false;
            }
        }
        private void StartFlash()
        {
            string ReceivedData;
            try
            {
                ((FtdiDevice) (Transport)).PurgeReceive();
                ((FtdiDevice) (Transport)).WriteString("+++");
                ReceivedData = ReceiveString();
                try
                {
                    ReceiveString();
                }
                catch
                {
                }
                if (ReceivedData.StartsWith("ST$"))
                {
                    ((FtdiDevice) (Transport)).PurgeReceive();
                    ((FtdiDevice) (Transport)).WriteString("\r");
                    const int Delay = 500;
                    System.Threading.Thread.Sleep(Delay);
                    ((FtdiDevice) (Transport)).WriteString("+++");
                    ReceivedData = ReceiveString();
                    try
                    {
                        ReceiveString();
                    }
                    catch
                    {
                    }
                }
                if (ReceivedData.StartsWith("AT"))
                    FlashStatus = true;
                else
                {
                    CloseHandle();
                    FlashStatus = false;
                }
                if (!ConnectFlash())
                {
                    FlashStatus = false;
                }
            }
            catch (Exception e)
            {
                ((FtdiDevice) (Transport)).CloseDevice();
                FlashStatus = false;
                if (!ReferenceEquals(MessageHandler, null))
                {
                    ((LogCallback) (MessageHandler)).Invoke((string) (e.Message));
                }
            }
        }
        private bool ConnectFlash()
        {
            string ReceivedData = "";
            ((FtdiDevice) (Transport)).WriteString("AT$\r");
            if ((ReceivedData = ReceiveString()) != ">")
            {
                ProcessData(ReceivedData);
                return false;
            }
            return true;
        }
        private void FlashFail_Msg()
        {
            if (!ReferenceEquals(MessageHandler, null))
            {
                ((LogCallback) (MessageHandler)).Invoke((string) ("Flashing Fail."));
            }
        }
        private void CloseHandle()
        {
            if (!ReferenceEquals(MessageHandler, null))
            {
                ((LogCallback) (MessageHandler)).Invoke((string) ("Flashing Process Aborted."));
            }
        }
        private void ProcessData(string Parse)
        {
            if (!ReferenceEquals(MessageHandler, null))
            {
                ((LogCallback) (MessageHandler)).Invoke((string) ("Flasher->" + Parse + "\r\n"));
            }
        }
        private void DownloadFile(byte[] i)
        {
            ((FtdiDevice) (Transport)).SetPendingText(((DevDescr) (SerDev)).SerialStr);
            bool WasOpen = ((FtdiDevice) (Transport)).IsOpen();
            if (!WasOpen)
                ((FtdiDevice) (Transport)).OpenDevice();
            if (!FlashStatus)
            {
                if (WasOpen)
                    ((FtdiDevice) (Transport)).CloseDevice();
                return;
            }
            byte[] h = (byte[]) i.Clone();
            Array.Resize(ref h, (h.Length + 7) & ~7);
            int Count = h.Length;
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
                            ((FlasherProgress) (ProgressHandler)).Invoke(h.Length, Count);
                        }
                        int BytesPerPacket = Count > 1024 ? 1024 : Count & 0x7FFFFFF8;
                        Cancel = !SendData((uint) (BaseAddress + TransferCount), h, TransferCount, BytesPerPacket);
                        Count -= BytesPerPacket;
                        TransferCount += BytesPerPacket;
                    }
                    if (!ReferenceEquals(ProgressHandler, null))
                    {
                        ((FlasherProgress) (ProgressHandler)).Invoke(h.Length, 0);
                    }
                    ((FtdiDevice) (Transport)).WriteString("AT%BM=1\r");
                }
                catch (Exception e)
                {
                    Cancel = true;
                    if (!ReferenceEquals(MessageHandler, null))
                    {
                        ((LogCallback) (MessageHandler)).Invoke((string) ("Flasher Exception:" + (e.Message)));
                    }
                }
            }
            finally
            {
                if (WasOpen)
                    ((FtdiDevice) (Transport)).CloseDevice();
                if (!ReferenceEquals(ProgressHandler, null))
                {
                    ((FlasherProgress) (ProgressHandler)).Invoke(h.Length, h.Length);
                }
                FlashSucc = !Cancel;
            }
        }
        private bool SendData(uint Addr, byte[] Data, int Offset, int Length)
        {
            string ReceivedData = "";
            ((FtdiDevice) (Transport)).WriteString("AT%BW0x" + Addr.ToString("X") + "," + Length.ToString() + "\r");
            if ((ReceivedData = ReceiveString()) != ">")
            {
                ProcessData(ReceivedData);
                return false;
            }
            int Retry = 3;
            do
            {
                CheckSum(Data, Offset, Length);
                ReceivedData = ReceiveString();
            } while (ReceivedData == "RESEND" && --Retry != 0);
            return ReceivedData == "OK";
        }
        private void CheckSum(Byte[] Data, int offset, int len)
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
                    bk = (uint) (bcnt);
                for (uint j = 0; j < bk; j++)
                {
                    CheckSumcnt = CheckSumcnt + (uint) (Data[offset + (45 * ck + j)]);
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
            ((FtdiDevice) (Transport)).WriteString(Sum.ToString() + "\r");
        }
        private byte ConvertBcdByte(uint num)
        {
            num &= 0x3F;
            if ((num) == 0)
            {
                return 0x60;
            }
            else
            {
                return Convert.ToByte(Convert.ToByte(Convert.ToString(num)) + 32);
            }
        }
        private string FilterString(String sString)
        {
            sString = sString.Replace("\r", "");
            return sString.Replace("\n", "");
        }
        private string ReceiveString()
        {
            string sBuffer;
            if (!((FtdiDevice) (Transport)).ReadLine(out sBuffer))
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
                result += (Char) (Buf[i]);
            }
            return result;
        }
    }

}
