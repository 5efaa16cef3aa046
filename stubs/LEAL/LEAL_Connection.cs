// Stand-in for the welder maker's LEAL device library: the connection to a welding system and the ArcLink requests
// the updater sends over it, spoken with our own protocol (LEAL.Support.ArcLinkWire) to the welding-system stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LEAL.ArcLink;
using LEAL.Support;

namespace LEAL
{
    /// <summary>
    /// A connection to a welding system. Attribute and action ids are passed as Attributes.* / Actions.* enums or as
    /// plain numbers (int, ushort, uint).
    /// </summary>
    public abstract class LEAL_Connection
    {
        /// <summary>
        /// Bytes per page of a file transfer (the updater's timing assumes this size).
        /// </summary>
        public const int PageSize = 252;

        private readonly object io = new object();
        private bool wanted;
        private int reconnectsLeft;
        private Thread watcher;

        /// <summary>
        /// Progress of a file transfer or memory read in percent; a handler that throws stops the transfer.
        /// </summary>
        public delegate bool SendFileProgressHandler(double percent);

        /// <summary>
        /// Raised for each page of a file transfer.
        /// </summary>
        public event SendFileProgressHandler OnSendFileProgress;

        /// <summary>
        /// Raised for each page of a memory read.
        /// </summary>
        public event SendFileProgressHandler OnReadMemoryProgress;

        /// <summary>
        /// Creates the connection and its module manager.
        /// </summary>
        protected LEAL_Connection()
        {
            ModuleManager = new ModuleManager(this);
        }

        /// <summary>
        /// The module manager of this connection.
        /// </summary>
        public ModuleManager ModuleManager { get; }

        /// <summary>
        /// Whether the connection to the device is up (follows the transport).
        /// </summary>
        public bool Connected => TransportUp;

        /// <summary>
        /// Address of the device.
        /// </summary>
        public string Address { get; protected set; } = string.Empty;

        /// <summary>
        /// Serial port name (empty for network connections).
        /// </summary>
        public string ComPortName { get; protected set; } = string.Empty;

        /// <summary>
        /// Number of times a request is repeated when it gets no answer.
        /// </summary>
        public int Retries { get; set; } = 3;

        /// <summary>
        /// Time to wait for an answer, in milliseconds.
        /// </summary>
        public int Timeout { get; set; } = 2000;

        /// <summary>
        /// Stops the keep-alive traffic while set.
        /// </summary>
        public bool PauseKeepAlive { get; set; }

        /// <summary>
        /// Stops the automatic reconnect while set.
        /// </summary>
        public bool PauseAutoReconnect { get; set; }

        /// <summary>
        /// Number of reconnect attempts (one a second) after the connection is lost.
        /// </summary>
        public int AutoReconnectAttempts { get; set; } = 3;

        /// <summary>
        /// Whether the transport is open and the device has not closed it.
        /// </summary>
        protected abstract bool TransportUp { get; }

        /// <summary>
        /// Opens the transport; throws IOException or SocketException when the device cannot be reached.
        /// </summary>
        protected abstract void OpenTransport();

        /// <summary>
        /// Closes the transport.
        /// </summary>
        protected abstract void CloseTransport();

        /// <summary>
        /// Sends one request frame and returns the reply frame; throws IOException when there is no answer.
        /// </summary>
        protected abstract byte[] Exchange(byte[] request);

        /// <summary>
        /// Opens the connection; when the device does not answer, Connected stays false.
        /// </summary>
        public virtual void Connect()
        {
            wanted = true;
            reconnectsLeft = AutoReconnectAttempts;
            TryOpen();
            if (watcher == null || !watcher.IsAlive)
            {
                watcher = new Thread(Watch) { IsBackground = true, Name = "LEAL reconnect " + Address };
                watcher.Start();
            }
        }

        /// <summary>
        /// Closes the connection; it stays closed until Connect or ResetConnection.
        /// </summary>
        public virtual void Disconnect(bool graceful = true)
        {
            wanted = false;
            lock (io)
            {
                CloseTransport();
            }
        }

        /// <summary>
        /// Closes and reopens the connection.
        /// </summary>
        public virtual void ResetConnection()
        {
            lock (io)
            {
                CloseTransport();
            }
            Connect();
        }

