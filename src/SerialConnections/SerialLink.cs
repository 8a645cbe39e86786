/*
 * Moves raw bytes over a serial port at 57600 baud for the device named by a UART descriptor. Open
 * must succeed before Write or Read. Read waits up to the caller's timeout for a first byte, then
 * keeps collecting bytes until the line is quiet for 150 ms. It passes what it gathered to the
 * packet checker, which yields the reply or null.
 */
using System;
using System.Text;

using ZennoRix.Devices;
using ZennoRix.Communication;

namespace SerialConnections
{
    class SerialLink : Channels.CommChannel
    {
        private System.IO.Ports.SerialPort port;
        private System.IO.Stream stream;
        private FtdiPackets.DefaultPacketChecker packetChecker;

        public SerialLink(DevDescr descr)
        {
            UARTDevDescr uartDescr;

            // The descriptor must be a UARTDevDescr; for any other type the as-cast yields null
            // and the next line throws NullReferenceException.
            uartDescr = descr as UARTDevDescr;
            port = new System.IO.Ports.SerialPort(uartDescr.PortName);

            port.NewLine = "\r";
            port.Encoding = System.Text.Encoding.Default;
            port.BaudRate = 57600;

            packetChecker = new FtdiPackets.DefaultPacketChecker(descr);
        }

        public bool Open()
        {
            // Any exception from opening the port is reported as false rather than thrown.
            try { port.Open(); }
            catch { return false; }

            stream = port.BaseStream;

            return true;
        }

        public void Close()
        {
            port.Close();
        }

        public void Write(byte[] data)
        {
            port.Write(data, 0, data.Length);
        }

        public byte[] Read(int timeout)
        {
            int maxLength, received;
            byte[] buffer = null;

            port.ReadTimeout = timeout;
            maxLength = 1000;
            received = 0;

            buffer = new byte[maxLength];

            try
            {
                // Only this first byte waits for the caller's timeout; if it never arrives or the
                // read fails, the caller gets FlasherFailure.
                buffer[received] = readByte();
                received++;
            }
            catch
            {
                throw new FlashErrors.FlasherFailure();
            }

            // After the first byte, a 150 ms gap ends the reply. For example, 12 bytes followed by
            // silence leave received at 12, and the TimeoutException path copies exactly those 12
            // bytes.
            port.ReadTimeout = 150;

            try
            {
                while (received < maxLength)
                {
                    buffer[received] = readByte();
                    received++;
                }
            }
            catch (System.TimeoutException)
            {
                byte[] data = new byte[received];

                Array.Copy(buffer, data, received);

                // A null result from the checker means the bytes did not form an accepted packet
                // and becomes FlasherFailure.
                byte[] packet = packetChecker.parse(data);

                if (packet != null)
                    return packet;
                else
                    throw new FlashErrors.FlasherFailure();
            }
            catch
            {

                throw new FlashErrors.FlasherFailure();
            }

            return null;
        }

        private byte readByte()
        {
            return (byte)port.ReadByte();
        }

        private char readChar()
        {
            return (char)port.ReadChar();
        }
    }
}
