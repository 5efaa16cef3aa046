// Stand-in for the welder maker's LEAL device library: the UDP connection to a welding system (the same frames as TCP,
// one request or reply per datagram).
using System.IO;
using System.Net;
using System.Net.Sockets;
using LEAL.Support;

namespace LEAL
{
    /// <summary>
    /// A connection to a welding system over UDP.
    /// </summary>
    public class LEAL_UdpConnection : LEAL_IpConnection
    {
        private UdpClient client;

        /// <summary>
        /// Creates the connection to address:port (not yet opened).
        /// </summary>
        public LEAL_UdpConnection(string address, int port) : base(address, port)
        {
        }

        /// <summary>
        /// UDP has no connection: up while the socket is open.
        /// </summary>
        protected override bool TransportUp => client != null;

        /// <summary>
        /// Opens the socket towards address:port.
        /// </summary>
        protected override void OpenTransport()
        {
            client = new UdpClient();
            client.Connect(Address, Port);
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
        /// One request datagram out, one reply datagram back, within Timeout.
        /// </summary>
        protected override byte[] Exchange(byte[] request)
        {
            var frame = new MemoryStream();
            ArcLinkWire.WriteFrame(frame, request);
            client.Client.ReceiveTimeout = Timeout;
            client.Send(frame.ToArray());
            var from = new IPEndPoint(IPAddress.Any, 0);
            return ArcLinkWire.ReadFrame(new MemoryStream(client.Receive(ref from))) ?? throw new IOException("Empty reply");
        }
    }
}
