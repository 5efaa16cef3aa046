// Stand-in for the welder maker's LEAL device library: the TCP connection to a welding system.

namespace LEAL
{
    /// <summary>
    /// A connection to a welding system over TCP.
    /// </summary>
    public class LEAL_TcpConnection : LEAL_IpConnection
    {
        /// <summary>
        /// Creates the connection to address:port (not yet opened).
        /// </summary>
        public LEAL_TcpConnection(string address, int port) : base(address, port)
        {
        }
    }
}
