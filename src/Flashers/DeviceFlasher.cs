using ZennoRix.Devices;

namespace kWjixYXSF5G4Cu2s9Q {
	public enum FlashCommand {
		Start = 0,
		WritePrepare = 1,
		Write = 2,
		Version = 3
	}
}

namespace LL3QfcD0vb8PyDgwMh {
	public enum FlashError {
		FE_SUCCESS = 0,
		FE_NO_ANSWER,
		FE_EXCEPTION,
		FE_WRITE_PREP_FAILED,
		FE_WRONG_CMD_RESPONSE,
		FE_ANOTHER_DEVICE
	}
}

namespace C9Q84RjPUdvgp1vnBn {
	// the packets of one bootloader protocol
	interface DeviceFlasher {
		byte[] GetStartPacket(DevDescr dd);
		byte[] GetWritePreparePacket(DevDescr dd);
		byte[] BuildWritePacket(DevDescr dd, byte[] buf, uint start_offset, int length, bool isLast);
		object ParseResponse(DevDescr dd, kWjixYXSF5G4Cu2s9Q.FlashCommand command, byte[] answer);
	}
}
