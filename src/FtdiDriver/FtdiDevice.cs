/*
 * Wraps one FTDI USB device, reached through the native FTD2XX library, as a communication channel
 * that opens by a stored serial number, sends text and reads replies byte by byte. The serial is
 * set directly or picked by matching a display entry built from parallel name and serial arrays.
 * OpenDevice marshals it into an unmanaged null-terminated buffer for FT_OpenEx and keeps the
 * returned handle, which the other calls check or use. ProgramDevice drives a whole exchange: open
 * if needed, write a command, wait, purge input, write a second command, read one reply line,
 * close in a finally, then test the reply prefix. The static helpers at the end wrap string,
 * marshal and sleep calls and fetch texts by number from a shared resource table.
 */
#pragma warning disable 1591

namespace FtdiDriver
{
	/// <summary>
	/// The device handle is null whenever no device is open; HasHandle, IsOpen and the guards in
	/// the read, write and timeout methods rest on that.
	/// </summary>
	internal unsafe class FtdiDevice : Channels.CommChannel
	{
		/// <summary>
		/// Holds the native handle; null means closed, and CloseDevice resets it only after
		/// FT_Close succeeds.
		/// </summary>
		private FtdiDevice.DeviceHandle device;

		/// <summary>
		/// Device names read by LookupEntry, index-aligned with deviceSerials.
		/// </summary>
		private object deviceNames;

		/// <summary>
		/// Serials matching deviceNames by index; LookupEntry returns an element of this array.
		/// </summary>
		private object deviceSerials;

