// Stand-in for the welder maker's LEAL device library: the UDP connection to a welding system.

namespace LEAL
{
    /// <summary>
    /// A connection to a welding system over UDP.
    /// </summary>
    public class LEAL_UdpConnection : LEAL_IpConnection
    {
        /// <summary>
        /// Creates the connection to address:port (not yet opened).
        /// </summary>
        public LEAL_UdpConnection(string address, int port) : base(address, port)
        {
        }
    }
}
