// Stand-in for the welder maker's LEAL device library: the serial connection to a welding system (the same frames as
// TCP, over System.IO.Ports). The welding-system stand-in has no serial port: a pseudo-terminal from socat, linked to
// its TCP port, stands for the line (see README).
using System;
using System.IO;
using System.IO.Ports;
using LEAL.Support;

namespace LEAL
{
    /// <summary>
    /// A connection to a welding system over a serial port.
    /// </summary>
    public class LEAL_SerialConnection : LEAL_Connection
    {
        private readonly int baudRate;
        private SerialPort port;

        /// <summary>
        /// Creates the connection on comPort at baudRate (not yet opened).
        /// </summary>
        public LEAL_SerialConnection(string comPort, int baudRate)
        {
            ComPortName = comPort;
            this.baudRate = baudRate;
        }

        /// <summary>
        /// Open, and the line has not hung up (a hung-up line has no byte count: BytesToRead is negative or throws).
        /// </summary>
        protected override bool TransportUp
        {
            get
            {
                try
                {
                    return port != null && port.IsOpen && port.BytesToRead >= 0;
                }
                catch (Exception e) when (e is IOException || e is InvalidOperationException || e is ObjectDisposedException)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Opens the port (8 data bits, no parity, one stop bit) and drops what is left in its buffers.
        /// </summary>
        protected override void OpenTransport()
        {
            var p = new SerialPort(ComPortName, baudRate, Parity.None, 8, StopBits.One);
            try
            {
                p.Open();
                p.DiscardInBuffer();
            }
            catch (Exception e)
            {
                p.Dispose();
                throw e as IOException ?? new IOException($"Cannot open {ComPortName}: {e.Message}", e);
            }
            port = p;
        }

        /// <summary>
        /// Closes the port.
        /// </summary>
        protected override void CloseTransport()
        {
            port?.Dispose();
            port = null;
        }

        /// <summary>
        /// One request frame out, one reply frame back, within Timeout.
        /// </summary>
        protected override byte[] Exchange(byte[] request)
        {
            port.ReadTimeout = Timeout;
            port.WriteTimeout = Timeout;
            try
            {
                ArcLinkWire.WriteFrame(port.BaseStream, request);
                return ArcLinkWire.ReadFrame(port.BaseStream) ?? throw new IOException("The port was closed");
            }
            catch (Exception e) when (e is TimeoutException || e is InvalidOperationException)
            {
                throw new IOException($"No answer on {ComPortName} within {Timeout} ms", e);
            }
        }
    }
}