		/// <summary>
		/// Serial used by OpenDevice; it must be non-null and at most 63 characters, since it is
		/// copied with a terminator into a 64-byte buffer.
		/// </summary>
		private string serialNumber;
		/// <summary>
		/// The two FT_ListDevices declarations share one native entry point, so the first argument
		/// can be passed as a number or as a pointer.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("FTD2XX.dll", EntryPoint = "FT_ListDevices", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern uint FT_ListDevices(uint a, void* b, uint c);
		[System.Runtime.InteropServices.DllImport("FTD2XX.dll", EntryPoint = "FT_ListDevices", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern uint FT_ListDevices(void* a, void* b, uint c);
		[System.Runtime.InteropServices.DllImport("FTD2XX.dll", EntryPoint = "FT_Open", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern uint FT_Open(int a, void** b);
		[System.Runtime.InteropServices.DllImport("FTD2XX.dll", EntryPoint = "FT_OpenEx", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern uint FT_OpenEx(void* a, uint b, void** c);
		[System.Runtime.InteropServices.DllImport("FTD2XX.dll", EntryPoint = "FT_Close", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern uint FT_Close(void* a);
		[System.Runtime.InteropServices.DllImport("FTD2XX.dll", EntryPoint = "FT_Read", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern uint FT_Read(void* a, void* b, uint c, uint* d);
		[System.Runtime.InteropServices.DllImport("FTD2XX.dll", EntryPoint = "FT_Write", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern uint FT_Write(void* a, void* b, uint c, uint* d);
		[System.Runtime.InteropServices.DllImport("FTD2XX.dll", EntryPoint = "FT_GetQueueStatus", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern uint FT_GetQueueStatus(void* a, uint* b);
		[System.Runtime.InteropServices.DllImport("FTD2XX.dll", EntryPoint = "FT_SetTimeouts", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern uint FT_SetTimeouts(void* a, uint b, uint c);
		[System.Runtime.InteropServices.DllImport("FTD2XX.dll", EntryPoint = "FT_SetBaudRate", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern uint FT_SetBaudRate(void* a, uint b);
		[System.Runtime.InteropServices.DllImport("FTD2XX.dll", EntryPoint = "FT_Purge", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern uint FT_Purge(void* a, uint b);
		[System.Runtime.InteropServices.DllImport("FTD2XX.dll", EntryPoint = "FT_SetLatencyTimer", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern uint FT_SetLatencyTimer(void* a, byte b);
		[System.Runtime.InteropServices.DllImport("FTD2XX.dll", EntryPoint = "FT_SetUSBParameters", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
		private static extern uint FT_SetUSBParameters(void* a, uint b, uint c);

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public FtdiDevice()
		{
			// Starts closed, so the first OpenDevice skips its close step.
			this.device.Handle = null;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void SetSerialNumberFromLookup(string entry)
		{
			// An unmatched entry yields an empty string, which then becomes the serial OpenDevice
			// uses.
			this.serialNumber = this.LookupEntry(entry);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void SetSerialNumber(string serial)
		{
			this.serialNumber = serial;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void TryClose()
		{
			// Swallows every exception from CloseDevice, including a failed FT_Close, for use on
			// cleanup paths; after such a failure the handle stays set.
			try
			{
				this.CloseDevice();
			}
			catch
			{
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private string FormatEntry(string name, string serial)
		{
			// Builds the display text for one device by joining the name, a resource separator,
			// the serial and a resource suffix; LookupEntry compares against exactly this form.
			return (string)FtdiDevice.ConcatStrings(name, FtdiDevice.GetResourceString(1224), serial, FtdiDevice.GetResourceString(1232));
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private string LookupEntry(string entry)
		{
			int i = 0;
			// Walks both arrays in step, so deviceSerials must be at least as long as deviceNames
			// or indexing throws. The first exact, case-sensitive match wins, so duplicate entries
			// resolve to the lowest index.
			while (i < ((System.Array)this.deviceNames).Length)
			{
				string text = this.FormatEntry((string)((object[])this.deviceNames)[i], (string)((object[])this.deviceSerials)[i]);
				if (FtdiDevice.StringsEqual(text, entry))
				{
					return (string)((object[])this.deviceSerials)[i];
				}
				i++;
			}
			return "";
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public bool IsOpen()
		{
			return this.HasHandle();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public bool OpenDevice()
		{
			// Reopening closes the current handle first; if FT_Close fails, the exception leaves
			// this method before any buffer is allocated or a new open is tried.
			if (this.IsOpen())
			{
				this.CloseDevice();
			}
			// Copies each character's low byte, so only single-byte characters carry over intact;
			// for serial "AB12", bytes 0 to 3 get the characters and byte 4 gets the terminator.
			System.IntPtr intPtr = FtdiDevice.AllocateUnmanaged(64);
			byte* ptr = (byte*)intPtr.ToPointer();
			for (int i = 0; i < FtdiDevice.GetLength(this.serialNumber); i++)
			{
				ptr[i] = (byte)((char[])FtdiDevice.ToCharArray(this.serialNumber))[i];
			}
			ptr[FtdiDevice.GetLength(this.serialNumber)] = 0;
			void* pvDevice = default(void*);
			// On a non-zero status the handle stays null and the method returns false rather than
			// throwing.
			uint num = FtdiDevice.FT_OpenEx(ptr, 1073741825u, &pvDevice);
			if (num == 0)
			{
				this.device.Handle = pvDevice;
				// Sets a 500 ms read timeout and a 50 ms write timeout; a failure throws with the
				// handle already stored, so IsOpen reports true afterwards.
				if (FtdiDevice.FT_SetTimeouts(this.device.Handle, 500u, 50u) != 0)
				{
					throw new ZennoRix.Flashers.EFTDIException((string)FtdiDevice.GetResourceString(1238));
				}
			}
			// The result is taken from the handle, not from the status code.
			bool result = this.device.Handle != null;
			FtdiDevice.FreeUnmanaged(intPtr);
			return result;
		}

		/// <summary>
		/// Open and Close only forward to OpenDevice and CloseDevice.
		/// </summary>
		public bool Open()
		{
			return this.OpenDevice();
		}

		public void Close()
		{
			this.CloseDevice();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void CloseDevice()
		{
			if (this.device.Handle != null)
			{
				// On failure the handle is kept, so IsOpen still returns true and a later close
				// can retry.
				if (FtdiDevice.FT_Close(this.device.Handle) != 0)
				{
					throw new ZennoRix.Flashers.EFTDIException((string)FtdiDevice.GetResourceString(1290));
				}
				this.device.Handle = null;
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void SetReadTimeout(int timeout)
		{
			if (this.device.Handle == null)
			{
				throw new ZennoRix.Flashers.EFTDIException((string)FtdiDevice.GetResourceString(1334));
			}
			// Only the read timeout changes while the write timeout stays 50 ms; the int is cast
			// to uint, so a negative value becomes a very large timeout.
			if (FtdiDevice.FT_SetTimeouts(this.device.Handle, (uint)timeout, 50u) != 0)
			{
				throw new ZennoRix.Flashers.EFTDIException((string)FtdiDevice.GetResourceString(1238));
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public uint GetQueueStatus()
		{
			uint result = default(uint);
			// Yields the number of bytes waiting in the receive queue; unlike its neighbours this
			// method has no null-handle guard.
			if (FtdiDevice.FT_GetQueueStatus(this.device.Handle, &result) != 0)
			{
				throw new ZennoRix.Flashers.EFTDIException((string)FtdiDevice.GetResourceString(1388));
			}
			return result;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public bool HasHandle()
		{
			return this.device.Handle != null;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void PurgeReceive()
		{
			// Does nothing when closed; otherwise purges with flag 1 and throws on a non-zero
			// status.
			if (this.IsOpen() && (FtdiDevice.FT_Purge(this.device.Handle, 1u) != 0))
			{
				throw new ZennoRix.Flashers.EFTDIException((string)FtdiDevice.GetResourceString(1432));
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public bool ReadLine(out string line)
		{
			// Collects characters until a newline or a carriage return, neither of which is kept;
			// for input "OK\r\n" it returns "OK" at the '\r' and the '\n' stays unread. Read
			// errors come as exceptions from ReadByte.
			line = "";
			while (true)
			{
				char c = this.ReadChar();
				if (c == '\n')
				{
					return true;
				}
				if (c != '\r')
				{
					line = (string)FtdiDevice.AppendString(line, (object)c);
					continue;
				}
				break;
			}
			return true;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public byte ReadByte()
		{
			if (this.device.Handle == null)
			{
				throw new ZennoRix.Flashers.EFTDIException((string)FtdiDevice.GetResourceString(1492));
			}
			byte result = default(byte);
			uint num = default(uint);
			// Requests one byte; a successful call that reads zero bytes means the read timeout
			// elapsed and throws a different message from a failed status.
			if (FtdiDevice.FT_Read(this.device.Handle, &result, 1u, &num) == 0)
			{
				if (num == 0u)
				{
					throw new ZennoRix.Flashers.EFTDIException((string)FtdiDevice.GetResourceString(1572));
				}
				return result;
			}
			throw new ZennoRix.Flashers.EFTDIException((string)FtdiDevice.GetResourceString(1548));
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public char ReadChar()
		{
			// Maps each byte to the char with the same code, so 0x41 gives 'A'.
			return (char)this.ReadByte();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private string ReadResponseLine()
		{
			string line;
			if (this.ReadLine(out line))
			{
				// Strips every occurrence of two resource texts from the line before returning it.
				return this.CleanLine(line);
			}
			throw new ZennoRix.Flashers.FlasherException((string)FtdiDevice.GetResourceString(1608));
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private string CleanLine(string line)
		{
			// The first text removed is the same resource text ProgramDevice writes first.
			line = (string)FtdiDevice.ReplaceText(line, FtdiDevice.GetResourceString(984), "");
			return (string)FtdiDevice.ReplaceText(line, FtdiDevice.GetResourceString(1218), "");
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void WriteString(string text)
		{
			if (this.device.Handle == null)
			{
				throw new ZennoRix.Flashers.EFTDIException((string)FtdiDevice.GetResourceString(1700));
			}
			// The buffer holds one byte per character, and each character is cut to its low byte
			// as in OpenDevice.
			System.IntPtr intPtr = FtdiDevice.AllocateUnmanaged(FtdiDevice.GetLength(text));
			try
			{
				byte* ptr = (byte*)intPtr.ToPointer();
				char[] array = (char[])FtdiDevice.ToCharArray(text);
				for (int i = 0; i < array.Length; i++)
				{
					ptr[i] = (byte)array[i];
				}
				uint num = default(uint);
				if (FtdiDevice.FT_Write(this.device.Handle, ptr, (uint)array.Length, &num) != 0)
				{
					throw new ZennoRix.Flashers.EFTDIException((string)FtdiDevice.GetResourceString(1752));
				}
				// A partial write counts as failure and raises the same error as a failed status;
				// writing 5 of 6 bytes throws.
				if ((long)(ulong)num != array.Length)
				{
					throw new ZennoRix.Flashers.EFTDIException((string)FtdiDevice.GetResourceString(1752));
				}
			}
			finally
			{
				// Frees the buffer on every path, including the throws above.
				FtdiDevice.FreeUnmanaged(intPtr);
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public bool ProgramDevice()
		{
			string answer = "";
			// A failed open leaves the handle null, so the first WriteString throws.
			if (!this.IsOpen())
			{
				this.OpenDevice();
			}
			try
			{
				// Sends a first command, waits 100 ms, then drops any input received so far, so
				// the line read next comes only from bytes that arrive after the purge.
				this.WriteString((string)FtdiDevice.GetResourceString(984));
				FtdiDevice.Delay(100);
				this.PurgeReceive();
				this.WriteString((string)FtdiDevice.GetResourceString(812));
				answer = this.ReadResponseLine();
			}
			finally
			{
				// Closes on every path, even if the device was open before the call, so callers
				// must reopen for further use.
				this.CloseDevice();
			}
			// Success means the cleaned reply starts with a resource prefix; an exception during
			// the exchange skips this check and propagates after the close.
			if (FtdiDevice.StartsWithText(answer, FtdiDevice.GetResourceString(1812)))
			{
				return true;
			}
			return false;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public byte[] Read(int timeout)
		{
			return null;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void Write(byte[] data)
		{
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object GetResourceString(int o)
		{
			// Fetches a text by number from the shared resource table; every message, command and
			// separator in this class comes from it.
			return ResourceHost.StringResources.GetString(o);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object ConcatStrings(object o, object s, object A_2, object A_3)
		{
			// Each argument must be a string or null, or the cast throws.
			return string.Concat((string)o, (string)s, (string)A_2, (string)A_3);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static bool StringsEqual(object o, object s)
		{
			return (string)o == (string)s;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static System.IntPtr AllocateUnmanaged(int o)
		{
			return System.Runtime.InteropServices.Marshal.AllocHGlobal(o);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object ToCharArray(object o)
		{
			return ((string)o).ToCharArray();
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static int GetLength(object o)
		{
			return ((string)o).Length;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void FreeUnmanaged(System.IntPtr o)
		{
			System.Runtime.InteropServices.Marshal.FreeHGlobal(o);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object AppendString(object o, object s)
		{
			// Appends a boxed char as text through the object overload of string.Concat.
			return string.Concat(o, s);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static object ReplaceText(object o, object s, object A_2)
		{
			return ((string)o).Replace((string)s, (string)A_2);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void Delay(int o)
		{
			System.Threading.Thread.Sleep(o);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static bool StartsWithText(object o, object s)
		{
			// Uses the culture-sensitive StartsWith overload.
			return ((string)o).StartsWith((string)s);
		}

		private struct DeviceHandle
		{
			/// <summary>
			/// Raw native pointer; null means no device is open.
			/// </summary>
			public unsafe void* Handle;
		}
	}
}
