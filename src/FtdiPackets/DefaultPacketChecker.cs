/*
 * Packet checker that passes outgoing packets through unchanged and accepts any received packet of
 * at least 8 bytes, returning null for shorter ones.
 */
#pragma warning disable 1591

namespace FtdiPackets
{
	internal class DefaultPacketChecker : ZennoRix.Communication.IPacketChecker
	{
		private object descriptor;
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public DefaultPacketChecker(ZennoRix.Devices.DevDescr o)
		{
			this.descriptor = o;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public byte[] prepare(byte[] o)
		{
			return o;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public byte[] parse(byte[] o)
		{
			// A 7-byte packet yields null while 8 or more bytes return the same array; a null
			// array throws.
			if (o.Length < 8)
			{
				return null;
			}
			return o;
		}
	}
}
