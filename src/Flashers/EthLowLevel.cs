/*
 * Implements a CommChannel that broadcasts each request to UDP port 5002 and accepts only replies
 * that the device's packet checker parses. Read polls in short slices until its deadline, then
 * throws FlasherFailure.
 */
using System;
using ZennoRix.Communication;
using ZennoRix.Devices;
using ZennoRix.Flashers;
using System.Net;
using System.Net.Sockets;
using DeviceProtocol;
using FlashErrors;
using Channels;

namespace UdpDeviceLinks {
	class UdpDeviceLink:CommChannel {
		private readonly UdpClient comm;
		private readonly IPacketChecker pc;

		public UdpDeviceLink(DevDescr dev) {
			IPDevDescr d = dev as IPDevDescr;
			// Port 0 lets the system pick a free local port on the device's interface address.
			comm = new UdpClient(new IPEndPoint(d.Interface, 0));

			pc = new DevicePacketChecker(dev);
		}

		public bool Open() {
			return true;
		}

		public void Close() { }

		public void Write(byte[] data) {
			IPEndPoint RLD_Address = new IPEndPoint(IPAddress.Broadcast, 5002);
			comm.Send(data, data.Length, RLD_Address);
		}

		public byte[] Read(int timeout) {
			DateTime available_time = DateTime.Now.AddMilliseconds(timeout);
			// Each receive waits at most 150 ms, so a 400 ms timeout gives about three attempts
			// before the deadline check throws.
			int read_timeout = timeout < 150 ? timeout : 150;

			while(true) {
				if(DateTime.Now.Ticks >= available_time.Ticks)
					throw new FlasherFailure();
				try {
					byte[] rx_buf = this.receive(read_timeout);
					if(rx_buf!=null) {
						return rx_buf;
					}
				} catch(CommTimeoutException) {
				} catch(CommException e) {
					throw new FlasherException(e.ToString());
				}
			}
		}

		private byte[] receive(int timeout) {
			try {
				comm.Client.ReceiveTimeout = timeout;
				IPEndPoint response_ep = new IPEndPoint(IPAddress.Any, 5002);
				// A datagram that the checker rejects (parse returns null) is treated like a
				// socket timeout.
				byte[] receive_data = pc.parse(comm.Receive(ref response_ep));

				if(receive_data == null)
					throw new CommTimeoutException();

				return receive_data;
			}
			catch(SocketException) {
				throw new CommTimeoutException();
			}
		}
	} 
} 
