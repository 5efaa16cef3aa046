// Stand-in for the welder maker's LEAL device library: the connection to a welding system and the ArcLink requests
// the updater sends over it. Requests that need the device are not implemented yet and throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.Threading;
using LEAL.ArcLink;

namespace LEAL
{
    /// <summary>
    /// A connection to a welding system. Attribute and action ids are passed as Attributes.* / Actions.* enums or as
    /// plain numbers (int, ushort, uint).
    /// </summary>
    public abstract class LEAL_Connection
    {
        private const string NotYet = "The LEAL stand-in does not implement this request yet.";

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
        /// Whether the connection to the device is up.
        /// </summary>
        public bool Connected { get; protected set; }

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
        /// Number of reconnect attempts after the connection is lost.
        /// </summary>
        public int AutoReconnectAttempts { get; set; } = 3;

        /// <summary>
        /// Opens the connection.
        /// </summary>
        public virtual void Connect() => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Closes the connection; with graceful false the device is not told.
        /// </summary>
        public virtual void Disconnect(bool graceful = true) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Closes and reopens the connection.
        /// </summary>
        public virtual void ResetConnection() => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Restarts the whole system after the given number of seconds.
        /// </summary>
        public void ResetSystem(int seconds) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Returns the ids of all objects on the bus.
        /// </summary>
        public int[] SearchObjects() => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Returns the first object at or after startObject with the given class, or -1.
        /// </summary>
        public int SearchForObject(int startObject, ObjectClass objectClass) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Whether the object holds the attribute.
        /// </summary>
        public bool AttributeExists(int objectId, object attributeId) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Reads a boolean attribute.
        /// </summary>
        public bool ReadBooleanAttribute(int objectId, object attributeId, bool noRetry = false) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Reads a byte attribute.
        /// </summary>
        public byte ReadByteAttribute(int objectId, object attributeId, bool noRetry = false) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Reads a 16-bit attribute.
        /// </summary>
        public ushort ReadShortAttribute(int objectId, object attributeId, bool noRetry = false) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Reads a 32-bit attribute.
        /// </summary>
        public uint ReadLongAttribute(int objectId, object attributeId, bool noRetry = false) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Reads a string attribute.
        /// </summary>
        public string ReadStringAttribute(int objectId, object attributeId, bool noRetry = false) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Reads an attribute of any type as text.
        /// </summary>
        public string ReadAttribute(int objectId, object attributeId) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Reads the value type of an attribute.
        /// </summary>
        public PropertyType ReadAttributeType(int objectId, object attributeId, bool noRetry) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Reads the storage class of an attribute.
        /// </summary>
        public AttributeEE ReadAttributeEE(int objectId, object attributeId, bool noRetry = false) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Reads size bytes of the object's memory from address.
        /// </summary>
        public byte[] ReadMemory(int objectId, uint address, uint size) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Writes a boolean attribute.
        /// </summary>
        public void WriteBooleanAttribute(int objectId, object attributeId, bool value) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Writes a byte attribute.
        /// </summary>
        public void WriteByteAttribute(int objectId, object attributeId, byte value) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Writes a 32-bit attribute.
        /// </summary>
        public void WriteLongAttribute(int objectId, object attributeId, uint value) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Writes an attribute of any type from text.
        /// </summary>
        public void WriteAttribute(int objectId, object attributeId, string value) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Saves the module's volatile attributes to flash.
        /// </summary>
        public void SaveFlashAttributes(int objectId) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Runs an action on an object and returns its answer.
        /// </summary>
        public byte[] Action(int objectId, object actionId, byte[] data = null) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Reads the flash address and size the module holds for a firmware type.
        /// </summary>
        public void GetFirmwareAddress(int moduleId, FirmwareFileType firmwareType, ref uint address, ref uint size) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Gives the default flash address and size of a firmware type on the module.
        /// </summary>
        public void GetDefaultAddressAndSize(int moduleId, FirmwareFileType firmwareType, ref uint address, ref uint size) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Sends a file into the module's flash at address.
        /// </summary>
        public void SendFile(int moduleId, string fileName, uint address, int size, bool inBootstrap, int attempts) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Sends a file into the module's flash at address; stops when the token is cancelled. Returns true when sent.
        /// </summary>
        public bool SendFileWithToken(CancellationToken token, int moduleId, string fileName, uint address, int size, bool inBootstrap) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Sends the bootstrap burst (enter when burst is true, leave otherwise) to all modules but the excluded ones.
        /// </summary>
        public void SendBootstrapBurst(bool burst, List<int> excludedModules) => throw new NotSupportedException(NotYet);

        /// <summary>
        /// Reports file-transfer progress; a handler's exception stops the transfer.
        /// </summary>
        protected void RaiseSendFileProgress(double percent) => OnSendFileProgress?.Invoke(percent);

        /// <summary>
        /// Reports memory-read progress.
        /// </summary>
        protected void RaiseReadMemoryProgress(double percent) => OnReadMemoryProgress?.Invoke(percent);
    }
}
