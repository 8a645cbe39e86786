/*
 * Exposes a USB device, opened by vendor ID, product ID and serial string, as a communication
 * channel and turns USB errors into flasher exceptions. Read returns whatever packet the USB layer
 * delivers, without further checking.
 */
using ZennoRix.Devices;
using ZennoRix.Communication;
using ZennoRix.Flashers;

namespace UsbConnections
{
    class UsbLink : Channels.CommChannel
    {
        private ZennoRix.Communication.CommUSB usb;
        private ushort vendorId;
        private ushort productId;
        private string serial;

        public UsbLink(ushort vid, ushort pid, string serialStr)
        {
            usb = new ZennoRix.Communication.CommUSB();
            vendorId = vid;
            productId = pid;
            serial = serialStr;
        }

        public bool Open()
        {
            bool opened = usb.open(vendorId, productId, serial);

            // The 300 ms write timeout is set whether or not open succeeded, so callers must check
            // the returned flag.
            usb.write_timeout = 300;

            return opened;
        }

        public void Close()
        {
            usb.close();
        }

        public void Write(byte[] data)
        {
            try
            {
                usb.send(data);
            }
            catch (CommException)
            {
                throw new FlasherException("Couldn't write to USB port");
            }
        }

        public byte[] Read(int timeout)
        {
            // Set on every call, so each read uses its own caller's timeout. A timeout or a null
            // packet becomes FlasherFailure, while other USB errors become FlasherException
            // carrying the original exception text.
            usb.read_timeout = timeout;
            try
            {
                byte[] packet = usb.read();

                if (packet != null)
                    return packet;
                else
                    throw new FlashErrors.FlasherFailure();
            }
            catch (CommTimeoutException)
            {
                throw new FlashErrors.FlasherFailure();
            }
            catch (CommException e)
            {
                throw new FlasherException(e.ToString());
            }
        }
    }
}
