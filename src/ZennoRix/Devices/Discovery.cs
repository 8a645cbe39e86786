/*
 * Finds devices by sending each one the same identify frame and turning a valid answer into a
 * descriptor of that medium's type. UDP broadcasts from every local IPv4 address and collects
 * answers for half a second. USB opens each device with a matching VID and PID in turn, UART asks
 * one named port, and FTDI only wraps the serials it is given, without any I/O.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using DeviceFlashing2;
using ZennoRix.Communication;
using ZennoRix.Tools;

namespace ZennoRix.Devices
{
    // the identify frame that every device answers, and the descriptor made from its answer
    static class Identify
    {
        public static byte[] Frame()
        {
            return new FlashProtocol2().GetVersionPacket(new DevDescr { Serial = 0xFFFFFF, Type = (DevTypes)0xFF });
        }

        public static T Describe<T>(T d, byte[] answer) where T : DevDescr
        {
            // An answer is accepted only if it has at least 12 bytes and 3 in byte 5. Anything
            // else yields null, and callers skip it.
            if (answer == null || answer.Length < 12 || answer[5] != 3)
                return null;
            // Only the low 24 bits of the first word form the serial, so a top byte in that word
            // never reaches Serial.
            d.Serial = Convertor.ToUInt32(answer, 0) & 0xFFFFFF;
            d.Type = (DevTypes)answer[3];
            d.BLMode = answer[7] == 1;
            d.VerInt = Convertor.ToUInt32(answer, 8);
            // A serial text set by the caller, such as the USB serial string, is kept; otherwise
            // the decimal serial is used, so serial 1234 becomes "1234".
            d.SerialStr = d.SerialStr ?? d.Serial.ToString();
            return d;
        }
    }

    // devices on the network: asks from each local IPv4 address by broadcast
    public static class DiscoveryUDP
    {
        public static List<DevDescr> Search()
        {
            List<DevDescr> found = new List<DevDescr>();
            List<UdpClient> clients = new List<UdpClient>();
            byte[] frame = Identify.Frame();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                foreach (UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        // Port 0 binds each socket to a free port on that address, so the request
                        // leaves from it and the socket's local address records which interface a
                        // device answered on.
                        UdpClient client = new UdpClient(new IPEndPoint(a.Address, 0));
                        client.EnableBroadcast = true;
                        client.Send(frame, frame.Length, new IPEndPoint(IPAddress.Broadcast, 5002));
                        clients.Add(client);
                    }
            // Answers are gathered for 500 ms, draining every socket on each pass and sleeping 20
            // ms between passes.
            DateTime end = DateTime.Now.AddMilliseconds(500);
            while (DateTime.Now < end)
            {
                foreach (UdpClient client in clients)
                    while (client.Available > 0)
                    {
                        IPEndPoint from = null;
                        byte[] answer = client.Receive(ref from);
                        IPDevDescr d = Identify.Describe(new IPDevDescr { Interface = ((IPEndPoint)client.Client.LocalEndPoint).Address, Address = from.Address }, answer);
                        // Equality is by medium and serial text, so a device heard on two
                        // interfaces is kept once, with the interface that heard it first.
                        if (d != null && !found.Contains(d))
                            found.Add(d);
                    }
                Thread.Sleep(20);
            }
            clients.ForEach(c => c.Close());
            return found;
        }
    }

    // devices on the USB bus with a VID and PID
    public static class DiscoveryUSB
    {
        public static List<DevDescr> Search(ushort vid, ushort pid, string family)
        {
            List<DevDescr> found = new List<DevDescr>();
            foreach (string serial in CommUSB.GetSerials(vid, pid))
            {
                CommUSB usb = new CommUSB();
                // Devices that cannot be opened or whose interface cannot be claimed are skipped.
                if (!usb.open(vid, pid, serial))
                    continue;
                usb.write_timeout = 300;
                usb.read_timeout = 500;
                try
                {
                    usb.send(Identify.Frame());
                    // A send failure, a read timeout or any other CommException leaves the device
                    // out, and the loop goes on to the next serial.
                    DevDescr d = Identify.Describe(new USBDevDescr { VID = vid, PID = pid, Family = family, SerialStr = serial }, (byte[])usb.read());
                    if (d != null)
                        found.Add(d);
                }
                catch (CommException)
                {
                }
                // This runs both on success and after a caught CommException, so each opened
                // device is closed.
                usb.close();
            }
            return found;
        }
    }

    // the device on a serial port, at 57600 baud
    public static class DiscoveryUART
    {
        public static DevDescr Search(string family, string portName)
        {
            SerialPort port = new SerialPort(portName, 57600);
            port.ReadTimeout = 500;
            try
            {
                port.Open();
                byte[] frame = Identify.Frame();
                port.Write(frame, 0, frame.Length);
                byte[] answer = new byte[14];
                // Read may return fewer bytes than asked, so the loop runs until all 14 bytes
                // arrive or a TimeoutException ends it after 500 ms without data.
                for (int n = 0; n < answer.Length; )
                    n += port.Read(answer, n, answer.Length - n);
                return Identify.Describe(new UARTDevDescr { PortName = portName, Family = family }, answer);
            }
            catch (Exception e) when (e is IOException || e is TimeoutException || e is UnauthorizedAccessException)
            {
                // A port that is missing, already in use or silent yields null, the same result as
                // an invalid answer.
                return null;
            }
            finally
            {
                port.Close();
            }
        }
    }

    // FTDI cables: not asked, one descriptor per serial with the caller's version
    public static class DiscoveryFTDI
    {
        public static List<DevDescr> Search(string[] ports, uint verInt)
        {
            List<DevDescr> found = new List<DevDescr>();
            foreach (string serial in ports)
                found.Add(new FTDIDevDescr { SerialStr = serial, VerInt = verInt });
            return found;
        }
    }
}