        private bool TryOpen()
        {
            lock (io)
            {
                if (TransportUp)
                {
                    return true;
                }
                try
                {
                    CloseTransport();
                    OpenTransport();
                    reconnectsLeft = AutoReconnectAttempts;
                    return true;
                }
                catch (Exception e) when (e is IOException || e is System.Net.Sockets.SocketException)
                {
                    CloseTransport();
                    return false;
                }
            }
        }

        // Reconnects by itself after the device dropped the connection (e.g. when it restarted); ends when the
        // connection is closed on purpose or the attempts are used up (Connect starts it again).
        private void Watch()
        {
            while (wanted && (TransportUp || reconnectsLeft > 0))
            {
                Thread.Sleep(1000);
                if (wanted && !PauseAutoReconnect && !TransportUp && reconnectsLeft > 0)
                {
                    reconnectsLeft--;
                    TryOpen();
                }
            }
        }

        /// <summary>
        /// Sends a request and returns a reader over the reply's payload; an error reply throws ArcLinkError, no
        /// answer (after Retries repeats) throws ServerException.
        /// </summary>
        internal BinaryReader Request(WireOp op, int obj, object id, Action<BinaryWriter> payload = null, string property = "Value")
        {
            uint rawId = (uint)ArcLinkId.Of(id);
            byte[] body = ArcLinkWire.Request(op, obj, rawId, payload);
            byte[] reply = null;
            lock (io)
            {
                for (int attempt = 0; reply == null; attempt++)
                {
                    try
                    {
                        if (!TransportUp)
                        {
                            throw new IOException("not connected to " + Address);
                        }
                        reply = Exchange(body);
                    }
                    catch (Exception e) when (e is IOException || e is System.Net.Sockets.SocketException || e is ObjectDisposedException)
                    {
                        CloseTransport();
                        if (attempt >= Retries)
                        {
                            throw new ServerException($"No answer from {Address} to {op} (Obj: {obj}, ID: {rawId})", e);
                        }
                        Thread.Sleep(200);
                    }
                }
            }
            var r = new BinaryReader(new MemoryStream(reply));
            if (r.ReadByte() == 0)
            {
                return r;
            }
            var error = (ErrorCode)r.ReadInt32();
            int alid = r.ReadInt32();
            throw new ArcLinkError(ErrorText(op, obj, rawId, error, alid, property), error, alid);
        }

        private static string ErrorText(WireOp op, int obj, uint id, ErrorCode error, int alid, string property)
        {
            string alert = alid == ArcLinkWire.AlidAttributeNotFound ? "AttributeNotFound"
                : alid == ArcLinkWire.AlidObjectNotFound ? "ObjectNotFound" : ((AlertCode)alid).ToString();
            string what = alid == ArcLinkWire.AlidAttributeNotFound ? $"The specified {(op == WireOp.Action ? "action" : "attribute")} was not found"
                : alid == ArcLinkWire.AlidObjectNotFound ? "The specified object was not found" : $"The request failed ({error})";
            string service = op == WireOp.Write ? "Write" : op == WireOp.Action ? "Action" : op.ToString().StartsWith("File") ? "File" : "Read";
            return $"{what} (Obj: {obj}, Service: {service}, Property: {property}, ID: {id}, ALError: {alert})";
        }

        private object ReadValue(int objectId, object attributeId)
        {
            return ArcLinkWire.ReadValue(Request(WireOp.Read, objectId, attributeId), out _);
        }

        private void WriteValue(int objectId, object attributeId, WireType type, object value)
        {
            Request(WireOp.Write, objectId, attributeId, w => ArcLinkWire.WriteValue(w, type, value));
        }

        /// <summary>
        /// Restarts the whole system; seconds is the time the caller allows for it (the device restarts at once).
        /// </summary>
        public void ResetSystem(int seconds) => Request(WireOp.ResetSystem, 0, 0, w => w.Write(seconds));

        /// <summary>
        /// Returns the ids of all objects on the bus.
        /// </summary>
        public int[] SearchObjects()
        {
            var r = Request(WireOp.SearchObjects, 0, 0);
            return Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadInt32()).ToArray();
        }

        /// <summary>
        /// Returns the first object at or after startObject with the given class, or -1.
        /// </summary>
        public int SearchForObject(int startObject, ObjectClass objectClass) => Request(WireOp.SearchForObject, startObject, objectClass).ReadInt32();

