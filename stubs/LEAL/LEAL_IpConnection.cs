// Stand-in for the welder maker's LEAL device library: connections over IP. The stand-in knows no MAC addresses, so
// finding the device again "by MAC" reconnects to its known address.
namespace LEAL
{
    /// <summary>
    /// A connection to a welding system over IP.
    /// </summary>
    public abstract class LEAL_IpConnection : LEAL_Connection
    {
        /// <summary>
        /// Creates the connection to address:port.
        /// </summary>
        protected LEAL_IpConnection(string address, int port)
        {
            Address = address;
            Port = port;
        }

        /// <summary>
        /// Port of the device.
        /// </summary>
        internal int Port { get; }

        /// <summary>
        /// MAC address of the device, once known.
        /// </summary>
        public string MacAddress { get; protected set; } = string.Empty;

        /// <summary>
        /// Finds the device again by its known MAC address and reconnects to it.
        /// </summary>
        public void ResetConnectionByMAC() => ResetConnectionByMAC(MacAddress);

        /// <summary>
        /// Finds the device with the given MAC address and reconnects to it (here: at its known address).
        /// </summary>
        public void ResetConnectionByMAC(string macAddress) => ResetConnection();

        /// <summary>
        /// Returns the MAC address of the device's network adapter, once known.
        /// </summary>
        public string GetAdapterMACAddress() => MacAddress;
    }
}
