// Stand-in for the welder maker's LEAL device library: the TCP connection to a welding system (our own protocol,
// LEAL.Support.ArcLinkWire, one frame per request and reply).
using System.IO;
using System.Net.Sockets;
using LEAL.Support;

namespace LEAL
{
    /// <summary>
    /// A connection to a welding system over TCP.
    /// </summary>
    public class LEAL_TcpConnection : LEAL_IpConnection
    {
        private TcpClient client;

        /// <summary>
        /// Creates the connection to address:port (not yet opened).
        /// </summary>
        public LEAL_TcpConnection(string address, int port) : base(address, port)
        {
        }

        /// <summary>
        /// Open, and the device has not closed it (a readable socket with nothing to read is closed).
        /// </summary>
        protected override bool TransportUp
        {
            get
            {
                try
                {
                    var s = client?.Client;
                    return s != null && s.Connected && !(s.Poll(0, SelectMode.SelectRead) && s.Available == 0);
                }
                catch (System.ObjectDisposedException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Connects to address:port within Timeout.
        /// </summary>
        protected override void OpenTransport()
        {
            var c = new TcpClient { NoDelay = true };
            try
            {
                if (!c.ConnectAsync(Address, Port).Wait(Timeout))
                {
                    throw new IOException($"No connection to {Address}:{Port} within {Timeout} ms");
                }
            }
            catch (System.Exception e)
            {
                c.Dispose();
                var inner = (e as System.AggregateException)?.InnerException ?? e;
                throw (System.Exception)(inner as SocketException) ?? inner as IOException ?? new IOException(inner.Message, inner);
            }
            client = c;
        }

        /// <summary>
        /// Closes the socket.
        /// </summary>
        protected override void CloseTransport()
        {
            client?.Dispose();
            client = null;
        }

        /// <summary>
        /// One request frame out, one reply frame back, within Timeout.
        /// </summary>
        protected override byte[] Exchange(byte[] request)
        {
            client.ReceiveTimeout = Timeout;
            client.SendTimeout = Timeout;
            var s = client.GetStream();
            ArcLinkWire.WriteFrame(s, request);
            return ArcLinkWire.ReadFrame(s) ?? throw new IOException("The device closed the connection");
        }
    }
}
