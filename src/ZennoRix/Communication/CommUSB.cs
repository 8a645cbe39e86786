/*
 * Talks to a USB device through libusb-1.0 P/Invoke. OpenDevice walks the bus once per call,
 * either collecting the serial strings of matching devices for GetSerials or returning an open
 * handle for open. After open claims interface 0, send and read each do one bulk transfer with the
 * timeout properties in milliseconds, and close releases the interface and closes the handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace ZennoRix.Communication
{
    // bulk endpoints 0x01 out and 0x81 in of interface 0 of a USB device, through libusb-1.0
    public class CommUSB
    {
        private const string Lib = "libusb-1.0";
        private const int LIBUSB_ERROR_TIMEOUT = -7;

        [DllImport(Lib)]
        private static extern int libusb_init(out IntPtr ctx);
        [DllImport(Lib)]
        private static extern IntPtr libusb_get_device_list(IntPtr ctx, out IntPtr list);
        [DllImport(Lib)]
        private static extern void libusb_free_device_list(IntPtr list, int unref_devices);
        [DllImport(Lib)]
        private static extern int libusb_get_device_descriptor(IntPtr dev, byte[] desc);
        [DllImport(Lib)]
        private static extern int libusb_open(IntPtr dev, out IntPtr handle);
        [DllImport(Lib)]
        private static extern void libusb_close(IntPtr handle);
        [DllImport(Lib)]
        private static extern int libusb_get_string_descriptor_ascii(IntPtr handle, byte index, byte[] data, int length);
        [DllImport(Lib)]
        private static extern int libusb_claim_interface(IntPtr handle, int iface);
        [DllImport(Lib)]
        private static extern int libusb_release_interface(IntPtr handle, int iface);
        [DllImport(Lib)]
        private static extern int libusb_bulk_transfer(IntPtr handle, byte endpoint, byte[] data, int length, out int transferred, uint timeout);

        /// <summary>
        /// One libusb context shared by all instances; the first OpenDevice creates it and later
        /// calls reuse it.
        /// </summary>
        private static IntPtr context;
        /// <summary>
        /// This is zero whenever no device is open, and close relies on that to return early on a
        /// second call.
        /// </summary>
        private IntPtr handle;

        public int read_timeout { get; set; }
        public int write_timeout { get; set; }

        // the serial strings of the attached devices with this VID and PID
        public static List<string> GetSerials(ushort vid, ushort pid)
        {
            List<string> serials = new List<string>();
            OpenDevice(vid, pid, null, serials);
            return serials;
        }

        // opens the device with this VID, PID and serial string; lists each one's serial instead when serials is given
        private static IntPtr OpenDevice(ushort vid, ushort pid, string serial, List<string> serials)
        {
            if (context == IntPtr.Zero && libusb_init(out context) != 0)
                throw new CommException("libusb_init failed");
            IntPtr list;
            long count = (long)libusb_get_device_list(context, out list);
            IntPtr found = IntPtr.Zero;
            byte[] desc = new byte[18];
            byte[] text = new byte[256];
            // In open mode the loop stops at the first matching handle. In list mode found stays
            // zero, so every device is visited.
            for (int i = 0; i < count && found == IntPtr.Zero; i++)
            {
                IntPtr dev = Marshal.ReadIntPtr(list, i * IntPtr.Size);
                IntPtr h;
                // Offsets 8 and 10 of the 18-byte standard device descriptor hold idVendor and
                // idProduct, and devices with other values are skipped.
                if (libusb_get_device_descriptor(dev, desc) != 0 || BitConverter.ToUInt16(desc, 8) != vid || BitConverter.ToUInt16(desc, 10) != pid)
                    continue;
                // A matching device that cannot be opened is neither listed nor returned.
                if (libusb_open(dev, out h) != 0)
                    continue;
                // Offset 16 holds the serial-string index. A failed read gives a negative length,
                // and the serial then counts as empty.
                int length = libusb_get_string_descriptor_ascii(h, desc[16], text, text.Length);
                string s = length < 0 ? "" : Encoding.ASCII.GetString(text, 0, length);
                if (serials == null && s == serial)
                    found = h;
                else
                {
                    if (serials != null)
                        serials.Add(s);
                    // Every handle except the one returned is closed before the loop moves on.
                    libusb_close(h);
                }
            }
            // This frees the list and drops its device references. The returned handle keeps its
            // own reference, taken by libusb_open.
            libusb_free_device_list(list, 1);
            return found;
        }

        public bool open(ushort vid, ushort pid, string serial)
        {
            handle = OpenDevice(vid, pid, serial, null);
            // If claiming interface 0 fails, close clears the handle, so open returns false and
            // leaves nothing open.
            if (handle != IntPtr.Zero && libusb_claim_interface(handle, 0) != 0)
                close();
            return handle != IntPtr.Zero;
        }

        public void close()
        {
            if (handle == IntPtr.Zero)
                return;
            libusb_release_interface(handle, 0);
            libusb_close(handle);
            handle = IntPtr.Zero;
        }

        public void send(byte[] data)
        {
            int sent;
            // A short write counts as a failure even when libusb reports success, and the libusb
            // status goes into the message.
            int result = libusb_bulk_transfer(handle, 0x01, data, data.Length, out sent, (uint)write_timeout);
            if (result != 0 || sent != data.Length)
                throw new CommException("USB write failed: " + result);
        }

        public byte[] read()
        {
            byte[] data = new byte[4096];
            int received;
            // One bulk read of at most 4096 bytes from endpoint 0x81, where libusb's timeout
            // status becomes CommTimeoutException.
            int result = libusb_bulk_transfer(handle, 0x81, data, data.Length, out received, (uint)read_timeout);
            if (result == LIBUSB_ERROR_TIMEOUT)
                throw new CommTimeoutException();
            if (result != 0)
                throw new CommException("USB read failed: " + result);
            // Trims the buffer to the bytes actually received, so a 14-byte answer comes back as a
            // 14-byte array.
            Array.Resize(ref data, received);
            return data;
        }
    }
}
