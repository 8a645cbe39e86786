/*
 * Simulates flashing: the factory returns one shared instance set to the requested device, and
 * Program ignores the image and starts a thread that reports progress, then reports completion
 * with the configured success flag.
 */
namespace ZennoRix.Flashers
{
	using ZennoRix.Devices;
	using System;
	using System.Threading;

	public class FlasherFactoryMock : IFlasherFactory
	{
		/// <summary>
		/// Static, so every CreateFlasher call reuses one object along with its settings and
		/// handlers.
		/// </summary>
		static FlasherMock mock = new FlasherMock();

        public IFlasher CreateFlasher(DevDescr a_device)
		{
			mock.device = a_device;
			return mock;
		}

        public DevDescr WaitForBootloader(DevDescr a_device, DevMediaType a_flash_media)
        {
            return a_device;
        }
    }

	public class FlasherMock : IFlasher
	{
		private int _progress_count = 1;
		public int progress_count
		{
			get { return _progress_count; }
			// Clamped to at least 1 so FlashThread never divides by zero.
			set { _progress_count = Math.Max(1, value); }
		}

		public int milliseconds { get; set; }
		public bool success { get; set; }

		public DevDescr device { get; set; }

		public event FlasherProgress OnProgress;
		public event FlasherCompleted OnCompeleted;

		public void Program(byte[] Image)
		{
			new Thread(FlashThread).Start();
		}

		public void FlashThread()
		{
			for (int i = 0; i < progress_count; i++)
			{
				// With progress_count 4, the second argument goes 7500, 5000, 2500, 0.
				if (OnProgress != null) OnProgress(10000, (int)(10000.0 * (1.0 - (double)(i + 1) / (double)progress_count)));
				Thread.Sleep(milliseconds / progress_count);
			}

			if (OnCompeleted != null) OnCompeleted(device, success, "");

		}
	}
}
