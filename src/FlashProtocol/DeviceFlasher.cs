using ZennoRix.Devices;

namespace FlashProtocol {
	/// <summary>
	/// FlashWorker casts a packet byte to this enum, so each value must equal the command byte used
	/// in packets.
	/// </summary>
	public enum FlashCommand {
		Start = 0,
		WritePrepare = 1,
		Write = 2,
		Version = 3
	}

	// the packets of one bootloader protocol
	interface DeviceFlasher {
		byte[] GetStartPacket(DevDescr dd);
		byte[] GetWritePreparePacket(DevDescr dd);
		byte[] BuildWritePacket(DevDescr dd, byte[] buf, uint start_offset, int length, bool isLast);
		/// <summary>
		/// callers expect a FlashError for a failed reply, and a ResultWrite holding next_offset
		/// for an accepted write.
		/// </summary>
		object ParseResponse(DevDescr dd, FlashCommand command, byte[] answer);
	}
}
