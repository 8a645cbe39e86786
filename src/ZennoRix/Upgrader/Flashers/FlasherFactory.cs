using System;
using System.Collections.Generic;
using System.Threading;
using ZennoRix.Communication;
using ZennoRix.Devices;
using App.Flashing;
using DeviceFlashing;
using DeviceFlashing2;
using FlashProtocol;
using FtdiDriver;
using NullFlashCommands;
using SerialConnections;
using UdpDeviceLinks;
using UdpFlashLinks;
using UsbConnections;
using UsbDescriptorConnections;
using Channels;

namespace ZennoRix.Flashers
{
	#region Flasher Factory

	// flasher factory
	public class FlasherFactory : IFlasherFactory
	{
		// create flasher
		public IFlasher CreateFlasher(DevDescr a_device)
		{
			// ftdi devices are tried with the serial flasher first
			if (a_device.MediaType == DevMediaType.FTDI)
			{
				SerialFlasher l_flasher = CreateFtdiFlasher(a_device);
				// If the serial flasher is refused, the generic path waits for the bootloader a
				// second time.
				if (l_flasher != null)
					return l_flasher;
			}

			// select required media
			DevMediaType l_media = a_device.MediaType;

			// wait for the device in bootloader mode
			DevDescr l_descr = WaitForBootloader(a_device, l_media);

			// exit if bootloader has not been discovered
			if (l_descr == null)
				return null;

			// get version
			uint l_ver_maj = (l_descr.VerInt >> 24);

			// create flasher depend of version
			CommChannel l_link = null;
			DeviceFlasher l_prot = null;

			// The major version is the top byte of VerInt, e.g. 0x03010000 gives 3.
			switch (l_ver_maj)
			{
				#region 2
				case 2:
					l_prot = new FlashCommands();
					// Version 2 needs an IPDevDescr for IP media and a USBDevDescr otherwise.
					if (l_media == DevMediaType.IP)
						l_link = new UdpFlashLink((l_descr as IPDevDescr).Address);
					else
						l_link = new UsbLink((l_descr as USBDevDescr).VID, (l_descr as USBDevDescr).PID, l_descr.SerialStr);
					break;
				#endregion 2
				#region 3
				case 3:
					l_prot = new FlashProtocol2();

					// choose correct link according to media type
					switch (l_media)
					{
						case DevMediaType.IP:
							l_link = new UdpDeviceLink(l_descr);
							break;
						case DevMediaType.UART:
							l_link = new SerialLink(l_descr);
							break;
						default:
							l_link = new UsbDescriptorLink(l_descr);
							break;
					}
					break;
				#endregion 3
				// unsupported version
				default:
					return null;
			}

			return new FlashWorker(l_descr, l_link, l_prot);
		}

		// create flasher for ftdi devices
		SerialFlasher CreateFtdiFlasher(DevDescr a_device)
		{
			// The wait runs before the type check, so a rejected device type still waits up to 20
			// s or gets the timeout exception.
			DevDescr l_descr = WaitForBootloader(a_device, a_device.MediaType);

			// exit if inappropriate device type
			if (a_device.Type != DevTypes.Bootloader && a_device.Type != DevTypes.Normal)
				return null;

			return new SerialFlasher(l_descr, new FtdiDevice(), new NullFlashCommandSet());
		}

		// search for the device among network devices
		DevDescr SearchIP(DevDescr a_device)
		{
			List<DevDescr> l_lst = DiscoveryUDP.Search();

			// The first discovered entry equal to the requested device is used.
			foreach (DevDescr device1 in l_lst)
				if (device1.Equals(a_device))
				{
					return device1;
				}
			return null;
		}

		// search for the device among usb devices
		DevDescr SearchUSB(USBDevDescr a_device)
		{
			// search for device
			if (a_device == null)
				return null;

			List<DevDescr> l_lst = DiscoveryUSB.Search(a_device.VID, a_device.PID, a_device.Family);

			foreach (DevDescr device1 in l_lst)
				if (device1.Equals(a_device))
				{
					return device1;
				}
			return null;
		}

		// search for the device on its serial port
		static DevDescr SearchUART(UARTDevDescr a_device)
		{
			return DiscoveryUART.Search(a_device.Family, a_device.PortName);
		}

		// search for the device among ftdi devices
		DevDescr SearchFtdi(FTDIDevDescr a_device)
		{
			// search for device
			if (a_device == null)
				return null;

			List<DevDescr> l_lst = DiscoveryFTDI.Search(new CommFTDI().GetPorts(), a_device.VerInt);

			foreach (DevDescr device1 in l_lst)
				if (device1.Equals(a_device))
				{
					return device1;
				}
			return null;
		}

		// wait until the device is discovered in bootloader mode
		public DevDescr WaitForBootloader(DevDescr a_device, DevMediaType a_flash_media)
		{
			DevDescr l_descr = null;
			DateTime l_ut, l_timeout;

			l_ut = DateTime.Now;
			// The device is polled every 500 ms for up to 20 s. After that a FlasherException is
			// thrown, so this method never returns null except for an unknown media type.
			l_timeout = l_ut.AddMilliseconds(20000);

			// try 
			while (DateTime.Now.Ticks < l_timeout.Ticks)
			{
				// A FlasherException from a search counts as "not found yet" and polling
				// continues; any other exception leaves the method.
				try
				{
					switch (a_flash_media)
					{
						// search uart
						case DevMediaType.UART:
							l_descr = SearchUART(a_device as UARTDevDescr);
							break;
						// search IP
						case DevMediaType.IP:
							l_descr = SearchIP(a_device);
							break;
						// search FTDI
						case DevMediaType.FTDI:
							l_descr = SearchFtdi(a_device as FTDIDevDescr);
							break;
						// search USB
						case DevMediaType.USB:
							l_descr = SearchUSB(a_device as USBDevDescr);
							break;
						// no case
						default:
							return null;
					}

					if (l_descr != null)
					{
						if (l_descr.MediaType == DevMediaType.FTDI)
						{
							// switch ftdi device to bootloader mode
							FtdiDevice l_ftdi = new FtdiDevice();
							l_ftdi.SetSerialNumber(l_descr.SerialStr);

							// If programming fails, the loop keeps polling until the timeout.
							if (l_ftdi.ProgramDevice())
							{
								// The caller's own descriptor is returned, not the discovered one,
								// and its BLMode flag is set in place, so the caller sees the
								// change.
								FTDIDevDescr l_dd = (FTDIDevDescr)a_device;
								l_dd.BLMode = true;
								l_descr = l_dd;
								return l_descr;
							}
						}
						// exit if discovered in bootloader mode
						else if (l_descr.BLMode)
						{
							return l_descr;
						}
					}
				}
				catch (FlasherException)
				{
				}

				// lock CPU
				Thread.Sleep(500);
			}

			// exit if not found
			throw new FlasherException(Str.Get("s_device_not_found") + l_descr);
		}
	}

	#endregion Flasher Factory
}
