/*
 * Defines the flasher contract. Program takes an image, reports progress as total and remaining
 * byte counts, and finishes by raising OnCompeleted with the device, a success flag and a message.
 */
using ZennoRix.Devices;

namespace ZennoRix.Flashers
{
    public delegate void FlasherProgress(int total, int remaining);

    public delegate void FlasherCompleted(DevDescr device, bool success, string message);

    public interface IFlasher
    {
        event FlasherProgress OnProgress;
        event FlasherCompleted OnCompeleted;

        void Program(byte[] image);
    }

    public interface IFlasherFactory
    {
        IFlasher CreateFlasher(DevDescr a_device);
        DevDescr WaitForBootloader(DevDescr a_device, DevMediaType a_flash_media);
    }

    public static class Str
    {
        public static string Get(string key)
        {
            // Only s_device_not_found has text, and any other key comes back unchanged.
            switch (key)
            {
                case "s_device_not_found":
                    return "Device not found: ";
                default:
                    return key;
            }
        }
    }
}
