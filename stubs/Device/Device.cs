// Stand-in for the robot controller, which is not here: it answers the identify frame, runs the v2 or v3
// bootloader or the FTDI text protocol, over a UDP port (IP, or USB through stubs/libusb) or a pty (UART,
// or FTDI through stubs/ftd2xx), and saves the image it holds when told to run it.
// Start: Device udp=PORT | uart=PTY | ftdi=PTY  [serial=HEX] [type=N] [version=MAJOR.MINOR] [mode=app]
//        [flash=BYTES] [out=FILE]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class Device : IDisposable
    {
        public uint Serial = 0x123456;
        public byte Type = 2;
        public uint Version = 0x03010000;
        public bool Bootloader = true;
        public int FlashSize = 65536;
        public string ImageFile = "image.bin";

        private byte[] flash = new byte[0];
        private int size;
        private IDisposable link;

        public static void Main(string[] args)
        {
            var a = args.Select(s => s.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
            var d = new Device();
            if (a.ContainsKey("serial")) d.Serial = Convert.ToUInt32(a["serial"], 16);
            if (a.ContainsKey("type")) d.Type = byte.Parse(a["type"]);
            if (a.ContainsKey("version")) d.Version = (uint)a["version"].Split('.').Select(uint.Parse).Aggregate(0L, (v, n) => v << 8 | n) << 16;
            if (a.ContainsKey("mode")) d.Bootloader = a["mode"] != "app";
            if (a.ContainsKey("flash")) d.FlashSize = int.Parse(a["flash"]);
            if (a.ContainsKey("out")) d.ImageFile = a["out"];
            Thread t = a.ContainsKey("udp") ? d.ServeUdp(int.Parse(a["udp"])) : a.ContainsKey("uart") ? d.ServeUart(a["uart"]) : d.ServeFtdi(a["ftdi"]);
            t.Join();
        }

        // serves the link on a thread of its own until the link is closed
        private Thread Run(IDisposable opened, Action body)
        {
            link = opened;
            var t = new Thread(() =>
            {
                try { body(); }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
            }) { IsBackground = true };
            t.Start();
            return t;
        }

        public void Dispose() => link.Dispose();

        public Thread ServeUdp(int port)
        {
            var udp = new UdpClient(new IPEndPoint(IPAddress.Any, port));
            return Run(udp, () =>
            {
                while (true)
                {
                    IPEndPoint from = null;
                    byte[] answer = Answer(udp.Receive(ref from));
                    if (answer != null) udp.Send(answer, answer.Length, from);
                }
            });
        }

        private static FileStream OpenPty(string path) => new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);

        // v3 frames on a serial line; each frame's length stands in its header
        public Thread ServeUart(string pty)
        {
            var port = OpenPty(pty);
            return Run(port, () =>
            {
                while (true)
                {
                    byte[] frame = new byte[6];
                    port.ReadExactly(frame, 0, 6);
                    Array.Resize(ref frame, U16(frame, 4) + 2);
                    port.ReadExactly(frame, 6, frame.Length - 6);
                    byte[] answer = Answer(frame);
                    if (answer != null) port.Write(answer);
                }
            });
        }

        private static uint U32(byte[] b, int i) => BitConverter.ToUInt32(b, i);
        private static int U16(byte[] b, int i) => BitConverter.ToUInt16(b, i);

        // reflected CRC, bit by bit: CRC-16/ARC (0xA001, 0) and CRC-32 (0xEDB88320, 0xFFFFFFFF)
        private static uint Crc(byte[] b, int offset, int length, uint poly, uint init)
        {
            uint crc = init;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? crc >> 1 ^ poly : crc >> 1;
            }
            return crc ^ init;
        }

        private bool Store(uint offset, byte[] src, int start, int length)
        {
            if (offset + length > FlashSize) return false;
            if (flash.Length < FlashSize) flash = new byte[FlashSize];
            Array.Copy(src, start, flash, offset, length);
            size = Math.Max(size, (int)offset + length);
            return true;
        }

        // run the image: save what the flash holds
        private void Start() => File.WriteAllBytes(ImageFile, flash.Take(size).ToArray());

        // the answer to one v3 frame or v2 packet; null for none
        public byte[] Answer(byte[] p)
        {
            bool v3 = p.Length >= 8 && U16(p, 4) + 2 == p.Length && Crc(p, 0, p.Length - 2, 0xA001, 0) == U16(p, p.Length - 2);
            bool identify = v3 && (U32(p, 0) & 0xFFFFFF) == 0xFFFFFF && p[3] == 0xFF && p[6] == 3;
            if (identify || (v3 && Version >> 24 == 3 && Bootloader && (U32(p, 0) & 0xFFFFFF) == Serial && p[3] == Type))
            {
                byte result = 0;
                uint value = Version;
                if (p[6] == 0) Start();
                else if (p[6] == 1) size = 0;
                else if (p[6] == 2)
                {
                    uint offset = U32(p, 8) & 0xFFFFFF;
                    result = (byte)(Store(offset, p, 12, p.Length - 14) ? 0 : 8);
                    value = offset + (uint)p.Length - 14;
                }
                byte[] a = new byte[14];
                BitConverter.GetBytes(Serial).CopyTo(a, 0);
                a[3] = Type;
                a[4] = 12;
                a[5] = p[6];
                a[6] = result;
                a[7] = (byte)(identify && Bootloader ? 1 : 0);
                BitConverter.GetBytes(value).CopyTo(a, 8);
                BitConverter.GetBytes((ushort)Crc(a, 0, 12, 0xA001, 0)).CopyTo(a, 12);
                return a;
            }
            if (v3 || Version >> 24 != 2 || !Bootloader || p.Length < 4) return null;
            uint cmd = U32(p, 0), status = 0, next = 0;
            if (cmd == 0) Start();
            else if (cmd == 1) size = 0;
            else if (cmd == 3) return Encoding.ASCII.GetBytes("Bootloader " + (Version >> 24) + "." + (Version >> 16 & 0xFF));
            else if (cmd == 2 && p.Length >= 12)
            {
                uint offset = U32(p, 4);
                next = offset + (uint)p.Length - 12;
                status = (byte)(((Crc(p, 12, p.Length - 12, 0xEDB88320, 0xFFFFFFFF) ^ U32(p, 8)) & 0x7FFFFFFF) != 0 ? 2 : Store(offset, p, 12, p.Length - 12) ? 0 : 3);
            }
            byte[] v2 = new byte[16];
            new[] { cmd, status, 0u, next }.Select(BitConverter.GetBytes).SelectMany(b => b).ToArray().CopyTo(v2, 0);
            return v2;
        }

        // the FTDI text protocol; a line ends at "\r" or "\n", and the device ends its own with "\r"
        public Thread ServeFtdi(string pty)
        {
            var port = OpenPty(pty);
            void Say(string s) => port.Write(Encoding.ASCII.GetBytes(s + "\r"));
            return Run(port, () =>
            {
                string line = "";
                byte[] chunk = null;
                uint address = 0, sum = 0;
                int received = 0, lines = 0, c;
                bool sumNext = false, bad = false;
                while ((c = port.ReadByte()) >= 0)
                {
                    if (c != '\r' && c != '\n')
                    {
                        line += (char)c;
                        if (line == "+++" && chunk == null) { Say("AT"); line = ""; }
                        continue;
                    }
                    if (chunk != null && line.Length > 0)
                    {
                        if (sumNext)
                        {
                            // the byte sum after 20 lines and after the last
                            bad |= line != sum.ToString();
                            sum = 0;
                            sumNext = false;
                            if (received == chunk.Length)
                            {
                                if (bad) Say("RESEND");
                                else { Store(address, chunk, 0, chunk.Length); Say("OK"); chunk = null; }
                                received = lines = 0;
                                bad = false;
                            }
                        }
                        else
                        {
                            // a uuencoded line: its length, then four characters for each three bytes
                            for (int i = 0; i < (line[0] - 32 & 0x3F); i++)
                            {
                                int group = i / 3 * 4 + 1, bits = 0;
                                for (int k = 0; k < 4; k++) bits = bits << 6 | (group + k < line.Length ? line[group + k] - 32 & 0x3F : 0);
                                byte b = (byte)(bits >> (16 - 8 * (i % 3)));
                                if (received < chunk.Length) chunk[received++] = b;
                                sum += b;
                            }
                            sumNext = ++lines % 20 == 0 || received == chunk.Length;
                        }
                    }
                    else if (line == "AT$") Say(">");
                    else if (line.StartsWith("AT%BW0x"))
                    {
                        string[] f = line.Substring(7).Split(',');
                        address = Convert.ToUInt32(f[0], 16);
                        chunk = new byte[int.Parse(f[1])];
                        if (address + chunk.Length > FlashSize) { Say("ERROR: does not fit"); chunk = null; }
                        else Say(">");
                    }
                    else if (line == "AT%BM=1") Start();
                    line = "";
                }
            });
        }
    }
}
