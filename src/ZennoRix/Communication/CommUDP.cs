/*
 * Wraps UdpClient as a connected datagram link. open must succeed before send and read, and socket
 * errors surface as CommException.
 */
using System.Net;
using System.Net.Sockets;

namespace ZennoRix.Communication
{
    // a UDP link to one host and port
    public class CommUDP
    {
        private UdpClient client;

        public int read_timeout { get; set; }

        public bool open(string host, int port)
        {
            try
            {
                client = new UdpClient();
                // Connect fixes the default remote end, so Send needs no address and Receive drops
                // datagrams from any other host and port.
                client.Connect(host, port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void close()
        {
            client.Close();
        }

        public void send(byte[] data)
        {
            try
            {
                client.Send(data, data.Length);
            }
            catch (SocketException e)
            {
                throw new CommException(e.Message);
            }
        }

        public byte[] read()
        {
            IPEndPoint from = null;
            // This is set on every read, so a changed read_timeout takes effect at once, and 0
            // means waiting without limit.
            client.Client.ReceiveTimeout = read_timeout;
            try
            {
                return client.Receive(ref from);
            }
            catch (SocketException e)
            {
                // Only a timeout becomes CommTimeoutException, which callers can tell apart from
                // other failures.
                if (e.SocketErrorCode == SocketError.TimedOut)
                    throw new CommTimeoutException();
                throw new CommException(e.Message);
            }
        }
    }
}
