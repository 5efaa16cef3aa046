// Stand-in for the welding system (the device): serves the LEAL replacement's protocol (LEAL.Support.ArcLinkWire) on
// 127.0.0.1 for the system loaded from a description; tests start it in-process, the console program wraps it.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LEAL.Support;

namespace WeldingSystem
{
    /// <summary>The welding-system stand-in: <c>new WeldingSystemServer(descriptionPath, port).Start()</c>, then Dispose.</summary>
    public sealed class WeldingSystemServer : IDisposable
    {
        private readonly SystemModel model;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly object sync = new object();
        private TcpListener listener;
        private UdpClient udp;
        private FileServers files;
        private bool disposed;

        /// <summary>The port it listens on (the one given, or the one the system chose for port 0).</summary>
        public int Port { get; private set; }

        /// <summary>Milliseconds the device takes to write one page of a file transfer (from the description's
        /// "pageMs"; tests may set it).</summary>
        public int PageDelayMs { get; set; }

        /// <summary>Number of modules of the loaded system.</summary>
        public int ModuleCount => model.ModuleCount;

        /// <summary>Loads the system description; nothing listens before <see cref="Start"/>.</summary>
        public WeldingSystemServer(string descriptionPath, int port = 4321)
        {
            model = new SystemModel(descriptionPath);
            model.HostRestarting += DropConnections;
            PageDelayMs = model.PageMs;
            Port = port;
        }

        /// <summary>Starts listening on 127.0.0.1 (TCP, and UDP on the same port number), and the FTP and HTTP servers
        /// when the description has network update targets.</summary>
        public WeldingSystemServer Start()
        {
            lock (sync)
            {
                files ??= FileServers.Start(model);
                listener = new TcpListener(IPAddress.Loopback, Port);
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var l = listener;
                new Thread(() => AcceptLoop(l)) { IsBackground = true, Name = "WeldingSystem accept" }.Start();
                udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
                var u = udp;
                new Thread(() => ServeUdp(u)) { IsBackground = true, Name = "WeldingSystem udp" }.Start();
            }
            return this;
        }

        private void AcceptLoop(TcpListener l)
        {
            while (true)
            {
                TcpClient c;
                try
                {
                    c = l.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;   // listener stopped
                }
                c.NoDelay = true;
                lock (sync)
                {
                    clients.Add(c);
                }
                new Thread(() => Serve(c)) { IsBackground = true, Name = "WeldingSystem client" }.Start();
            }
        }

        private void Serve(TcpClient c)
        {
            try
            {
                var s = c.GetStream();
                byte[] body;
                while ((body = ArcLinkWire.ReadFrame(s)) != null)
                {
                    if (body.Length > 0 && body[0] == (byte)WireOp.FileData && PageDelayMs > 0)
                    {
                        Thread.Sleep(PageDelayMs);
                    }
                    var reply = model.Handle(body, out Action after);
                    ArcLinkWire.WriteFrame(s, reply);
                    after?.Invoke();
                }
            }
            catch (Exception)
            {
                // the client went away or the device dropped the connection
            }
            finally
            {
                lock (sync)
                {
                    clients.Remove(c);
                }
                c.Close();
            }
        }

        // One request frame per datagram, the reply frame back to its sender.
        private void ServeUdp(UdpClient u)
        {
            try
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] body;
                    try
                    {
                        body = ArcLinkWire.ReadFrame(new System.IO.MemoryStream(u.Receive(ref from)));
                    }
                    catch (System.IO.IOException)
                    {
                        continue;   // not a whole frame
                    }
                    if (body == null)
                    {
                        continue;
                    }
                    var reply = new System.IO.MemoryStream();
                    ArcLinkWire.WriteFrame(reply, model.Handle(body, out Action after));
                    u.Send(reply.ToArray(), (int)reply.Length, from);
                    after?.Invoke();
                }
            }
            catch (Exception)
            {
                // socket closed
            }
        }

        // The module carrying the host connection restarts: every connection drops and none is taken until it is back.
        private void DropConnections(int ms)
        {
            lock (sync)
            {
                if (disposed || listener == null)
                {
                    return;
                }
                listener.Stop();
                listener = null;
                udp?.Dispose();
                clients.ForEach(c => c.Close());
                clients.Clear();
            }
            Task.Delay(ms).ContinueWith(_ =>
            {
                lock (sync)
                {
                    if (disposed || listener != null)
                    {
                        return;
                    }
                }
                try
                {
                    Start();
                }
                catch (SocketException e)
                {
                    Console.Error.WriteLine("[device] could not listen again: " + e.Message);
                }
            });
        }

        /// <summary>Stops listening and drops every connection.</summary>
        public void Dispose()
        {
            lock (sync)
            {
                disposed = true;
                listener?.Stop();
                listener = null;
                udp?.Dispose();
                clients.ForEach(c => c.Close());
                clients.Clear();
            }
            files?.Dispose();
        }
    }
}
