/*
 * Turns the command line into a device descriptor through one of the discovery classes and asks
 * FlasherFactory for a flasher. It then writes the image file named by the last argument. Main
 * blocks on an event that the completion handler sets, and exits with 0 only when the flasher
 * reports success.
 */
using System;
using System.IO;
using System.Threading;
using ZennoRix.Communication;
using ZennoRix.Devices;
using ZennoRix.Flashers;

namespace Example
{
    // flashes an image: Example uart PORT IMAGE | ip SERIAL IMAGE | usb VID PID SERIAL IMAGE | ftdi SERIAL IMAGE
    public static class Program
    {
        // the device that the arguments name, as discovery finds it
        public static DevDescr Find(string[] args)
        {
            // The first argument picks the medium, and any word other than uart, ip or usb falls
            // to the FTDI branch. An empty argument list throws here.
            switch (args[0])
            {
                case "uart":
                    return DiscoveryUART.Search(null, args[1]);
                case "ip":
                    // An IP device's SerialStr is the decimal serial from its identify answer, so
                    // "ip 1234 x.bin" matches the device whose serial is 1234.
                    return DiscoveryUDP.Search().Find(d => d.SerialStr == args[1]);
                case "usb":
                    // VID and PID are read as hex, so "1A2B" becomes 6699, and the serial is
                    // matched against the USB serial string.
                    return DiscoveryUSB.Search(Convert.ToUInt16(args[1], 16), Convert.ToUInt16(args[2], 16), null).Find(d => d.SerialStr == args[3]);
                default:
                    // a cable can't tell the device's type or version
                    DevDescr cable = DiscoveryFTDI.Search(new CommFTDI().GetPorts(), 0).Find(d => d.SerialStr == args[1]);
                    if (cable != null)
                        cable.Type = DevTypes.Normal;
                    return cable;
            }
        }

        public static int Main(string[] args)
        {
            DevDescr device = Find(args);
            if (device == null)
            {
                Console.WriteLine("Device not found");
                return 1;
            }
            IFlasher flasher = new FlasherFactory().CreateFlasher(device);
            if (flasher == null)
            {
                Console.WriteLine("No flasher for " + device);
                return 1;
            }
            bool success = false;
            // The event stays set once signalled, so the wait works whether completion is raised
            // inside Program or later on another thread.
            ManualResetEvent done = new ManualResetEvent(false);
            flasher.OnProgress += (total, remaining) => Console.WriteLine("{0} of {1} bytes left", remaining, total);
            flasher.OnCompeleted += (d, ok, message) =>
            {
                Console.WriteLine(ok ? "Flashed " + d : "Failed: " + message);
                success = ok;
                done.Set();
            };
            flasher.Program(File.ReadAllBytes(args[args.Length - 1]));
            done.WaitOne();
            return success ? 0 : 1;
        }
    }
}
