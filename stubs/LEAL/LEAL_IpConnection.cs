// Stand-in for the welder maker's LEAL device library: connections over IP, found again by MAC address after the
// device's address changes. Requests that need the device are not implemented yet and throw NotSupportedException.
using System;

namespace LEAL
{
    /// <summary>
    /// A connection to a welding system over IP.
    /// </summary>
    public abstract class LEAL_IpConnection : LEAL_Connection
    {
        private const string NotYet = "The LEAL stand-in does not implement this request yet.";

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
        /// Finds the device with the given MAC address and reconnects to it.
        /// </summary>
        public void ResetConnectionByMAC(string macAddress) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Returns the MAC address of the device's network adapter.
        /// </summary>
        public string GetAdapterMACAddress() => throw new NotSupportedException(NotYet);
    }
}