        /// <summary>
        /// Whether the object holds the attribute.
        /// </summary>
        public bool AttributeExists(int objectId, object attributeId) => Request(WireOp.Exists, objectId, attributeId).ReadBoolean();

        /// <summary>
        /// Reads a boolean attribute.
        /// </summary>
        public bool ReadBooleanAttribute(int objectId, object attributeId, bool noRetry = false) => Convert.ToBoolean(ReadValue(objectId, attributeId));

        /// <summary>
        /// Reads a byte attribute.
        /// </summary>
        public byte ReadByteAttribute(int objectId, object attributeId, bool noRetry = false) => Convert.ToByte(ReadValue(objectId, attributeId));

        /// <summary>
        /// Reads a 16-bit attribute.
        /// </summary>
        public ushort ReadShortAttribute(int objectId, object attributeId, bool noRetry = false) => Convert.ToUInt16(ReadValue(objectId, attributeId));

        /// <summary>
        /// Reads a 32-bit attribute.
        /// </summary>
        public uint ReadLongAttribute(int objectId, object attributeId, bool noRetry = false) => Convert.ToUInt32(ReadValue(objectId, attributeId));

        /// <summary>
        /// Reads a string attribute.
        /// </summary>
        public string ReadStringAttribute(int objectId, object attributeId, bool noRetry = false) => ReadAttribute(objectId, attributeId);

        /// <summary>
        /// Reads an attribute of any type as text.
        /// </summary>
        public string ReadAttribute(int objectId, object attributeId)
        {
            var v = ReadValue(objectId, attributeId);
            return v is byte[] b ? Convert.ToHexString(b) : Convert.ToString(v);
        }

        /// <summary>
        /// Reads the value type of an attribute.
        /// </summary>
        public PropertyType ReadAttributeType(int objectId, object attributeId, bool noRetry)
        {
            return (WireType)Request(WireOp.ReadType, objectId, attributeId, null, "Type").ReadByte() switch
            {
                WireType.Bool => PropertyType.Boolean,
                WireType.Byte => PropertyType.Byte,
                WireType.UShort => PropertyType.Short,
                WireType.UInt => PropertyType.ULong,
                WireType.String => PropertyType.String,
                _ => PropertyType.None,
            };
        }

        /// <summary>
        /// Reads the storage class of an attribute.
        /// </summary>
        public AttributeEE ReadAttributeEE(int objectId, object attributeId, bool noRetry = false)
        {
            return Request(WireOp.ReadEE, objectId, attributeId, null, "EE").ReadBoolean() ? AttributeEE.Volatile : AttributeEE.NonVolatile;
        }

        /// <summary>
        /// Reads size bytes of the object's memory from address, in pages, raising OnReadMemoryProgress for each.
        /// </summary>
        public byte[] ReadMemory(int objectId, uint address, uint size)
        {
            var result = new byte[size];
            for (uint done = 0; done < size;)
            {
                uint n = Math.Min(4 * PageSize, size - done);
                uint at = address + done;
                var page = ArcLinkWire.ReadBytes(Request(WireOp.ReadMemory, objectId, 0, w => { w.Write(at); w.Write(n); }, "Memory"));
                Array.Copy(page, 0, result, done, n);
                done += n;
                OnReadMemoryProgress?.Invoke(100.0 * done / size);
            }
            return result;
        }

        /// <summary>
        /// Writes a boolean attribute.
        /// </summary>
        public void WriteBooleanAttribute(int objectId, object attributeId, bool value) => WriteValue(objectId, attributeId, WireType.Bool, value);

        /// <summary>
        /// Writes a byte attribute.
        /// </summary>
        public void WriteByteAttribute(int objectId, object attributeId, byte value) => WriteValue(objectId, attributeId, WireType.Byte, value);

        /// <summary>
        /// Writes a 32-bit attribute.
        /// </summary>
        public void WriteLongAttribute(int objectId, object attributeId, uint value) => WriteValue(objectId, attributeId, WireType.UInt, value);

        /// <summary>
        /// Writes an attribute of any type from text (the device converts it to the attribute's type).
        /// </summary>
        public void WriteAttribute(int objectId, object attributeId, string value) => WriteValue(objectId, attributeId, WireType.String, value);

