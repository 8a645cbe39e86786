using ZennoRix.Devices;
using kWjixYXSF5G4Cu2s9Q;
using C9Q84RjPUdvgp1vnBn;

namespace NullFlashCommands
{
    class NullFlashCommandSet : DeviceFlasher
    {

        // Methods
        public  byte[] BuildStartCommand(DevDescr dd)
        {
            return null;
        }

        public  byte[] BuildWritePrepareCommand(DevDescr dd)
        {
            return null;
        }

        public  byte[] BuildVersionCommand(DevDescr dd)
        {
            return null;
        }

        public  byte[] BuildWriteCommand(DevDescr dd, byte[] buf, uint start_offset, int length, bool isLast)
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
