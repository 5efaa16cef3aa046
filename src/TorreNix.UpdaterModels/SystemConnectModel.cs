/*
 * Wraps one LEAL connection for firmware updates. Each attribute read and write helper checks the
 * link with CheckSystemConnected and turns library exceptions into a logged false result with a
 * fallback out value. Built on those helpers are module discovery by SSN, bootstrap switching with
 * retries briefly set to zero, firmware address lookup and download, and waits for the bus, a
 * disconnect and a remap. The connection is replaced through SetLEALConnection under
 * lealConnectLock. A monitor task started by StartKeepingConnected calls UpdateConnectionStatus
 * every 100 ms under currentConnectLock, and that call can swap or clear the connection. Flags
 * such as BusAvailable, ResetInProgress and ConnectionStatus raise change notifications so a view
 * can follow a long update.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LEAL;
using LEAL.ArcLink;
using LEAL.LEALObjects;
using SydeRen;
using TorreNix;
using DraveTec;
using DraveTec.BaseClasses;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TorreNix.UpdaterModels
{
    public class SystemConnectModel : ModelBase
    {
        /// <summary>
        /// MAC read from the adapter with GetAdapterMACAddress when an IP connection is assigned.
        /// It is empty when that lookup throws. ResetConnection tries it last, and MACAddressString
        /// exposes it.
        /// </summary>
        protected string _macAddressStr;
        /// <summary>
        /// MAC parsed from the arp tool's output when an IP connection is assigned. It can be null
        /// (no connection yet) or empty (parse failed). ResetConnection tries it second.
        /// </summary>
        protected string _macAddressStrARP;
        protected string _ipAddressStr;

        /// <summary>
        /// Cached object ids, where -1 means not found. The SystemSequencerId and
        /// SystemControllerId getters check these against the module class on every read and
        /// rewrite them, so a value set from outside is only a starting guess.
        /// </summary>
        public int systemSequencerId;
        public int systemControllerId;
        /// <summary>
        /// Created lazily by SystemWeldController and cleared by Close, so the next access builds a
        /// new one.
        /// </summary>
        WeldController systemWeldController;

        /// <summary>
        /// Backing field of LEALConnection. Assign it only through the property, so listeners hear
        /// about the change.
        /// </summary>
        private LEAL_Connection lealConnection;
        /// <summary>
        /// Direction of the last bootstrap request: true for into bootstrap, false for back to
        /// main.
        /// </summary>
        private bool bootstrapCommand;
        private bool resetInProgress;
        private bool mappingInProgress;
        private bool busAvailable;

        /// <summary>
        /// Taken by SetLEALConnection and by GetSystemModules, so a connection swap waits until a
        /// module listing in progress has finished.
        /// </summary>
        object lealConnectLock;
        /// <summary>
        /// Snapshot of Connected taken when a new connection is assigned, and cleared by Close.
        /// AnyModulesInBoot trusts this flag instead of querying the link.
        /// </summary>
        private bool lealConnected;
        /// <summary>
        /// In auto mode, assigning a connection adds a one-second pause, and RestartAllModules
        /// stops after the burst instead of coaxing modules out one by one.
        /// </summary>
        private bool autoProcess;

        /// <summary>
        /// Unlike the other flags, the setter raises a notification even when the value does not
        /// change.
        /// </summary>
        public bool BootstrapCommand
        {
            get
            {
                return bootstrapCommand;
            }
            private set
            {
                bootstrapCommand = value;
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// True only while ResetConnection runs. The setter notifies only on an actual change.
        /// </summary>
        public bool ResetInProgress
        {
            get
            {
                return resetInProgress;
            }
            private set
            {
                if(resetInProgress != value)
                {
                    resetInProgress = value;
                    RaisePropertyChanged();
                }
            }
        }

        private string _connectionStatus;

        /// <summary>
        /// Publicly settable. It notifies listeners only when the value changes.
        /// </summary>
        public bool MappingInProgress
        {
            get { return mappingInProgress; }
            set
            {
                if(mappingInProgress != value)
                {
                    mappingInProgress = value;
                    RaisePropertyChanged();
                }
            }
        }

        public delegate void ExtendedBuildModules(List<LEALModule> moduleList);

        /// <summary>
        /// Set by WaitForBusAvailable and WaitForSystemConnectedAndBusAvailable. A repeated value
        /// raises no notification.
        /// </summary>
        public bool BusAvailable
        {
            get { return busAvailable; }
            private set
            {
                if(busAvailable == value)
                {
                    return;
                }
                busAvailable = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Recovers in two stages. First the library's own reset runs. If an IP connection is still
        /// down, it reconnects by MAC, preferring the connection's MAC, then the ARP MAC, then the
        /// adapter MAC. Exceptions from both stages are logged and not rethrown.
        /// </summary>
        public void ResetConnection()
        {
            PrivitixLogger.Debug("SystemConnectModel.ResetConnection");
            if(LEALConnection == null)
            {
                PrivitixLogger.Warn("LEAL Read", "ResetConnection failed due to null leal connection");
                return;
            }
            // Capture current state for diagnostic context
            string preConnectAddress = LEALConnection?.Address;
            bool preConnectStatus = LEALConnection?.Connected ?? false;
            PrivitixLogger.Info("System Connect", $"ResetConnection starting: currentIP={preConnectAddress}, " +
                $"connected={preConnectStatus}");
            try
            {
                PrivitixLogger.Info("System Connect", $"Resetting the connection");
                // Raised before the reset call and lowered at the end, so a bound view sees the
                // whole recovery as one busy period.
                ResetInProgress = true;
                LEALConnection?.ResetConnection();
                PrivitixLogger.Debug("System Connect", $"ResetConnection completed: newConnected={LEALConnection?.Connected}");
            }
            catch(Exception ex)
            {
                PrivitixLogger.Exception("System Connect", $"ResetConnection caused an exception. ", ex);
            }
            // Serial links get only the library reset. MAC recovery is only possible for IP
            // connections.
            if(!LEALConnection.Connected && LEALConnection is LEAL_IpConnection cnx)
            {
                PrivitixLogger.Warn("System Connect", $"Not connected after ResetConnection, attempting MAC-based reconnect. " +
                    $"cnx.MacAddress={cnx.MacAddress}, ARP={_macAddressStrARP}, Attr={_macAddressStr}");
                try
                {
                    // Fallback order: the MAC the connection already knows, then the ARP table
                    // entry, then the adapter attribute. When all three are empty, an error is
                    // logged and nothing is tried.
                    if(!string.IsNullOrEmpty(cnx.MacAddress))
                    {
                        PrivitixLogger.Info("System Connect", $"Find connection using MAC address {cnx.MacAddress}");
                        cnx.ResetConnectionByMAC();
                        PrivitixLogger.Debug("System Connect", $"ResetConnectionByMAC(cnx.MacAddress) completed: " +
                            $"connected={cnx.Connected}, address={cnx.Address}");
                    }
                    else if(!string.IsNullOrEmpty(_macAddressStrARP))
                    {
                        PrivitixLogger.Info("System Connect", $"Find connection using ARP MAC address {_macAddressStrARP}");
                        cnx.ResetConnectionByMAC(_macAddressStrARP);
                        PrivitixLogger.Debug("System Connect", $"ResetConnectionByMAC(ARP) completed: " +
                            $"connected={cnx.Connected}, address={cnx.Address}");
                    }
                    else if(!string.IsNullOrEmpty(_macAddressStr))
                    {
                        PrivitixLogger.Info("System Connect", $"Find connection using attribute MAC address {_macAddressStr}");
                        cnx.ResetConnectionByMAC(_macAddressStr);
                        PrivitixLogger.Debug("System Connect", $"ResetConnectionByMAC(Attr) completed: " +
                            $"connected={cnx.Connected}, address={cnx.Address}");
                    }
                    else
                    {
                        PrivitixLogger.Error("System Connect", $"No MAC address available for ResetConnectionByMAC.");
                    }
                }
                catch(Exception ex)
                {
                    PrivitixLogger.Exception("System Connect", $"ResetConnectionByMAC() caused an exception. ", ex);
                }
                // Checked only inside the MAC branch, so an address change made by the plain
                // library reset raises no notification. "SystemIPAddressChanged" is a
                // pseudo-property name that listeners filter on.
                if(preConnectAddress != LEALConnection?.Address)
                {
                    RaisePropertyChanged("SystemIPAddressChanged");
                    PrivitixLogger.Info("System Connect", $"IP Address changed: " +
                                                           $"{_ipAddressStr}");
                }
            }
            PrivitixLogger.Debug("System Connect", $"Reset connection complete.");
            ResetInProgress = false;
        }

        public Task ResetConnectionAsync()
        {
            // Runs on the thread pool with the monitor's token. If that token is already
            // cancelled, the task is cancelled without running. Before StartKeepingConnected is
            // called the token is the default, which never cancels.
            return Task.Run(ResetConnection, keepConnectedToken);
        }

        /// <summary>
        /// Returns every object id the connection reports. On any failure it returns an empty
        /// array, never null.
        /// </summary>
        public bool SearchObjects(out int[] objList)
        {
            if(!CheckSystemConnected())
            {
                PrivitixLogger.Warn("LEAL Read", $"SearchObjects failed due to connection problem");
                objList = new int[0];
                return false;
            }

            try
            {
                objList = LEALConnection.SearchObjects();
                return true;
            }
            catch(Exception ex)
            {
                PrivitixLogger.Exception("LEAL Read", $"SearchObjects caused an exception: ", ex);
            }
            objList = new int[0];
            return false;
        }

        /// <summary>
        /// False means either that the attribute is absent or that the question could not be asked;
        /// callers cannot tell which.
        /// </summary>
        public bool AttributeExists(int objectId, object attributeId)
        {
            if(!CheckSystemConnected())
            {
                PrivitixLogger.Warn("LEAL Read", $"AttributeExists object {objectId} attribute {attributeId} failed due to connection problem");
                return false;
            }

            try
            {
                if(LEALConnection.AttributeExists(objectId, attributeId))
                {
                    return true;
                }
            }
            catch(Exception ex)
            {
                PrivitixLogger.Exception("LEAL Read", $"AttributeExists object {objectId} attribute {attributeId} caused an exception: ", ex);
            }

            return false;
        }

        /// <summary>
        /// Model for the typed read helpers: check the connection, call the library, and on failure
        /// return false with a fallback value. The log flag only silences the exception entry; the
        /// connection warning is always written.
        /// </summary>
        public bool ReadBooleanAttribute(int objectId, object attributeId, out bool boolValue, bool log = true)
        {
            if(!CheckSystemConnected())
            {
                PrivitixLogger.Warn("LEAL Read", $"ReadBooleanAttribute object {objectId} attribute {attributeId} failed due to connection problem");
                // As after an exception, a failed read gives false.
                boolValue = false;
                return false;
            }

            try
            {
                boolValue = LEALConnection.ReadBooleanAttribute(objectId, attributeId);
                return true;
            }
            catch(Exception ex)
            {
                if(log)
                {
                    PrivitixLogger.Exception("LEAL Read", $"ReadBooleanAttribute object {objectId} attribute {attributeId} caused an exception: ", ex);
                }
            }
            boolValue = false;
            return false;
        }
        /// <summary>
        /// Returns false with 0x00 when not connected and 0xFF after an exception.
        /// </summary>
        public bool ReadByteAttribute(int objectId, object attributeId, out byte byteValue, bool log = true)
        {
            if(!CheckSystemConnected())
            {
                PrivitixLogger.Warn("LEAL Read", $"ReadByteAttribute object {objectId} attribute {attributeId} failed due to connection problem");
                byteValue = 0x00;
                return false;
            }

            try
            {
                byteValue = LEALConnection.ReadByteAttribute(objectId, attributeId, true);
                return true;
            }
            catch(Exception ex)
            {
                if(log)
                {
                    PrivitixLogger.Exception("LEAL Read", $"ReadByteAttribute object {objectId} attribute {attributeId} caused an exception: ", ex);
                }
            }
            // 0xFF after an exception versus 0x00 when not connected; check the return value.
            byteValue = 0xFF;
            return false;
        }
        public bool ReadShortAttribute(int objectId, object attributeId, out UInt16 uint16Value, bool log = true)
        {
            if(!CheckSystemConnected())
            {
                PrivitixLogger.Warn("LEAL Read", $"ReadShortAttribute object {objectId} attribute {attributeId} failed due to connection problem");
                uint16Value = 0x0000;
                return false;
            }

            try
            {
                uint16Value = LEALConnection.ReadShortAttribute(objectId, attributeId, true);
                return true;
            }
            catch(Exception ex)
            {
                if(log)
                {
                    PrivitixLogger.Exception("LEAL Read", $"ReadShortAttribute object {objectId} attribute {attributeId} caused an exception: ", ex);
                }
            }

            // Failure values differ by path: a connection failure yields 0 while an exception
            // yields 0x8FFF, so callers must use the return value rather than the out value.
            uint16Value = 0x8FFF;
            return false;
        }

        /// <summary>
        /// Callers such as GetALXTIPAddress ignore the return value and use the out value directly,
        /// so they see 0 when not connected and 0x8FFF after an exception.
        /// </summary>
        public bool ReadLongAttribute(int objectId, object attributeId, out UInt32 uint32Value, bool log = true)
        {
            if(!CheckSystemConnected())
            {
                PrivitixLogger.Warn("LEAL Read", $"ReadLongAttribute object {objectId} attribute {attributeId} failed due to connection problem");
                uint32Value = 0x00000000;
                return false;
            }

            try
            {
                uint32Value = LEALConnection.ReadLongAttribute(objectId, attributeId, true);
                return true;
            }
            catch(Exception ex)
            {
                if(log)
                {
                    PrivitixLogger.Exception("LEAL Read", $"ReadLongAttribute object {objectId} attribute {attributeId} caused an exception: ", ex);
                }
                // A missing attribute with this exact message is treated as a successful read of
                // 201 rather than a failure; the match is on the full message text, so any change
                // in wording disables it.
                if(ex.Message.Equals("The specified attribute was not found (Obj: 1, Service: Read, Property: Value, ID: 30831, ALError: AttributeNotFound)"))
                {
                    uint32Value = 201;
                    return true;
                }
            }

            uint32Value = 0x8FFF;
            return false;
        }
        /// <summary>
        /// Yields an empty string on both failure paths, so an empty result with true is a real
        /// empty attribute.
        /// </summary>
        public bool ReadStringAttribute(int objectId, object attributeId, out string stringValue, bool log = true)
        {
            if(!CheckSystemConnected())
            {
                PrivitixLogger.Warn("LEAL Read", $"ReadStringAttribute object {objectId} attribute {attributeId} failed due to connection problem");
                stringValue = string.Empty;
                return false;
            }

            try
            {
                stringValue = LEALConnection.ReadStringAttribute(objectId, attributeId);
                return true;
            }
            catch(Exception ex)
            {
                if(log)
                {
                    PrivitixLogger.Exception("LEAL Read", $"ReadStringAttribute object {objectId} attribute {attributeId} caused an exception: ", ex);
                }
            }
            stringValue = string.Empty;
            return false;
        }

        /// <summary>
        /// Has no log switch; every exception is logged. The result is an empty array on failure.
        /// </summary>
        public bool ReadMemory(int objectId, UInt32 address, UInt32 size, out byte[] byteArray)
        {
            if(!CheckSystemConnected())
            {
                PrivitixLogger.Warn("LEAL Read", $"ReadMemory object {objectId} address {address} failed due to connection problem");
                byteArray = new byte[0];
                return false;
            }

            try
            {
                byteArray = LEALConnection.ReadMemory(objectId, address, size);
                return true;
            }
            catch(Exception ex)
            {
                PrivitixLogger.Exception("LEAL Read", $"ReadMemory object {objectId} address {address} caused an exception: ", ex);
            }

            byteArray = new byte[0];
            return false;
        }
        /// <summary>
        /// Returns the attribute as a string, whatever its type, using the library's formatting.
        /// </summary>
        public bool ReadAttribute(int objectId, object attributeId, out string stringValue, bool log = true)
        {
            if(!CheckSystemConnected())
            {
                PrivitixLogger.Warn("LEAL Read", $"ReadAttribute object {objectId} attribute {attributeId} failed due to connection problem");
                stringValue = string.Empty;
                return false;
            }

            try
            {
                stringValue = LEALConnection.ReadAttribute(objectId, attributeId);
                return true;
            }
            catch(Exception ex)
            {
                if(log)
                {
                    PrivitixLogger.Exception("LEAL Read", $"ReadAttribute object {objectId} attribute {attributeId} caused an exception: ", ex);
                }
                stringValue = string.Empty;
            }
            return false;
        }

        /// <summary>
        /// PropertyType.None marks failure on both paths.
        /// </summary>
        public bool ReadAttributeType(int objectId, object attributeId, out PropertyType attrPropertyType, bool log = true)
        {
            if(!CheckSystemConnected())
            {
                PrivitixLogger.Warn("LEAL Read", $"ReadAttributeType object {objectId} attribute {attributeId} failed due to connection problem");
                attrPropertyType = PropertyType.None;
                return false;
            }

            try
            {
                attrPropertyType = LEALConnection.ReadAttributeType(objectId, attributeId, true);
                return true;
            }
            catch(Exception ex)
            {
                if(log)
                {
                    PrivitixLogger.Exception("LEAL Read", $"ReadAttributeType object {objectId} attribute {attributeId} caused an exception: ", ex);
                }
                attrPropertyType = PropertyType.None;
            }

            return false;
        }

        /// <summary>
        /// The write helpers report only success or failure; nothing is read back to confirm the
        /// value.
        /// </summary>
        public bool WriteBooleanAttribute(int objectId, object attributeId, bool boolValue, bool log = true)
        {
            if(!CheckSystemConnected())
            {
                PrivitixLogger.Warn("LEAL Read", $"WriteBooleanAttribute object {objectId} attribute {attributeId} failed due to connection problem");
                return false;
            }

            try
            {
                LEALConnection.WriteBooleanAttribute(objectId, attributeId, boolValue);
                return true;
            }
            catch(Exception ex)
            {
                if(log)
                {
                    PrivitixLogger.Exception("LEAL Write", $"WriteBooleanAttribute object {objectId} attribute {attributeId} caused an exception: ", ex);
                }
            }
            return false;
        }
        /// <summary>
        /// Writes a 32-bit value with the same connection check and exception handling as
        /// WriteBooleanAttribute.
        /// </summary>
        public bool WriteLongAttribute(int objectId, object attributeId, UInt32 value, bool log = true)
        {
            if(!CheckSystemConnected())
            {
                PrivitixLogger.Warn("LEAL Read", $"WriteLongAttribute object {objectId} attribute {attributeId} failed due to connection problem");
                return false;
            }

            try
            {
                LEALConnection.WriteLongAttribute(objectId, attributeId, value);
                return true;
            }
            catch(Exception ex)
            {
                if(log)
                {
                    PrivitixLogger.Exception("LEAL Write", $"WriteLongAttribute object {objectId} attribute {attributeId} caused an exception: ", ex);
                }
            }
            return false;
        }

        /// <summary>
        /// Writes an attribute from its string form. The write only runs after the ReadAttributeEE
        /// call succeeds.
        /// </summary>
        public bool WriteAttribute(int objectId, object attributeId, string strValue, bool log = true)
        {
            if(!CheckSystemConnected())
            {
                PrivitixLogger.Warn("LEAL Read", $"WriteAttribute object {objectId} attribute {attributeId} failed due to connection problem");
                return false;
            }

            try
            {
                // The AttributeEE read result is not used, but a throw here still aborts the write
                // and makes the method return false.
                AttributeEE attrEE = LEALConnection.ReadAttributeEE(objectId, attributeId, false);
                LEALConnection.WriteAttribute(objectId, attributeId, strValue);
                return true;
            }
            catch(Exception ex)
            {
                if(log)
                {
                    PrivitixLogger.Exception("LEAL Write", $"WriteAttribute object {objectId} attribute {attributeId} caused an exception: ", ex);
                }
            }
            return false;
        }

        /// <summary>
        /// On a connection failure the ref values are left exactly as the caller passed them, so
        /// callers should seed them with a sentinel, as UpdateAddressAndSize does.
        /// </summary>
        public bool GetFirmwareAddress(int moduleId, FirmwareFileType firmwareType, ref uint address, ref uint size, bool log = true)
        {
            if(!CheckSystemConnected())
            {
                PrivitixLogger.Warn("LEAL Read", $"GetFirmwareAddress module {moduleId} firmwareType {firmwareType} failed due to connection problem");
                return false;
            }

            try
            {
                LEALConnection.GetFirmwareAddress(moduleId, firmwareType, ref address, ref size);
                return true;
            }
            catch(Exception ex)
            {
                if(log)
                {
                    PrivitixLogger.Exception("LEAL Write", $"GetFirmwareAddress object  firmwareType {firmwareType} caused an exception: ", ex);
                }
            }
            return false;
        }

        /// <summary>
        /// Does nothing when the module has no Heartbeat_Disable attribute or when its current
        /// state cannot be read. Example: with enable=true and isDisabled=true, the values match,
        /// so false is written; with enable=true and isDisabled=false, the heartbeat is already on
        /// and nothing is written.
        /// </summary>
        public void SetModuleHeartBeatEnabled(int moduleId, bool enable)
        {
            try
            {
                if(!AttributeExists(moduleId, Attributes.General.Heartbeat_Disable))
                {
                    return;
                }
                // The write only happens when the current state differs from the requested one;
                // the flag is inverted because the attribute stores "disabled", so enable=true
                // means writing false.
                if(ReadBooleanAttribute(moduleId, Attributes.General.Heartbeat_Disable, out bool isDisabled) && enable == isDisabled)
                {
                    WriteBooleanAttribute(moduleId, Attributes.General.Heartbeat_Disable, !enable);

                    // The re-read after the pause decides only which log line is written; the
                    // method returns nothing either way.
                    Thread.Sleep(500); // this seems to need a little time to stick
                    // Success means the re-read disagrees with enable. For example, with
                    // enable=true a read of isDisabled=false confirms the heartbeat is on.
                    if(ReadBooleanAttribute(moduleId, Attributes.General.Heartbeat_Disable, out isDisabled) && isDisabled != enable)
                    {
                        PrivitixLogger.Info("System Connect", $"Module {moduleId} heartbeat set to {(enable ? "enabled" : "disabled")}");
                    }
                    else
                    {
                        PrivitixLogger.Info("System Connect", $"Module {moduleId} failed to set the heartbeat to {(enable ? "enabled" : "disabled")}");
                    }
                }
            }
            catch(Exception ex)
            {
                PrivitixLogger.Info("System Update", $"Failed to enable/disable heartbeat, error=" + ex.Message);
            }
        }

        /// <summary>
        /// The log flag is false, so probing a module that is restarting leaves no exception
        /// entries.
        /// </summary>
        public bool ModuleInBootstrap(int moduleId)
        {
            // If the read fails the out value is false, so an unreadable module is reported as not
            // in bootstrap.
            ReadBooleanAttribute(moduleId, Attributes.General.In_bootstrap, out bool inBootstrap, false);
            PrivitixLogger.Debug("SystemConnect", "Module is " + (inBootstrap ? string.Empty : "not") + " in bootstrap.");
            return inBootstrap;
        }

        /// <summary>
        /// BootstrapCommand is raised before the write, so listeners learn the direction before the
        /// module goes silent. The wait time is set by waitSeconds and can be cut short by
        /// cancelToken.
        /// </summary>
        public void SetModuleBootstrapWithWait(int moduleId, bool toBoot, CancellationToken cancelToken, int waitSeconds = 120)
        {
            // Nothing is sent when the module already appears to be in the requested mode, which
            // includes the case where its mode cannot be read and toBoot is false.
            if(toBoot != ModuleInBootstrap(moduleId))
            {
                BootstrapCommand = toBoot;
                // Retries are turned off for the mode switch because the module drops off the bus
                // while restarting, so a retried write would only stall; the saved count is
                // restored right after.
                int retrySave = LEALConnection.Retries;
                LEALConnection.Retries = 0;
                PrivitixLogger.Info("SetModuleBootstrapWithWait", $"Module {moduleId} is changing to {(toBoot ? "Bootstrap" : "Main")}");

                // Exceptions from this write are swallowed and it reports success, since a module
                // that restarts into the new mode may never acknowledge the write.
                SetModuleBootstrap(moduleId, Attributes.General.In_bootstrap, toBoot, false);

                LEALConnection.Retries = retrySave;
                PrivitixLogger.Debug("SetModuleBootstrapWithWait", $"Waiting {waitSeconds} seconds.");

                // Wait until the module switches boot modes
                int delay = 500;
                // The default of 120 seconds gives 120000 ms, which at 500 ms per pass is at most
                // 240 polls. Cancellation is checked only after a successful read.
                int waitms = 1000 * waitSeconds;
                Stopwatch sw = new Stopwatch();
                sw.Restart();

                try
                {
                    // The loop never exits on reaching the requested mode; it runs until a read
                    // fails, the token is cancelled or waitSeconds elapses, polling every 500 ms.
                    while(sw.ElapsedMilliseconds < waitms)
                    {
                        PrivitixLogger.Info("SetModuleBootstrapWithWait", "Try again...");
                        // A failed read usually means the module has dropped off the bus to
                        // restart, and that ends the wait.
                        if(ReadBooleanAttribute(moduleId, Attributes.General.In_bootstrap, out bool inBoot, false))
                        {
                            PrivitixLogger.Info("SetModuleBootstrapWithWait", $"Module={moduleId}: toboot={toBoot}, inboot={inBoot}");
                        }
                        else
                        {
                            PrivitixLogger.Info("SetModuleBootstrapWithWait", $"Unable to read bootstrap, assume resetting?");
                            break;
                        }
                        if(cancelToken.IsCancellationRequested)
                        {
                            PrivitixLogger.Info("SetModuleBootstrapWithWait", $"Cancelled!");
                            break;
                        }
                        Thread.Sleep(delay);
                    }
                }
                catch(Exception ex)
                {
                    PrivitixLogger.Exception("SetModuleBootstrapWithWait", $"Error!", ex);
                }
            }
        }
        /// <summary>
        /// Same switch as SetModuleBootstrapWithWait, but with a fixed one-second pause instead of
        /// polling. RestartAllModules does its own polling around it.
        /// </summary>
        public void SetModuleBootstrap(int moduleId, bool toBoot)
        {
            if(toBoot != ModuleInBootstrap(moduleId))
            {
                BootstrapCommand = toBoot;
                // The saved retry count is always restored, because the four-argument
                // SetModuleBootstrap catches its own exceptions.
                int retrySave = LEALConnection.Retries;
                LEALConnection.Retries = 0;
                PrivitixLogger.Info("System Connect", $"Module {moduleId} is changing to {(toBoot ? "Bootstrap" : "Main")}");

                SetModuleBootstrap(moduleId, Attributes.General.In_bootstrap, toBoot, false);

                LEALConnection.Retries = retrySave;

                // Give the module a second to switch boot modes
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Unlike WriteBooleanAttribute, this returns true even when the write throws; it only
        /// returns false when there is no connection.
        /// </summary>
        public bool SetModuleBootstrap(int objectId, object attributeId, bool boolValue, bool log = true)
        {
            if(!CheckSystemConnected())
            {
                PrivitixLogger.Warn("LEAL Read", $"WriteBooleanAttribute object {objectId} attribute {attributeId} failed due to connection problem");
                return false;
            }

            try
            {
                LEALConnection.WriteBooleanAttribute(objectId, attributeId, boolValue);
            }
            catch(Exception)
            {
            }
            return true;
        }

        public void SetProgramImage(int moduleId)
        {
            // Retries are disabled for this write, as for the bootstrap switch, and restored
            // afterwards; the write's result is not checked.
            int retrySave = LEALConnection.Retries;
            LEALConnection.Retries = 0;
            PrivitixLogger.Info("System Connect", $"Module {moduleId} is setting the ProgramImage");

            // The log flag is false, so a failing write leaves no exception entry. The result is
            // not checked.
            WriteBooleanAttribute(moduleId, Attributes.General.ProgramImage, true, false);
            LEALConnection.Retries = retrySave;
        }

        /// <summary>
        /// Returns true and stores whatever address and size the library reported. It returns false
        /// after resetting the firmware to the sentinel.
        /// </summary>
        public bool UpdateAddressAndSize(int moduleId, PrivitixFirmware firmware)
        {
            if(!CheckSystemConnected())
            {
                PrivitixLogger.Error("System Connect", $"UpdateAddressAndSize() failed due to no connection");
                return false;
            }
            try
            {
                // Both values start at the sentinel so that a call leaving them untouched records
                // the firmware as absent.
                uint address = PrivitixFirmware.NonExistAddressAndSize;
                uint size = PrivitixFirmware.NonExistAddressAndSize;

                LEALConnection.GetFirmwareAddress(moduleId, firmware.FirmwareFileType, ref address, ref size);
                firmware.UpdateAddressAndSize(address, size);
                return true;
            }
            catch(Exception ex)
            {
                // On failure the firmware is reset to the sentinel so stale address and size from
                // an earlier module are not reused.
                firmware.UpdateAddressAndSize(PrivitixFirmware.NonExistAddressAndSize, PrivitixFirmware.NonExistAddressAndSize);
                PrivitixLogger.Exception("System Connect", $"UpdateAddressAndSize() caused an exception: ", ex);
            }
            return false;
        }

        /// <summary>
        /// Reads FirmwareHeaderSize bytes from the module's memory at the caller-supplied address
        /// and lets the firmware object parse them. Both failure paths set the size to 0 before
        /// returning false.
        /// </summary>
        public bool ReadDeviceFirmwareParams(int moduleId, PrivitixFirmware firmware, uint address)
        {
            if(!CheckSystemConnected())
            {
                PrivitixLogger.Error("System Connect", $"ReadDeviceFirmwareParams() failed due to no connection");
                // A size of 0 marks the firmware parameters as unreadable for the caller.
                firmware.SetSize(0);
                return false;
            }
            try
            {
                byte[] headerArray = LEALConnection.ReadMemory(moduleId, address, (uint)firmware.FirmwareHeaderSize);
                firmware.SetDeviceFirmwareParams(headerArray);
            }
            catch(Exception ex)
            {
                PrivitixLogger.Error("System Connect", $"_lealConnection.Disconnect() caused an exception " + ex.Message);
                firmware.SetSize(0);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Blocking download with no cancellation. On a serial link the timeout is doubled for the
        /// transfer, for example 5000 becoming 10000, and is set back to 5000 in finally.
        /// </summary>
        public bool DownloadToTargetModule(int moduleId, PrivitixFirmware firmware)
        {
            if(!CheckSystemConnected())
            {
                PrivitixLogger.Error("System Connect", $"DownloadToTargetModule() did not start due to no connection");
                return false;
            }
            // The timeout is captured before doubling so the finally block restores the exact
            // prior value even if SendFile throws.
            var saveTimeout = LEALConnection.Timeout;
            try
            {
                if(IsSerialConnection)
                {
                    // Temporarily increase the timeout during a serial transfer
                    LEALConnection.Timeout *= 2;
                }
                LEALConnection.SendFile(moduleId, firmware.FileName, firmware.Address, -1, false, 1);
                return true;
            }
            catch(Exception ex)
            {
                PrivitixLogger.Error("System Connect", $"DownloadToTargetModule() failed due to exception: " + ex.Message);
            }
            finally
            {
                LEALConnection.Timeout = saveTimeout;
            }
            return false;
        }

        /// <summary>
        /// Returns the library's own result. An ArcLinkError with the Busy code can still count as
        /// success if RetryCloseFile manages to close the file.
        /// </summary>
        public bool DownloadToTargetModuleWithToken(int moduleId, PrivitixFirmware firmware, CancellationToken cancelToken)
        {
            PrivitixLogger.Debug("System Connect", "DownloadToTargetModuleWithToken()");
            if(!CheckSystemConnected())
            {
                PrivitixLogger.Error("System Connect", $"DownloadToTargetModuleWithToken() did not start due to no connection");
                return false;
            }
            var saveTimeout = LEALConnection.Timeout;
            try
            {
                if(IsSerialConnection)
                {
                    // Temporarily increase the timeout during a serial transfer
                    LEALConnection.Timeout *= 2;
                }

                return LEALConnection.SendFileWithToken(cancelToken, moduleId, firmware.FileName, firmware.Address, -1, false);
            }
            catch(ArcLinkError alex)
            {
                PrivitixLogger.Exception("System Connect", $"DownloadToTargetModuleWithToken: ", alex);
                // A Busy error is treated as a file left open on the module; if closing it
                // succeeds the download is reported as successful.
                if(alex.ALID == (int)AlertCode.Busy)
                {
                    if(RetryCloseFile(moduleId))
                    {
                        return true;
                    }
                }
            }
            catch(Exception ex)
            {
                PrivitixLogger.Exception("System Connect", $"DownloadToTargetModuleWithToken() failed due to exception: ", ex);
            }
            finally
            {
                // Runs on every path, including a successful return, so the cancel entry is logged
                // whenever the token was cancelled by the end.
                if(cancelToken.IsCancellationRequested)
                {
                    PrivitixLogger.Info("System Connect", "DownloadToTargetModuleWithToken() has been cancelled.");
                }
                LEALConnection.Timeout = saveTimeout;
            }
            return false;
        }

        public Task<bool> DownloadToTargetModuleAsync(int moduleId, PrivitixFirmware firmware, CancellationToken cancelToken)
        {
            // The token is also passed to Task.Run, so an already-cancelled token gives a
            // cancelled task instead of false, and awaiting it throws.
            return Task.Run(() => DownloadToTargetModuleWithToken(moduleId, firmware, cancelToken), cancelToken);
        }

        /// <summary>
        /// Tries up to retries times, 500 ms apart; a module that reports the file object not
        /// running counts as closed.
        /// </summary>
        private bool RetryCloseFile(int objectId, int retries = 3)
        {
            int i = 0;
            // With retries=3 the test passes for i=0, 1 and 2, giving three attempts. The sleep
            // also follows the last failed attempt, so the worst case is about 1.5 s plus the call
            // times.
            while(i++ < retries)
            {
                try
                {
                    LEALConnection.Action(objectId, Actions.General.CloseFile);
                    PrivitixLogger.Info("System Connect", "RetryCloseFile succeeded");
                    return true;
                }
                catch(ArcLinkError alex)
                {
                    if((int)alex.error == (int)AlertCode.ObjNotRunning)
                    {
                        PrivitixLogger.Info("System Connect", "RetryCloseFile: file not open. " + alex.Message);
                        return true;
                    }
                    PrivitixLogger.Error("System Connect", "RetryCloseFile: " + alex.Message);
                }
                Thread.Sleep(500);
            }
            return false;
        }

        /// <summary>
        /// SearchObjects is called on the library directly, so its exceptions reach the caller,
        /// unlike the wrapped helpers. Example: objects 0, 1, 2 with SSNs 10, 10, 20 give a count
        /// of 2. An object whose SSN read fails is skipped.
        /// </summary>
        public int GetNumberOfModules(bool waitForBus = true)
        {
            // The bus won't be available on a standalone board (embedded control board).
            bool isStandaloneBoard = false;
            try
            {
                isStandaloneBoard = IsStandaloneBoard();
            }
            catch(Exception ex)
            {
                PrivitixLogger.Exception("GetNumberOfModules", "IsStandaloneBoard() failed due to exception: ", ex);
            }
            // Standalone boards never report the bus, so waiting would just time out; the wait is
            // also skipped on request, such as while polling during remap.
            if(!isStandaloneBoard && waitForBus)
            {
                // Returns 0 when the bus never comes up, which callers comparing counts treat as
                // no modules found.
                if(!WaitForBusAvailable(25))
                {
                    return 0;
                }
            }

            // Modules are counted by changes in SSN across consecutive objects, so this assumes
            // objects of one module are listed together; a repeated SSN that is not adjacent is
            // counted again.
            int[] objList = LEALConnection.SearchObjects();
            UInt16 lastSSN = 0;
            int moduleCount = 0;
            foreach(int oId in objList)
            {
                if(ReadShortAttribute(oId, Attributes.General.SSN, out UInt16 ssn))
                {
                    if(ssn != lastSSN)
                    {
                        lastSSN = ssn;
                        moduleCount++;
                    }
                }
            }

            return moduleCount;
        }

        /// <summary>
        /// Calls the library directly. Its exceptions propagate to GetNumberOfModules, which logs
        /// them and treats the board as not standalone, so the bus wait still happens.
        /// </summary>
        private bool IsStandaloneBoard()
        {
            // Object 0 is a standalone board when its class is known and is not the UI control
            // board; 0xFFFF and None both count as not standalone.
            var moduleClass = (ObjectClass)LEALConnection.ReadShortAttribute(0, (ushort)Attributes.General.Class);

            if(0xFFFF != (int)moduleClass && ObjectClass.None != moduleClass && ObjectClass.UI_Control_Board != moduleClass)
            {
                return true;
            }
            return false;
        }

        private bool IsBootstrapControlBoard()
        {
            // A class of 0xFFFF on object 0 is the precondition for checking bootstrap; any other
            // class returns false without reading In_bootstrap.
            if(LEALConnection.ReadShortAttribute(0, Attributes.General.Class, true) != 0xFFFF)
            {
                return false;
            }
            return ModuleInBootstrap(0);
        }

        /// <summary>
        /// Calls the library directly, so a failed read throws instead of returning false.
        /// </summary>
        public bool IsBusAvailable()
        {
            return LEALConnection.ReadBooleanAttribute(0, Attributes.General.Bus_available);
        }

        /// <summary>
        /// Takes no token. Only CancelUpdateToken, checked inside WaitForBusAvailable, can end it
        /// early.
        /// </summary>
        public Task<bool> WaitForBusAvailableAsync(int secondsToWait = 25)
        {
            return Task.Run(() => {
                return WaitForBusAvailable(secondsToWait);
            });
        }

        /// <summary>
        /// Starts by forcing BusAvailable to false so the loop always polls at least once; one read
        /// plus up to a one-second pause per pass, so about secondsToWait+2 passes before giving
        /// up.
        /// </summary>
        public bool WaitForBusAvailable(int secondsToWait = 25)
        {
            PrivitixLogger.Debug("WaitForBusAvailable");
            int i = 0;
            // Setting false first notifies listeners that the bus is lost if it was previously
            // reported available.
            BusAvailable = false;
            while(!BusAvailable)
            {
                PrivitixLogger.Debug("WaitForBusAvailable", $"{i}...");
                // Shows the pass number against the limit, for example "waiting for bus (3/25)".
                ConnectionStatus = $"{LEALConnection?.Address} ({LEALConnection?.ComPortName}) - waiting for bus ({i}/{secondsToWait})";
                // Cancellation leaves the loop with BusAvailable still false, so the status ends
                // as "bus not ready".
                if(CancelUpdateToken.IsCancellationRequested)
                {
                    break;
                }
                try
                {
                    // Only ArcLinkError and ApplicationException are treated as "bus not ready".
                    // Any other exception leaves the method, or faults the task from
                    // WaitForBusAvailableAsync.
                    BusAvailable = LEALConnection.ReadBooleanAttribute(0, Attributes.General.Bus_available);
                }
                catch(ArcLinkError)
                {
                    BusAvailable = false;
                }
                catch(ApplicationException)
                {
                    BusAvailable = false;
                }
                if(!BusAvailable)
                {
                    Thread.Sleep(1000);
                }
                if(i++ > secondsToWait)
                {
                    break;
                }
            }
            if(BusAvailable)
            {
                ConnectionStatus = LEALConnection?.Address + " (" + LEALConnection?.ComPortName + ")";
            }
            else
            {
                ConnectionStatus = LEALConnection?.Address + " (" + LEALConnection?.ComPortName + ") - bus not ready";
            }
            PrivitixLogger.Debug("WaitForBusAvailable: Bus is " + (busAvailable ? "ready" : "not ready"));
            return busAvailable;
        }

        /// <summary>
        /// Returns the module id for the first WiFi control object found, or null when there is
        /// none or a lookup throws.
        /// </summary>
        public int? GetWifiModule()
        {
            int? moduleId = null;
            try
            {
                // The module id is the found object id minus its embedded object number, e.g.
                // object 7 with embedded number 2 gives module 5; failures yield null.
                int objId = LEALConnection.SearchForObject(1, ObjectClass.WiFi_Control_Module);
                if(objId > 0)
                {
                    moduleId = objId - LEALConnection.ReadByteAttribute(objId, Attributes.General.EmbeddedObjectNumber);
                }
            }
            catch(Exception)
            {
            }

            return moduleId;
        }
        /// <summary>
        /// Same lookup as GetWifiModule, for the PFC class.
        /// </summary>
        public int? GetPFCModule()
        {
            int? moduleId = null;
            try
            {
                int objId = LEALConnection.SearchForObject(1, ObjectClass.PFC);
                if(objId > 0)
                {
                    moduleId = objId - LEALConnection.ReadByteAttribute(objId, Attributes.General.EmbeddedObjectNumber);
                }
            }
            catch(Exception)
            {
            }

            return moduleId;
        }
        /// <summary>
        /// Same lookup as GetWifiModule, for the automation interface controller class.
        /// </summary>
        public int? GetAutomationInterfaceControllerModule()
        {
            int? moduleId = null;
            try
            {
                int objId = LEALConnection.SearchForObject(1, ObjectClass.AutomationInterfaceController);
                if(objId > 0)
                {
                    moduleId = objId - LEALConnection.ReadByteAttribute(objId, Attributes.General.EmbeddedObjectNumber);
                }
            }
            catch(Exception)
            {
            }

            return moduleId;
        }

        /// <summary>
        /// Same lookup as GetWifiModule, for the automation interface pendant class.
        /// </summary>
        public int? GetAutomationInterfacePendantModule()
        {
            int? moduleId = null;
            try
            {
                var objId = LEALConnection.SearchForObject(1, ObjectClass.AutomationInterfacePendant);
                if(objId > 0)
                {
                    moduleId = objId - LEALConnection.ReadByteAttribute(objId, Attributes.General.EmbeddedObjectNumber);
                }
            }
            catch(Exception)
            {
            }
            return moduleId;
        }

        /// <summary>
        /// True when any object has one of the four charger classes. A search or read that throws
        /// gives false.
        /// </summary>
        public bool IsEVCharger()
        {
            try
            {
                var evObjIds = GetObjectIdList(new List<ObjectClass>{
                    ObjectClass.GAEVCharger,
                    ObjectClass.FCBCEVCharger,
                    ObjectClass.GA_EV_Charger_Plus,
                    ObjectClass.FCBC_EV_Charger_Plus});
                if(evObjIds.Count > 0)
                {
                    return true;
                }
            }
            catch(Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Reads the class of every object once for each requested class, so 4 classes and 10
        /// objects mean 40 reads. Results are grouped in the order of classTypes. Library
        /// exceptions propagate.
        /// </summary>
        public List<int> GetObjectIdList(List<ObjectClass> classTypes)
        {
            var oIds = new List<int>();
            int[] objList = LEALConnection.SearchObjects();
            foreach(var objClass in classTypes)
            {
                for(int i = 0; i < objList.Length; i++)
                {
                    if(LEALConnection.ReadShortAttribute(objList[i], Attributes.General.Class) == (int)objClass)
                    {
                        oIds.Add(objList[i]);
                    }
                }
            }
            return oIds;
        }

        /// <summary>
        /// An id of 0 is never included because only ids above 0 are accepted. Each board must also
        /// expose NodeHardwareConfig. Results are ordered UI board, jogstick board, encoder board.
        /// Library exceptions propagate.
        /// </summary>
        public List<int> GetHMIDisplays()
        {
            var oIds = new List<int>();
            int uiCtrlObjId = LEALConnection.SearchForObject(0, ObjectClass.UI_Control_Board);
            int joystickObjId = LEALConnection.SearchForObject(0, ObjectClass.Jogstick_Knob_Control_Board);
            int encoderObjId = LEALConnection.SearchForObject(0, ObjectClass.Encoder_Control_Board);
            if(uiCtrlObjId > 0 && LEALConnection.AttributeExists(uiCtrlObjId, Attributes.UserInterface.NodeHardwareConfig))
            {
                oIds.Add(uiCtrlObjId);
            }
            if(joystickObjId > 0 && LEALConnection.AttributeExists(joystickObjId, Attributes.UserInterface.NodeHardwareConfig))
            {
                oIds.Add(joystickObjId);
            }
            if(encoderObjId > 0 && LEALConnection.AttributeExists(encoderObjId, Attributes.UserInterface.NodeHardwareConfig))
            {
                oIds.Add(encoderObjId);
            }

            return oIds;
        }

        // Connection specific methods
        public int? GetEthernetObjectWithSSN(int ssn)
        {
            try
            {
                // Matching SSN is checked only on Ethernet port objects; any exception yields
                // null.
                var objIds = GetObjectIdList(ObjectClass.EthernetPort);
                foreach(var oId in objIds)
                {
                    // The int argument is compared with a 16-bit read, so an ssn outside 0 to
                    // 65535 never matches.
                    if(ssn == LEALConnection.ReadShortAttribute(oId, Attributes.General.SSN))
                    {
                        return oId;
                    }
                }
            }
            catch(Exception) { }
            return null;
        }
        /// <summary>
        /// Converts an Ethernet object's IP attribute into an IPAddress. Example on a little-endian
        /// host: a raw value of 0x01020304 ends up as the bytes 01 02 03 04, most significant
        /// first.
        /// </summary>
        public IPAddress GetALXTIPAddress(int objectId)
        {
            UInt32 ipDWord;
            ReadLongAttribute(objectId, (int)Attributes.Ethernet.IPAddress, out ipDWord);
            // The raw attribute is converted from network byte order before building the address;
            // the read result is not checked, so a failed read yields the address built from 0.
            return new IPAddress(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)ipDWord)));
        }

        /// <summary>
        /// Single-class form of GetObjectIdList, with one class read per object. Exceptions
        /// propagate.
        /// </summary>
        public List<int> GetObjectIdList(ObjectClass classId)
        {
            var oIds = new List<int>();
            int[] objList = LEALConnection.SearchObjects();
            for(int i = 0; i < objList.Length; i++)
            {
                if((ObjectClass)LEALConnection.ReadShortAttribute(objList[i], Attributes.General.Class) == classId)
                {
                    oIds.Add(objList[i]);
                }
            }
            return oIds;
        }

        /// <summary>
        /// Passes false because the attribute stores "disabled".
        /// </summary>
        public void EnableAllHeartbeats()
        {
            ChangeHeartbeats(false);
        }

        /// <summary>
        /// Passes true, which disables the heartbeat on every base module.
        /// </summary>
        public void DisableAllHeartbeats()
        {
            ChangeHeartbeats(true);
        }

        /// <summary>
        /// Walks object ids 0 through Number_of_objects-1 as reported by object 0, so it relies on
        /// the ids being contiguous. An ArcLinkError while reading the count triggers a follow-up
        /// read of Object_number whose own failure is logged. Any other exception is swallowed.
        /// </summary>
        private void ChangeHeartbeats(bool disabled)
        {
            try
            {
                int baseObjId = 0;
                try
                {
                    // Only objects with embedded number 0 are base modules and receive the
                    // heartbeat write; each embedded number read is retried three times, a second
                    // apart.
                    byte objectCount = LEALConnection.ReadByteAttribute(baseObjId, Attributes.General.Number_of_objects, true);
                    // The count is a byte, so at most 255 objects are visited.
                    for(int oId = 0; oId < objectCount; oId++)
                    {
                        byte? embeddedObjNum = null;
                        int retries = 3;
                        while(retries > 0)
                        {
                            try
                            {
                                embeddedObjNum = LEALConnection.ReadByteAttribute(oId, Attributes.General.EmbeddedObjectNumber, true);
                                break;
                            }
                            catch(Exception ex)
                            {
                                PrivitixLogger.Error("SystemConnectModel.ChangeHeartbeats failed to read embedded object number.", ex.Message);
                                retries--;
                                Thread.Sleep(1000);
                            }
                        }
                        // If all three reads fail the object is skipped silently rather than
                        // aborting the loop.
                        if(embeddedObjNum.HasValue && embeddedObjNum.Value == 0)
                        {
                            try
                            {
                                PrivitixLogger.Debug($"{(disabled ? "Disable" : "Enable")} heartbeat for module {oId}");
                                LEALConnection.WriteBooleanAttribute(oId, Attributes.General.Heartbeat_Disable, disabled);
                            }
                            catch(Exception ex)
                            {
                                PrivitixLogger.Error("SystemConnectModel.ChangeHeartbeats", ex.Message);
                                // The first failed write stops the whole pass, so later modules
                                // keep their previous heartbeat setting.
                                return;
                            }
                        }
                    }
                }
                catch(ArcLinkError)
                {
                    try
                    {
                        // The value read is discarded. Only a failure of this probe is logged.
                        LEALConnection.ReadByteAttribute(baseObjId, Attributes.General.Object_number, true);
                    }
                    catch(ArcLinkError alex)
                    {
                        PrivitixLogger.Error("SystemConnectModel.ChangeHeartbeats", alex.Message);
                    }
                }
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// The first read after construction starts from object 0. A cached id that still reads
        /// back a sequencer class is returned without scanning. Otherwise ModuleManager's id list
        /// is scanned and the first match is cached. Example: if object 0 now reads another class
        /// and object 3 reads SystemSequencerBoard, the getter stores and returns 3.
        /// </summary>
        public int SystemSequencerId
        {
            get
            {
                // A negative cached id is reset to the default (0 here, 1 for the controller)
                // before validation; after a failed lookup it is stored as -1 again.
                if(0 > systemSequencerId)
                {
                    systemSequencerId = 0;
                }

                if(LEALConnection?.ModuleManager == null || !LEALConnection.ModuleManager.CheckSystemConnected())
                {
                    return systemSequencerId = -1;
                }

                try
                {
                    // Check if system sequencer ID is still valid
                    if(ReadShortAttribute(systemSequencerId, Attributes.General.Class, out UInt16 moduleClass))
                    {
                        // 0x8000 is accepted as a sequencer class alongside the named classes; the
                        // cached id is kept only while it still reads back one of these. The
                        // bootstrap bit is masked out, so the sequencer is found in boot mode too.
                        moduleClass = (UInt16)(moduleClass & ~(int)ObjectClass.BootStrap);
                        if(moduleClass == (int)ObjectClass.SystemControllerSequencerBoard || moduleClass == (int)ObjectClass.SystemSequencerBoard || moduleClass == 0x8000)
                        {
                            return systemSequencerId;
                        }
                    }
                    // Find another module with a system sequencer class
                    var objList = LEALConnection.ModuleManager.GetLEALObjectIds();
                    if(objList != null && 0 < objList.Length)
                    {
                        foreach(int oId in objList)
                        {
                            if(ReadShortAttribute(oId, Attributes.General.Class, out moduleClass))
                            {
                                moduleClass = (UInt16)(moduleClass & ~(int)ObjectClass.BootStrap);
                                if(moduleClass == (int)ObjectClass.SystemControllerSequencerBoard || moduleClass == (int)ObjectClass.SystemSequencerBoard || moduleClass == 0x8000)
                                {
                                    return systemSequencerId = oId;
                                }
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    PrivitixLogger.Exception("System Connect", $"SystemSequencerId caused an exception: ", ex);
                }

                return systemSequencerId = -1;
            }
        }
        /// <summary>
        /// Works like SystemSequencerId but starts from object 1. The class is compared as read,
        /// with no bootstrap mask. A failed lookup also caches -1.
        /// </summary>
        public int SystemControllerId
        {
            get
            {
                if(0 > systemControllerId)
                {
                    systemControllerId = 1;
                }

                if(LEALConnection?.ModuleManager == null || !LEALConnection.ModuleManager.CheckSystemConnected())
                {
                    return systemControllerId = -1;
                }

                try
                {
                    if(ReadShortAttribute(systemControllerId, Attributes.General.Class, out UInt16 moduleClass))
                    {
                        // 0x8001 is accepted as a controller class alongside the named classes.
                        if(moduleClass == (int)ObjectClass.SystemControllerSequencerBoard || moduleClass == (int)ObjectClass.SystemController || moduleClass == 0x8001)
                        {
                            return systemControllerId;
                        }
                    }
                    // Find another module with a system controller class
                    var objList = LEALConnection.ModuleManager.GetLEALObjectIds();
                    if(objList != null && 0 < objList.Length)
                    {
                        foreach(int oId in objList)
                        {
                            if(ReadShortAttribute(oId, Attributes.General.Class, out moduleClass))
                            {
                                if(moduleClass == (int)ObjectClass.SystemControllerSequencerBoard || moduleClass == (int)ObjectClass.SystemController || moduleClass == 0x8001)
                                {
                                    return systemControllerId = oId;
                                }
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    PrivitixLogger.Exception("System Connect", $"SystemSequencerId caused an exception: ", ex);
                }

                return systemControllerId = -1;
            }
        }

        /// <summary>
        /// The default token never cancels. WaitForBusAvailable, WaitForModulesToRemap and
        /// WaitForSystemConnectedAndBusAvailable check it to stop early.
        /// </summary>
        public CancellationToken CancelUpdateToken
        {
            get; set;
        }

        // A typical controller uses System Sequencer 0, System Controller 1.
        public WeldController SystemWeldController
        {
            get
            {
                if(systemWeldController != null)
                {
                    return systemWeldController;
                }
                // Created once from the controller id current at first access; a later change of
                // SystemControllerId does not refresh it until Close clears it.
                return systemWeldController = new WeldController(SystemControllerId);
            }
        }
        /// <summary>
        /// lealConnectLock has to exist before SetLEALConnection runs, because that method locks on
        /// it. Starting both ids at -1 makes their getters begin from the defaults 0 and 1.
        /// </summary>
        public SystemConnectModel(LEAL_Connection lealConnection, bool gRPC = false, bool autoProcess = false)
        {
            _ipAddressStr = string.Empty;
            _macAddressStr = string.Empty;

            systemSequencerId = -1;
            systemControllerId = -1;
            systemWeldController = null;

            lealConnectLock = new object();

            currentConnectLock = new object();
            this.autoProcess = autoProcess;

            SetLEALConnection(lealConnection);
        }

        /// <summary>
        /// Clears references only. The private setter still notifies listeners that LEALConnection
        /// became null, and the link itself is not disconnected here.
        /// </summary>
        public void Close()
        {
            lealConnected = false;
            LEALConnection = null;
            systemWeldController = null;
        }
        /// <summary>
        /// The finalizer only clears references; it does not disconnect the connection.
        /// </summary>
        ~SystemConnectModel()
        {
            Close();
        }

        /// <summary>
        /// Returns an empty list when not connected. The module manager's lookup is used without
        /// the retries that UpdateSSNObjectList adds.
        /// </summary>
        public List<LEALObject> GetSSNObjectList(int ssn)
        {
            if(LEALConnection?.ModuleManager == null || !LEALConnection.ModuleManager.CheckSystemConnected())
            {
                return new List<LEALObject>();
            }

            try
            {
                List<LEALObject> objList = LEALConnection.ModuleManager.GetLEALSSNObjects((UInt16)ssn);
                PrivitixLogger.Debug("System Connect", "Found " + objList.Count.ToString() + " object(s) with SSN " + ssn.ToString());
                return objList;
            }
            catch(Exception ex)
            {
                PrivitixLogger.Exception("System Connect", $"UpdateSSNObjectList caused an exception: ", ex);
                // Unlike the other lookups this rethrows, and UpdateSSNObjectList depends on that
                // to stop retrying.
                throw;
            }
        }
        /// <summary>
        /// Lists base modules (embedded id 0) with their SSNs. With collectDetails it also attaches
        /// embedded objects and reads module info. An exception partway through is logged and the
        /// modules collected so far are returned.
        /// </summary>
        public List<PrivitixUpdaterModule> GetSystemModules(bool collectDetails = false)
        {
            if(LEALConnection?.ModuleManager == null || !LEALConnection.ModuleManager.CheckSystemConnected())
            {
                return new List<PrivitixUpdaterModule>();
            }

            List<PrivitixUpdaterModule> moduleList = new List<PrivitixUpdaterModule>();
            List<LEALObject> embeddedObjList = new List<LEALObject>();
            var strBuilder = new StringBuilder();
            try
            {
                lock(lealConnectLock)
                {
                    List<LEALObject> objList;
                    int i = 3;
                    // Up to four attempts with 10-second pauses while the module manager returns
                    // no objects, all inside lealConnectLock.
                    do
                    {
                        objList = LEALConnection.ModuleManager.GetLEALObjectList();
                        if(objList != null && 0 < objList.Count)
                        {
                            break;
                        }
                        // The sleep also follows the fourth failed attempt, so an empty system
                        // holds lealConnectLock for about 40 seconds.
                        Thread.Sleep(10000);
                    }
                    while(i-- > 0 && (objList == null || objList.Count == 0));

                    if(objList == null || objList.Count == 0)
                    {
                        PrivitixLogger.Error("System Connect", $"GetSystemModules failed to get the any LEAL object");
                        return new List<PrivitixUpdaterModule>();
                    }

                    // Only objects with the two vendor ids are considered; embedded objects
                    // (EmbeddedObjectId non-zero) are kept only when details are collected.
                    foreach(LEALObject moduleObj in objList.Where(obj => obj.VendorId == LEALObject.ZALBERIX_VENDOR_ID || obj.VendorId == LEALObject.ZALBERIX_EXTENDED_ID))
                    {
                        if(0 == moduleObj.EmbeddedObjectId)
                        {
                            if(!ReadShortAttribute(moduleObj.ObjectId, Attributes.General.SSN, out ushort ssn))
                            {
                                PrivitixLogger.Error("System Connect", $"GetSystemModules failed to get the SSN for {moduleObj.ObjectId}");
                                continue;
                            }

                            PrivitixUpdaterModule m = new PrivitixUpdaterModule(moduleObj.ObjectId, moduleObj.VendorId, ssn);
                            if(collectDetails)
                            {
                                m.AddObject(moduleObj);
                            }
                            moduleList.Add(m);
                        }
                        else if(collectDetails)
                        {
                            embeddedObjList.Add(moduleObj);
                        }
                    }

                    // Let's figure out the details of each module, including its revision number.
                    if(collectDetails && moduleList.Count > 0)
                    {
                        // assign embedded objects to base modules
                        foreach(LEALObject embObj in embeddedObjList)
                        {
                            if(!ReadShortAttribute(embObj.ObjectId, Attributes.General.SSN, out ushort ssn))
                            {
                                PrivitixLogger.Error("System Connect", $"GetSystemModules failed to get the SSN for {embObj.ObjectId}");
                                continue;
                            }
                            // Embedded objects are attached to the base module sharing their SSN;
                            // one without such a module is logged and dropped.
                            PrivitixUpdaterModule baseMod = moduleList.Find(mod => mod.SiliconSerialNum == ssn);
                            if(baseMod == null)
                            {
                                PrivitixLogger.Error("System Connect", $"GetSystemModules does not have a module with ssn {ssn}");
                                continue;
                            }
                            baseMod.AddObject(embObj);
                        }

                        // Get module info from each collected object
                        foreach(PrivitixUpdaterModule mod in moduleList)
                        {
                            // Runs for each module after all embedded objects have been attached,
                            // so the module info read sees the module's full object set.
                            mod.CheckModuleClass();
                            mod.ReadModuleInfo(LEALConnection, false);
                        }
                    }

                }
            }
            catch(Exception ex)
            {
                PrivitixLogger.Exception("System Connect", $"GetSystemModules caused an exception: ", ex);
            }

            // Runs outside the lock and after any exception, so the log shows exactly the list
            // being returned.
            foreach(PrivitixUpdaterModule m in moduleList)
            {
                strBuilder.Append(m.ModuleId.ToString() + " (" + m.SiliconSerialNum.ToString() + ") ");
                PrivitixLogger.Debug("System Connect", $"GetSystemModules: Discovered module ObjectId={m.ModuleId}, SSN={m.SiliconSerialNum}");
            }

            PrivitixLogger.Debug("System Connect", "GetSystemModules collected total of " + moduleList.Count.ToString() + " modules: " + strBuilder?.ToString());
            return moduleList;
        }

        /// <summary>
        /// SetLEALConnection registers PrivitixUpdaterModule as the connection's module type. Any
        /// failure or empty result gives an empty list.
        /// </summary>
        public List<PrivitixUpdaterModule> GetLEALModuleList()
        {
            if(LEALConnection?.ModuleManager == null || !LEALConnection.ModuleManager.CheckSystemConnected())
            {
                return new List<PrivitixUpdaterModule>();
            }

            try
            {
                List<LEALModule> modList = LEALConnection.ModuleManager.GetLEALModuleList();
                if(modList == null || 0 == modList.Count)
                {
                    return new List<PrivitixUpdaterModule>();
                }
                // Entries that are not PrivitixUpdaterModule become null in the result.
                return modList.Select(mod => mod as PrivitixUpdaterModule).ToList();
            }
            catch(Exception ex)
            {
                PrivitixLogger.Exception("System Connect", $"GetLEALModuleList caused an exception: ", ex);
            }
            return new List<PrivitixUpdaterModule>();
        }

        /// <summary>
        /// Empty while IPAddress is unset. Callers assign IPAddress; it is not set elsewhere here.
        /// </summary>
        public string IPAddressString
        {
            get
            {
                if(IPAddress != null)
                {
                    return IPAddress.ToString();
                }
                return string.Empty;
            }
        }

        public string MACAddressString => _macAddressStr;
        public IPAddress IPAddress
        {
            get;
            set;
        }

        /// <summary>
        /// Set by callers. When true, the download methods double the timeout during a transfer.
        /// </summary>
        public bool IsSerialConnection
        {
            get;
            set;
        }

        /// <summary>
        /// The private setter notifies only when the reference changes, so setting the same
        /// connection again raises nothing.
        /// </summary>
        public LEAL_Connection LEALConnection
        {
            get
            {
                return lealConnection;
            }

            private set
            {
                if(lealConnection != value)
                {
                    lealConnection = value;
                    RaisePropertyChanged("LEALConnection");
                }
            }
        }

        /// <summary>
        /// A cheap check that skips the module manager's own connection check.
        /// </summary>
        public bool LEALConnected
        {
            get
            {
                return CheckSystemConnected(false);
            }
        }
        /// <summary>
        /// Holds lealConnectLock for the whole call, including the one-second pause in auto mode
        /// and the arp process, so GetSystemModules callers can wait that long. A null argument
        /// clears the connection but leaves lealConnected unchanged.
        /// </summary>
        public void SetLEALConnection(LEAL_Connection cnx)
        {
            PrivitixLogger.Debug("SystemConnectModel.SetLEALConnection");
            lock(lealConnectLock)
            {
                if(cnx is null)
                {
                    if(LEALConnection != null)
                    {
                        LEALConnection = null;
                    }
                    return;
                }
                if(LEALConnection != cnx)
                {
                    // Only a different connection is configured; setting the same instance again
                    // skips the module type and MAC refresh.
                    cnx.AutoReconnectAttempts = 10;
                    LEALConnection = cnx;
                    lealConnected = cnx.Connected;
                    LEALConnection.ModuleManager.SetConnectionModuleType(typeof(PrivitixUpdaterModule));
                    if(autoProcess)
                    {
                        Thread.Sleep(1000);
                    }
                    if(cnx is LEAL_IpConnection ipCnx)
                    {
                        // Loopback connections skip the MAC lookup since there is no remote
                        // adapter to resolve.
                        if(ipCnx.Address.Equals("127.0.0.1"))
                        {
                            return;
                        }
                        if(!string.IsNullOrEmpty(ipCnx.MacAddress))
                        {
                            PrivitixLogger.Info("System Connect", "MAC Address (Connection)=" + ipCnx.MacAddress);
                        }
                        _macAddressStrARP = GetARPMacAddress();

                        try
                        {
                            _macAddressStr = ipCnx.GetAdapterMACAddress();
                        }
                        catch(Exception ex)
                        {
                            PrivitixLogger.Error("System Connect", ex.Message);
                            _macAddressStr = string.Empty;
                        }

                        PrivitixLogger.Info("System Connect", "MAC Address (Attribute)=" + _macAddressStr);
                    }
                }
            }
        }
        /// <summary>
        /// The setter notifies on every assignment, so repeated status text still reaches
        /// listeners.
        /// </summary>
        public string ConnectionStatus
        {
            get
            {
                return _connectionStatus;
            }
            private set
            {
                _connectionStatus = value;
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// Runs the system arp tool for the connection's address, reads all of its output, then
        /// waits for it to exit. Reading first avoids blocking on a full output buffer.
        /// </summary>
        private string GetARPMacAddress()
        {
            string macAddress = string.Empty;
            if(!CheckSystemConnected() || string.IsNullOrEmpty(LEALConnection.Address))
            {
                // Returns null here but an empty string when parsing fails.
                return null;
            }
            try
            {
                using Process pProcess = new Process();
                pProcess.StartInfo.FileName = "arp";
                pProcess.StartInfo.Arguments = "-a " + LEALConnection.Address;
                pProcess.StartInfo.UseShellExecute = false;
                pProcess.StartInfo.RedirectStandardOutput = true;
                pProcess.StartInfo.CreateNoWindow = true;
                pProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pProcess.Start();
                // The arp output is split on '-', so the MAC is rebuilt from the tail of part 3
                // through the head of part 8; this needs at least nine parts, and with exactly
                // eight the index throws and is logged.
                string[] arpStdOutput = pProcess.StandardOutput.ReadToEnd().Split(new char[] { '-' });
                pProcess.WaitForExit();
                PrivitixLogger.Debug("System Connect", $"GetMacAddressUsingARP: arp length = {arpStdOutput.Length}");
                if(arpStdOutput.Length >= 8)
                {
                    string formattedMACAddress = $"{arpStdOutput[3].Substring(Math.Max(0, arpStdOutput[3].Length - 2))}{arpStdOutput[4]}{arpStdOutput[5]}{arpStdOutput[6]}{arpStdOutput[7]}{arpStdOutput[8].Substring(0, 2)}";
                    macAddress = NormalizeStringMacAddress(formattedMACAddress);
                }
            }
            catch(Exception ex)
            {
                PrivitixLogger.Error("System Connect", $"GetMacAddressUsingARP failed " + ex.Message);
            }
            return macAddress;
        }

        /// <summary>
        /// Example: "0011AABBCCDD" becomes "00-11-AA-BB-CC-DD". Null or empty input gives an empty
        /// string.
        /// </summary>
        public string NormalizeConciseMacAddress(string macAddress)
        {
            var macAddr = new StringBuilder();
            if(!string.IsNullOrEmpty(macAddress))
            {
                for(int idx = 0; idx < 6; idx++)
                {
                    if(idx != 0)
                    {
                        macAddr.Append('-');
                    }
                    // Expects at least 12 characters; shorter input throws on Substring.
                    macAddr.Append(macAddress.Substring(2 * idx, 2));
                }
            }
            return macAddr.ToString();
        }

        /// <summary>
        /// Upper-cases the input and keeps only hex digits, '.' and '_'. Example:
        /// "00:11:aa:bb:cc:dd" strips to 12 characters and becomes "00-11-AA-BB-CC-DD", while the
        /// dotted "0011.aabb.ccdd" keeps its dots, has 14 characters and gives an empty string.
        /// Null input throws at ToUpper.
        /// </summary>
        public string NormalizeStringMacAddress(string macAddress)
        {
            // See if it is valid
            var strippedMac = Regex.Replace(macAddress.ToUpper(), @"[^0-9A-F\._]", string.Empty);
            if(string.IsNullOrEmpty(strippedMac) || 12 != strippedMac.Length)
            {
                return string.Empty;
            }

            return NormalizeConciseMacAddress(strippedMac);
        }
        /// <summary>
        /// BitConverter.ToString already yields hyphen-separated hex, which the string normalizer
        /// strips and rebuilds. Arrays that are not six bytes long give an empty string.
        /// </summary>
        private string NormalizeByteMacAddress(byte[] macAddress)
        {
            if(6 == macAddress.Length)
            {
                return NormalizeStringMacAddress(BitConverter.ToString(macAddress));
            }

            return string.Empty;
        }

        /// <summary>
        /// The helpers call this with the default reset=true. LEALConnected uses the lighter form.
        /// </summary>
        public bool CheckSystemConnected(bool reset = true)
        {
            try
            {
                if(reset)
                {
                    // With reset the module manager performs its own check; without it only the
                    // connection flag and manager presence are used.
                    return (LEALConnection?.ModuleManager?.CheckSystemConnected() ?? false);
                }
                else
                {
                    return (LEALConnection?.ModuleManager != null && LEALConnection.Connected);
                }
            }
            catch(Exception ex)
            {
                PrivitixLogger.Exception("System Connect", $"CheckSystemConnected caused an exception: ", ex);
                return false;
            }
        }

        /// <summary>
        /// Modules whose In_bootstrap read fails are not counted as in bootstrap. bootModules is
        /// empty, never null, on the early return.
        /// </summary>
        public bool AnyModulesInBoot(List<PrivitixUpdaterModule> modList, out List<int> bootModules)
        {
            PrivitixLogger.Debug("AnyModulesInBoot");
            bootModules = new List<int>();

            // Uses the lealConnected flag set when the connection was assigned, not a fresh
            // connection check.
            if(LEALConnection == null || !lealConnected)
            {
                return false;
            }

            if(LEALConnection != null && modList != null && 0 < modList.Count)
            {
                foreach(var m in modList)
                {
                    if(ReadBooleanAttribute(m.ModuleId, Attributes.General.In_bootstrap, out bool inBootstrap, false))
                    {
                        if(inBootstrap)
                        {
                            bootModules.Add(m.ModuleId);
                        }
                    }
                }
            }

            return bootModules.Count > 0;
        }

        /// <summary>
        /// True means "re-resolve the id". Every doubtful outcome, including a null module, no
        /// connection, a failed search or a failed read, returns true, and only a confirmed match
        /// returns false.
        /// </summary>
        public bool ModuleMappingChanged(PrivitixUpdaterModule module)
        {
            if(module == null)
            {
                PrivitixLogger.Warn("Module Updater", "ModuleMappingChanged: module argument is null.");
                return true;
            }

            PrivitixLogger.Info("Module Updater", $"ModuleMappingChanged: Checking module {module.ModuleId} (SSN {module.SiliconSerialNum})");

            if(LEALConnection?.ModuleManager == null || !LEALConnection.ModuleManager.CheckSystemConnected())
            {
                PrivitixLogger.Warn("Module Updater", "ModuleMappingChanged: LEAL not connected.");
                return true;  // Can't verify, assume changed
            }

            int[] objIds;
            try
            {
                objIds = LEALConnection.SearchObjects();
                PrivitixLogger.Debug("Module Updater", $"ModuleMappingChanged: SearchObjects returned {objIds?.Length ?? 0} objects: [{string.Join(",", objIds ?? new int[0])}]");
            }
            catch(ServerException srvEx)
            {
                PrivitixLogger.Warn("Module Updater", "ModuleMappingChanged search timed out: " + srvEx.Message);
                return true;
            }
            catch(Exception ex)
            {
                PrivitixLogger.Warn("Module Updater", "ModuleMappingChanged search failed: " + ex.Message);
                return true;
            }

            if(!objIds.Contains(module.ModuleId))
            {
                PrivitixLogger.Warn("Module Updater", $"ModuleMappingChanged: Module id {module.ModuleId} NOT FOUND in object search.");
                return true;
            }

            // Check the SSN and embedded attributes to check if the ID mapping changed
            if(ReadShortAttribute(module.ModuleId, Attributes.General.SSN, out ushort ssn) && ReadByteAttribute(module.ModuleId, Attributes.General.EmbeddedObjectNumber, out byte eoNum))
            {
                PrivitixLogger.Debug("Module Updater", $"ModuleMappingChanged: Read SSN={ssn}, EO={eoNum} (expected SSN={module.SiliconSerialNum})");
                // The mapping counts as unchanged only when the id still answers with the same SSN
                // and is a base object (embedded number 0); every uncertain outcome returns true.
                if(ssn == module.SiliconSerialNum && eoNum == 0)
                {
                    PrivitixLogger.Info("Module Updater", "ModuleMappingChanged: Module id has NOT changed (SSN match, EO=0).");
                    return false;
                }
                else
                {
                    PrivitixLogger.Warn("Module Updater", $"ModuleMappingChanged: Mapping CHANGED. SSN match={ssn == module.SiliconSerialNum}, EO={eoNum}");
                }
            }
            else
            {
                PrivitixLogger.Warn("Module Updater", $"ModuleMappingChanged failed to read SSN or EO number; retrying.");
                return true;
            }

            // module id has changed
            PrivitixLogger.Debug("Module Updater", $"Module mapping has changed.");

            return true;
        }

        /// <summary>
        /// Searches for the module's SSN among base objects about once per second until waitSecond
        /// elapses. On a match it updates the module's id. Example: waitSecond=10 gives roughly ten
        /// searches, depending on how long each search takes.
        /// </summary>
        public bool UpdateModuleId(PrivitixUpdaterModule module, int waitSecond = 0)
        {
            if(module == null)
            {
                PrivitixLogger.Warn("Module Updater", "UpdateModuleId: module argument is null.");
                return false;
            }

            PrivitixLogger.Info("Module Updater", $"UpdateModuleId: START. Current ModuleId={module.ModuleId}, SSN={module.SiliconSerialNum}, timeout={waitSecond}s");

            if(LEALConnection?.ModuleManager == null || !LEALConnection.ModuleManager.CheckSystemConnected())
            {
                PrivitixLogger.Warn("Module Updater", "UpdateModuleId: LEAL not connected.");
                return false;
            }
            try
            {
                var sw = new Stopwatch();
                sw.Restart();

                var first = true;
                int attemptCount = 0;
                while(true)
                {
                    attemptCount++;
                    PrivitixLogger.Debug("Module Updater", $"UpdateModuleId: Attempt {attemptCount}, elapsed={sw.ElapsedMilliseconds}ms, looking for SSN {module.SiliconSerialNum}...");

                    if(first)
                    {
                        PrivitixLogger.Info("Module Updater", "UpdateModuleId: Looking for ssn.");
                        first = false;
                    }

                    List<LEALObject> objList = LEALConnection.ModuleManager.GetLEALObjectList();
                    if(objList != null && 0 < objList.Count)
                    {
                        PrivitixLogger.Debug("Module Updater", $"UpdateModuleId: Found {objList.Count} LEAL objects to search.");

                        foreach(LEALObject obj in objList)
                        {
                            if(obj.VendorId == LEALObject.ZALBERIX_VENDOR_ID || obj.VendorId == LEALObject.ZALBERIX_EXTENDED_ID)
                            {
                                if(0 == obj.EmbeddedObjectId)
                                {
                                    if(!ReadShortAttribute(obj.ObjectId, Attributes.General.SSN, out ushort ssn, false))
                                    {
                                        PrivitixLogger.Error("System Connect", "UpdateModuleId failed to get the SSN for " + obj.ObjectId.ToString());
                                        continue;
                                    }

                                    if(ssn == module.SiliconSerialNum)
                                    {
                                        PrivitixLogger.Info("System Connect", $"UpdateModuleId: SUCCESS. Module SSN {module.SiliconSerialNum} ID changing from {module.ModuleId} to {obj.ObjectId} after {sw.ElapsedMilliseconds}ms");
                                        module.SetModuleId(obj.ObjectId);
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        PrivitixLogger.Warn("Module Updater", "UpdateModuleId: No LEAL objects returned.");
                    }

                    Thread.Sleep(1000);

                    // The list is searched before the timeout check, so waitSecond 0 still gives
                    // one full search plus a one-second pause.
                    if(sw.ElapsedMilliseconds >= waitSecond * 1000)
                    {
                        PrivitixLogger.Error("System Connect", $"UpdateModuleId: TIMEOUT after {sw.ElapsedMilliseconds}ms. Did not find module with SSN {module.SiliconSerialNum}. Attempts={attemptCount}");
                        break;
                    }
                }
            }
            catch(Exception ex)
            {
                PrivitixLogger.Exception("System Connect", $"UpdateModuleId caused an exception: ", ex);
            }

            PrivitixLogger.Debug("System Connect", $"UpdateModuleId did not find the module with ssn {module.SiliconSerialNum}");
            return false;
        }
        // moduleList must have an ssn; this method fills in the EmbeddedObjects list
        public bool UpdateSSNObjectList(PrivitixUpdaterModule mod)
        {
            int retry = 6;
            bool first = true;
            while(retry-- > 0)
            {
                List<LEALObject> objList;
                try
                {
                    objList = GetSSNObjectList(mod.SiliconSerialNum);
                }
                catch(Exception)
                {
                    return false;
                }

                PrivitixLogger.Debug("System Connect", $"Total objects = {objList.Count}");
                // A single object on the first pass is treated as an incomplete mapping and waited
                // on for 5 seconds; afterwards one object is accepted. Six passes at most.
                if((1 == objList.Count && first) || 0 == objList.Count)
                {
                    Thread.Sleep(5000);
                    first = false;
                }
                else if(0 < objList.Count)
                {
                    mod.SetEmbeddedObjects(objList);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only clears the connection. The monitor then sees a null LEALConnection and records the
        /// disconnect.
        /// </summary>
        public void Restart()
        {
            SetLEALConnection(null);
        }

        public void ResetSystem()
        {
            // Written to object 0 with the result ignored, so callers cannot tell whether the
            // restart request was accepted.
            WriteBooleanAttribute(0, Attributes.General.Restart_Status, true);
        }
        public bool StartKeepingConnected()
        {
            // A running monitor is stopped first so only one monitor task exists.
            if(keepConnectedTask != null)
            {
                StopKeepingConnected();
            }
            keepConnectedTokenSource = new CancellationTokenSource();
            keepConnectedToken = keepConnectedTokenSource.Token;
            // The token is passed both as the state argument that KeepLEALConnected casts back and
            // as the task's cancellation token.
            keepConnectedTask = Task.Factory.StartNew(KeepLEALConnected, keepConnectedToken, keepConnectedToken);
            PrivitixLogger.Info("Keep Connected", "Connection monitor task " + (keepConnectedTask == null ? "failed to start" : "started"));
            return keepConnectedTask != null;
        }
        /// <summary>
        /// Returns true only if the monitor cleared its reference within about one second (100
        /// polls of 10 ms). Without a running monitor it returns true at once.
        /// </summary>
        public bool StopKeepingConnected()
        {
            if(keepConnectedTask != null && keepConnectedTokenSource != null)
            {
                keepConnectedTokenSource.Cancel();
                // Waits up to about one second for the task to clear its own reference in its
                // finally block.
                int i = 100;
                while(keepConnectedTask != null && 0 < i--)
                {
                    Thread.Sleep(10);
                }
            }
            PrivitixLogger.Info("Keep Connected", "Connection monitor task " + (keepConnectedTask == null ? "is" : "failed to be") + " stopped");
            return keepConnectedTask == null;
        }

        Task keepConnectedTask;
        CancellationTokenSource keepConnectedTokenSource;
        CancellationToken keepConnectedToken;

        /// <summary>
        /// Passes the current LEALConnection on each pass. For the same instance SetLEALConnection
        /// does nothing, so a changed address only updates the recorded address and port, and a
        /// null connection is recorded as a disconnect.
        /// </summary>
        private void KeepLEALConnected(object token)
        {
            try
            {
                while(!((CancellationToken)token).IsCancellationRequested)
                {
                    Thread.Sleep(100);
                    UpdateConnectionStatus(LEALConnection);
                }
            }
            catch(Exception ex)
            {
                PrivitixLogger.Exception("Keep Connect", "KeepConnected thread has an exception: ", ex);
            }
            finally
            {
                // Clearing the reference here is what StopKeepingConnected polls for; a monitor
                // that outlived its stop leaves a newer one's reference alone.
                if(keepConnectedTask?.Id == Task.CurrentId)
                {
                    keepConnectedTask = null;
                }
            }
        }
        /// <summary>
        /// Guards the current* snapshot below. UpdateConnectionStatus calls SetLEALConnection while
        /// holding it, so the nesting order is currentConnectLock, then lealConnectLock.
        /// </summary>
        object currentConnectLock;
        string currentConnectAddress = string.Empty;
        string currentConnectComport = string.Empty;
        bool currentConnectedStatus = false;

        public string CurrentConnectAddress
        {
            get { lock(currentConnectLock) { return currentConnectAddress; } }
        }
        public string CurrentConnectComport
        {
            get { lock(currentConnectLock) { return currentConnectComport; } }
        }
        public bool CurrentConnectedStatus
        {
            get { lock(currentConnectLock) { return currentConnectedStatus; } }
        }
        /// <summary>
        /// Handles three cases. No connection clears the snapshot. A new address or port adopts the
        /// connection. A change in the connected flag updates the status text.
        /// </summary>
        public void UpdateConnectionStatus(LEAL_Connection cnx)
        {
            lock(currentConnectLock)
            {
                if(cnx == null)
                {
                    if(!string.IsNullOrEmpty(currentConnectAddress) || !string.IsNullOrEmpty(currentConnectComport))
                    {
                        PrivitixLogger.Info("System Connect", $"Machine disconnected: Connection was " + (string.IsNullOrEmpty(currentConnectAddress) ? "none" : currentConnectAddress) +
                            " (Port " + (string.IsNullOrEmpty(currentConnectComport) ? "none" : currentConnectComport));

                        // The address and port are cleared only when a connection had been
                        // recorded, so repeated null updates just reset the status text.
                        SetLEALConnection(null);
                        currentConnectAddress = string.Empty;
                        currentConnectComport = string.Empty;
                        currentConnectedStatus = false;
                    }
                    ConnectionStatus = "Disconnected";
                    return;
                }
                if(currentConnectAddress != cnx.Address || currentConnectComport != cnx.ComPortName)
                {
                    PrivitixLogger.Info("System Connect", "Connection changing from address " + (string.IsNullOrEmpty(currentConnectAddress) ? "none" : currentConnectAddress) +
                        " and com port " + (string.IsNullOrEmpty(currentConnectComport) ? "none" : currentConnectComport) + " to new address " +
                        (string.IsNullOrEmpty(cnx.Address) ? "none" : cnx.Address) + " and com port " + (string.IsNullOrEmpty(cnx.ComPortName) ? "none" : cnx.ComPortName));

                    SetLEALConnection(cnx);
                    currentConnectAddress = cnx.Address;
                    currentConnectComport = cnx.ComPortName;
                    currentConnectedStatus = cnx.Connected;
                    ConnectionStatus = LEALConnection?.Address + " (" + LEALConnection?.ComPortName + ")";
                    return;
                }
                if(currentConnectedStatus != cnx.Connected)
                {
                    currentConnectedStatus = cnx.Connected;
                    if(currentConnectedStatus)
                    {
                        ConnectionStatus = LEALConnection?.Address + " (" + LEALConnection?.ComPortName + ")";
                        return;
                    }
                    else if((string.IsNullOrEmpty(ConnectionStatus) || 
                        !(ConnectionStatus.StartsWith("Reconnecting... (") || ConnectionStatus.Contains("waiting for bus"))))
                    {
                        ConnectionStatus = "Reconnecting...";
                    }
                }
            }
        }

        /// <summary>
        /// When sending multiple modules into or out of bootstrap, this method ensures that the PFC and WiFi module are not 
        /// the last modules touched.  If these 2 modules are put in bootstrap/normal first, they'll go off line and interrupt
        /// the process.
        /// </summary>
        /// <param name="burst">true to apply "In_bootstrap", false to apply "Not_In_bootstrap".</param>
        /// <param name="excludedModules">the list of modules that should be excluded.</param>
        public void SendBootstrapBurst(bool burst, List<int> excludedModules = null)
        {
            PrivitixLogger.Info("SystemConnectModel", $"SendBootstrapBurst: Send modules {(burst ? "into" : "out of")} bootstrap.");

            if(excludedModules == null)
            {
                excludedModules = new List<int>();
            }

            // Make sure the WiFi and PFC modules are not the last modules in the burst
            int? objId = GetWifiModule();
            if(objId.HasValue)
            {
                if(!excludedModules.Contains(objId.Value))
                {
                    excludedModules.Add(objId.Value);
                }
                PrivitixLogger.Debug("SystemConnectModel", $"SendBootstrapBurst: Excluding WiFi module {objId}");
            }
            objId = GetPFCModule();
            if(objId.HasValue)
            {
                if(!excludedModules.Contains(objId.Value))
                {
                    excludedModules.Add(objId.Value);
                }
                PrivitixLogger.Debug("SystemConnectModel", $"SendBootstrapBurst: Excluding PFC module {objId}");
            }

            // Waits up to 25 s for the bus unless the board is standalone.
            int moduleCount = GetNumberOfModules();
            PrivitixLogger.Debug("SystemConnectModel", $"SendBootstrapBurst: total modules={moduleCount}, excluded count={excludedModules.Count}, burst={burst}");
            // When the count is no larger than the exclusions nothing is sent; a failed bus wait
            // yields 0 and also skips the burst.
            if(moduleCount <= excludedModules.Count)
            {
                PrivitixLogger.Warn("SystemConnectModel", "SendBootstrapBurst: Skipping burst, all modules excluded.");
                return;
            }

            string excludedModulesStr = string.Join(",", excludedModules);
            PrivitixLogger.Info("SystemConnectModel", $"SendBootstrapBurst: Sending burst={burst}, excludedModules=[{excludedModulesStr}]");

            BootstrapCommand = burst;
            LEALConnection.SendBootstrapBurst(burst, excludedModules);

            // Give it a second for system heartbeats to go out
            Thread.Sleep(1000);
            PrivitixLogger.Debug("SystemConnectModel", "SendBootstrapBurst: Burst complete, 1s delay complete.");
        }

        /// <summary>
        /// Wait for modules to booststrap and map all over again.
        /// </summary>
        public void WaitForModulesToRemap(int expectedModules, out bool mapped, int timeoutSeconds = 60)
        {
            PrivitixLogger.Info("SystemConnectModel", $"WaitForModulesToRemap: Expecting {expectedModules} modules, timeout={timeoutSeconds}s");

            int retryDelayMs = 2000;
            // Number of polls is the timeout divided by the 2-second delay, e.g. 60 s gives 30
            // polls; a timeout under 2 s gives none and reports not mapped.
            int retry = timeoutSeconds / (retryDelayMs / 1000);
            int total = retry;
            bool isMapped = false;
            while(retry-- > 0)
            {
                if(CancelUpdateToken.IsCancellationRequested)
                {
                    PrivitixLogger.Warn("SystemConnectModel", "WaitForModulesToRemap: Cancelled");
                    break;
                }

                // The bus wait is skipped, so each poll costs only the object search and the SSN
                // reads.
                int discoveredModuleCount = GetNumberOfModules(false);
                PrivitixLogger.Debug("SystemConnectModel", $"WaitForModulesToRemap: retry={total - retry}/{total}, discovered={discoveredModuleCount}, expected={expectedModules}");

                if(discoveredModuleCount >= expectedModules)
                {
                    PrivitixLogger.Info("SystemConnectModel", $"WaitForModulesToRemap: Success. Modules remapped: {discoveredModuleCount} >= {expectedModules}");
                    isMapped = true;
                    break;
                }
                Thread.Sleep(retryDelayMs);
            }
            mapped = isMapped;

            if(!mapped)
            {
                // Counts once more so the log shows the state at the moment of giving up.
                PrivitixLogger.Error("SystemConnectModel", $"WaitForModulesToRemap: TIMEOUT. Expected {expectedModules} modules, final discovered count={GetNumberOfModules(false)}");
            }
        }

        /// <summary>
        /// Example: 10 seconds at 100 ms per poll gives 100 polls. A null connection counts as
        /// disconnected, and a timeout is logged but not thrown.
        /// </summary>
        public void WaitForSystemToDisconnect(int timeoutSeconds = 10)
        {
            PrivitixLogger.Debug("WaitForSystemToDisconnect", $"Waiting up to {timeoutSeconds} seconds.");
            int delayMs = 100;
            int retry = timeoutSeconds * 1000 / delayMs;
            try
            {
                while(retry-- > 0)
                {
                    if(LEALConnection != null && LEALConnection.Connected)
                    {
                        PrivitixLogger.Debug("WaitForSystemToDisconnect", "Still connected...");
                        Thread.Sleep(delayMs);
                    }
                    else
                    {
                        PrivitixLogger.Info("WaitForSystemToDisconnect", "Disconnected");
                        return;
                    }
                }
                bool stillConnected = LEALConnection?.Connected ?? false;
                PrivitixLogger.Warn("WaitForSystemToDisconnect", $"TIMEOUT waiting for disconnect. Still connected={stillConnected}");
            }
            catch(Exception ex)
            {
                PrivitixLogger.Exception("System Connect", $"WaitForSystemToDisconnect caused an exception: ", ex);
            }
        }
        public void WaitForSystemConnectedAndBusAvailable(int timeoutSeconds = 60, bool requireBusReadyEvenOnEthernet = false)
        {
            // Starts true when already connected, so only a reconnection made during the wait
            // writes the "Connected to" entry.
            bool logged = (LEALConnection != null && LEALConnection.Connected ? true : false);

            PrivitixLogger.Info("SystemConnectModel |WaitForSystemConnectedAndBusAvailable", $"Max {timeoutSeconds} sec");

            // Always try at least 5 seconds, in case we are coming out of bootstrap.
            int retry = Math.Max(5, timeoutSeconds);
            int retries = retry;
            while(retry-- > 0)
            {
                if(CancelUpdateToken.IsCancellationRequested)
                {
                    break;
                }
                int retryCount = retries - retry;
                try
                {
                    if(CheckSystemConnected(false))
                    {
                        if(!logged)
                        {
                            PrivitixLogger.Info("WaitForSystemConnectedAndBusAvailable", "Connected to " + LEALConnection.Address + " (" + LEALConnection.ComPortName + ")");
                            logged = true;
                        }

                        // TCP/IP bootstrap + remap can leave the ARCLink bus false for a while even
                        // after the host connection is reestablished. Firmware update workflows need
                        // the socket session alive, not a strict guarantee that the bus has already
                        // been declared available, so treat any IP connection as ready to proceed.
                        if(LEALConnection is LEAL_IpConnection && !requireBusReadyEvenOnEthernet)
                        {
                            BusAvailable = true;
                            ConnectionStatus = LEALConnection?.Address + " (" + LEALConnection?.ComPortName + ")";
                            PrivitixLogger.Info("WaitForSystemConnectedAndBusAvailable", "Ethernet connection established; continuing without bus wait.");
                        }
                        else
                        {
                            ConnectionStatus = LEALConnection?.Address + " (" + LEALConnection?.ComPortName + ") - waiting for bus...";
                            PrivitixLogger.Debug("WaitForSystemConnectedAndBusAvailable", "Waiting for the bus!");
                            // Blocks on the bus wait with the full timeout, so total time can be
                            // the reconnect time plus up to timeoutSeconds more.
                            BusAvailable = WaitForBusAvailableAsync(timeoutSeconds).Result;
                            PrivitixLogger.Debug("WaitForSystemConnectedAndBusAvailable", $"Bus available? {BusAvailable}");
                        }
                        if(BusAvailable)
                        {
                            ConnectionStatus = LEALConnection?.Address + " (" + LEALConnection?.ComPortName + ")";
                        }
                        else
                        {
                            ConnectionStatus = LEALConnection?.Address + " (" + LEALConnection?.ComPortName + ") - bus not ready";
                        }
                        return;
                    }
                    else
                    {
                        ConnectionStatus = $"Reconnecting... ({retryCount}/{retries})";
                        // Each disconnected pass triggers a full connection reset, including
                        // MAC-based recovery for IP connections.
                        ResetConnection();
                    }
                }
                catch(Exception ex)
                {
                    PrivitixLogger.Exception("SystemConnectModel", "WaitForSystemConnectedAndBusAvailable ", ex);
                }

                Thread.Sleep(1000);
            }
        }
        /// <summary>
        /// Lists the modules, sends everyone out of bootstrap in one burst, waits for the link and
        /// the bus, then outside auto mode nudges stragglers one at a time. Example: the default
        /// maxWaitSeconds=2 gives retry=1, so the one-by-one loop makes a single 2-second poll
        /// before giving up.
        /// </summary>
        public void RestartAllModules(int maxWaitSeconds = 2, string csn = null, int origModuleCount = 0)
        {
            int delayms = 2000;
            maxWaitSeconds = Math.Max(2, maxWaitSeconds);
            // Number of 2-second polls for modules to leave bootstrap, at least one since
            // maxWaitSeconds is raised to 2.
            int retry = (maxWaitSeconds * 1000) / delayms;

            var moduleList = new List<PrivitixUpdaterModule>();
            // Up to ten one-second attempts to see at least the original module count; the last
            // list read is used even if short.
            for(int i = 0; i < 10; i++)
            {
                if(LEALConnected)
                {
                    moduleList = GetSystemModules(false);
                    // With origModuleCount=0 any list satisfies this test, even an empty one,
                    // which then ends the method at the next check.
                    if(moduleList?.Count >= origModuleCount)
                    {
                        break;
                    }
                }
                Thread.Sleep(1000);
            }

            if(!LEALConnected || moduleList == null || moduleList.Count == 0)
            {
                return;
            }

            // First try sending a system burst
            PrivitixLogger.Debug("System Connect", "Taking all modules out of bootstrap.", csn);
            // The burst itself can wait up to 25 s for the bus, and the next call can wait up to
            // 60 s more.
            SendBootstrapBurst(false);
            WaitForSystemConnectedAndBusAvailable(60);

            // The send burst may not have worked on the GA CC Core, so let's try sending them 1 by one until they are done.
            bool modAbsent = true;
            int count = 0;
            // In auto mode the one-by-one follow-up is skipped and the burst alone is relied on.
            if(autoProcess)
            {
                return;
            }

            // Test to see if any modules are in bootstrap
            while(modAbsent)
            {
                // Example: maxWaitSeconds=120 gives 60 polls, about two minutes, with the minute
                // entry logged at poll 30 and again at poll 60.
                if(count++ >= retry)
                {
                    PrivitixLogger.Error("System Connect", "Failed to restart all modules.", csn);
                    return;
                }
                // With 2-second polls, 30 polls is one minute.
                if(count % 30 == 0)
                {
                    PrivitixLogger.Info("System Connect", $"RestartAllModules, waited for {count / 30} minute(s)", csn);
                }
                Thread.Sleep(delayms);
                // Stragglers are handled only after all modules are back, and only the first
                // module still in bootstrap is told to leave per poll.
                if(GetSystemModules(false).Count >= moduleList.Count)
                {
                    if(AnyModulesInBoot(moduleList, out List<int> moduleIdList))
                    {
                        // Send another message to remind this module to exit boot mode
                        SetModuleBootstrap(moduleIdList.First(), false);
                    }
                    else
                    {
                        modAbsent = false;
                    }
                }
            }
        }

    }

}