        /// <summary>
        /// Saves the module's volatile attributes to flash.
        /// </summary>
        public void SaveFlashAttributes(int objectId) => Request(WireOp.SaveFlash, objectId, 0);

        /// <summary>
        /// Runs an action on an object and returns its answer.
        /// </summary>
        public byte[] Action(int objectId, object actionId, byte[] data = null)
        {
            return ArcLinkWire.ReadBytes(Request(WireOp.Action, objectId, actionId, w => ArcLinkWire.WriteBytes(w, data ?? Array.Empty<byte>())));
        }

        /// <summary>
        /// Reads the flash address and size the module holds for a firmware type (ArcLinkError NotFound without one).
        /// </summary>
        public void GetFirmwareAddress(int moduleId, FirmwareFileType firmwareType, ref uint address, ref uint size)
        {
            var r = Request(WireOp.GetRegion, moduleId, firmwareType, null, "Flash");
            address = r.ReadUInt32();
            size = r.ReadUInt32();
        }

        /// <summary>
        /// Gives the default flash address and size of a firmware type on the module; leaves both unchanged when the
        /// module has no region of that type.
        /// </summary>
        public void GetDefaultAddressAndSize(int moduleId, FirmwareFileType firmwareType, ref uint address, ref uint size)
        {
            try
            {
                GetFirmwareAddress(moduleId, firmwareType, ref address, ref size);
            }
            catch (ArcLinkError e) when (e.error == ErrorCode.NotFound)
            {
            }
        }

        /// <summary>
        /// Sends a file into the module's flash at address (size -1: the whole file); attempts counts the tries.
        /// </summary>
        public void SendFile(int moduleId, string fileName, uint address, int size, bool inBootstrap, int attempts)
        {
            for (int i = 1; ; i++)
            {
                try
                {
                    Transfer(CancellationToken.None, moduleId, fileName, address, size);
                    return;
                }
                catch (ServerException) when (i < attempts)
                {
                }
            }
        }

        /// <summary>
        /// Sends a file into the module's flash at address; stops when the token is cancelled. Returns true when sent.
        /// </summary>
        public bool SendFileWithToken(CancellationToken token, int moduleId, string fileName, uint address, int size, bool inBootstrap)
        {
            return Transfer(token, moduleId, fileName, address, size);
        }

        // Open, pages of PageSize bytes with OnSendFileProgress after each, close. A cancel or a handler's exception
        // closes the file on the device and ends the transfer.
        private bool Transfer(CancellationToken token, int moduleId, string fileName, uint address, int size)
        {
            byte[] data = File.ReadAllBytes(fileName);
            if (size >= 0 && size < data.Length)
            {
                Array.Resize(ref data, size);
            }
            Request(WireOp.FileOpen, moduleId, 0, w => { w.Write(address); w.Write((uint)data.Length); }, "File");
            try
            {
                for (int done = 0; done < data.Length;)
                {
                    if (token.IsCancellationRequested)
                    {
                        Abort(moduleId);
                        return false;
                    }
                    int n = Math.Min(PageSize, data.Length - done);
                    int at = done;
                    Request(WireOp.FileData, moduleId, 0, w => { w.Write((uint)at); ArcLinkWire.WriteBytes(w, data.AsSpan(at, n).ToArray()); }, "File");
                    done += n;
                    OnSendFileProgress?.Invoke(100.0 * done / data.Length);
                }
            }
            catch (Exception e) when (!(e is ServerException))
            {
                Abort(moduleId);
                throw;
            }
            Request(WireOp.FileClose, moduleId, 0, null, "File");
            return true;
        }

        private void Abort(int moduleId)
        {
            try
            {
                Action(moduleId, Actions.General.CloseFile);
            }
            catch (Exception)
            {
                // the file may be closed already
            }
        }

        /// <summary>
        /// Sends the bootstrap burst (enter when burst is true, leave otherwise) to all modules but the excluded ones.
        /// </summary>
        public void SendBootstrapBurst(bool burst, List<int> excludedModules)
        {
            var ex = excludedModules ?? new List<int>();
            Request(WireOp.BootstrapBurst, 0, 0, w => { w.Write(burst); w.Write(ex.Count); ex.ForEach(w.Write); });
        }
    }
}
