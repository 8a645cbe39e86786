/*
 * Talks to a USB device chosen by the VID, PID and serial string of a USB descriptor, exposing it
 * as a communication channel. Write failures and non-timeout read failures become FlasherException
 * carrying the underlying exception text. A read timeout or a null packet becomes FlasherFailure.
 */
using ZennoRix.Devices;
using ZennoRix.Communication;
using ZennoRix.Flashers;

namespace UsbDescriptorConnections
{
    class UsbDescriptorLink : Channels.CommChannel
    {
        private CommUSB usb;
        private ushort vendorId;
        private ushort productId;
        private string serial;
        private DeviceProtocol.DevicePacketChecker packetChecker;

        public UsbDescriptorLink(DevDescr descr)
        {
            USBDevDescr usbDescr;

            usb = new CommUSB();
            // The descriptor must be a USBDevDescr; for any other type the as-cast yields null and
            // reading VID throws NullReferenceException.
            usbDescr = descr as USBDevDescr;
            vendorId = usbDescr.VID;
            productId = usbDescr.PID;
            serial = usbDescr.SerialStr;
            packetChecker = new DeviceProtocol.DevicePacketChecker(descr);
        }

        public bool Open()
        {
            bool opened = usb.open(vendorId, productId, serial);
            // Set regardless of the open result, so callers must check the returned flag before
            // writing.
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
            catch (CommException e)
            {
                throw new FlasherException(e.ToString());
            }
        }

        public byte[] Read(int timeout)
        {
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
