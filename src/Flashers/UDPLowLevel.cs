/*
 * Implements a CommChannel by delegating to a CommUDP instance opened on the given address and
 * port 5002. Read turns a null result or a timeout into FlasherFailure, and other comm errors into
 * FlasherException carrying the error text.
 */
using ZennoRix.Communication;
using ZennoRix.Flashers;
using FlashErrors;
using Channels;

namespace UdpFlashLinks {
	class UdpFlashLink:CommChannel {
		private readonly CommUDP _comm;
		private readonly System.Net.IPAddress _IPAddress;

		public UdpFlashLink(System.Net.IPAddress address) {
			_comm = new CommUDP();
			_IPAddress = address;
		}

		public bool Open() {
			return _comm.open(_IPAddress.ToString(), 5002);
		}

		public void Close() {
			_comm.close();
		}

		public void Write(byte[] data) {
			_comm.send(data);
		}

		public byte[] Read(int timeout) {
			_comm.read_timeout = timeout;
			try {
				// Only one read is attempted, with no retry loop, so a null result or a timeout
				// fails the call at once.
				byte[] rx_buf = _comm.read();
				if(rx_buf!=null) {
					return rx_buf;
				} else
					throw new FlasherFailure();
			} catch(CommTimeoutException) {
				throw new FlasherFailure();
			} catch(CommException e) {
				throw new FlasherException(e.ToString());
			}
		}

	}
}
