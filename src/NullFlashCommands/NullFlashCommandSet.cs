using ZennoRix.Devices;
using FlashProtocol;

namespace NullFlashCommands
{
    /// <summary>
    /// Every member returns null, so callers must handle null packets and null parse results.
    /// </summary>
    class NullFlashCommandSet : DeviceFlasher
    {

        // Methods
        public  byte[] GetStartPacket(DevDescr dd)
        {
            return null;
        }

        public  byte[] GetWritePreparePacket(DevDescr dd)
        {
            return null;
        }

        public  byte[] GetVersionPacket(DevDescr dd)
        {
            return null;
        }

        public  byte[] BuildWritePacket(DevDescr dd, byte[] buf, uint start_offset, int length, bool isLast)
        {
            return null;
        }

        public NullFlashCommandSet()
        {
        }

        public  object ParseResponse(DevDescr dd, FlashCommand command, byte[] answer)
        {
            return null;        
        }

    }
}
