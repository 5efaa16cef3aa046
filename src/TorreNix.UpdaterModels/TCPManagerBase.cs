/*
 * Runs an over-the-air update of a module by writing a command byte to one ArcLink object and
 * reading back its state byte, completion byte and error string. SendAndApplyUpdates picks the
 * checked firmware files and then runs three steps in order: SendFiles, InstallFiles and
 * SwitchToUpdate. It stops at the first step that fails and records why in LastErrorDescription.
 * The object number comes from the constructor, and the four attribute numbers are protected
 * properties that a derived class assigns. SwitchToUpdate pauses keep-alive and auto-reconnect,
 * waits for the link to drop and come back, and polls the bus remap. Meanwhile a background task
 * advances the shared TotalProgress, which is reported to listeners through SetProgressBar.
 */
using LEAL;
using LEAL.ArcLink;

using DraveTec;

using SydeRen;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace TorreNix.UpdaterModels
{
    /// <summary>
    /// Presenter for the File Transfer window, or to support an embeded implementation
    /// </summary>
    public abstract class TCPManagerBase
    {
        /// <summary>
        /// Progress of sending file 
        /// </summary>
        public event LEAL_Connection.SendFileProgressHandler SetProgressBar;

        /// <summary>
        /// Whether or not to restart after an update has been implemented
        /// </summary>
        public bool BypassRestart = false;

        /// <summary>
        /// Every attribute read and write below goes through this model's LEALConnection, which can
        /// be null when no machine is connected.
        /// </summary>
        protected SystemConnectModel systemConnect;

        protected TorreNixAccess? AppAccess;

        /// <summary>
        /// Filled from GetServerIPAddress at the start of each SendAndApplyUpdates call and then
        /// handed to SendFiles and UploadFilesAsync.
        /// </summary>
        protected string serverAddress = "";

        /// <summary>
        /// Runtime type name used by LogStatus as the log source, so messages from a subclass are
        /// tagged with that subclass's name.
        /// </summary>
        private string derivedType;

        /// <summary>
        /// Backing value for TotalProgress, which is shared by SwitchToUpdate, the background
        /// progress task and the wait helpers.
        /// </summary>
        private int totalProgress=0;

        /// <summary>
        /// ArcLink object that holds the update attributes; when null, every command and read
        /// helper returns its default (false, Unknown, 0 or empty) and SendAndApplyUpdates fails.
        /// </summary>
        protected int? updateObj;

        /// <summary>
        /// Address of the file server the module receives files from
        /// </summary>
        /// <returns></returns>
        protected abstract string GetServerIPAddress();

        /// <summary>
        /// updateObj and access are optional, but without updateObj none of the update operations
        /// can reach the module.
        /// </summary>
        protected TCPManagerBase(SystemConnectModel systemConnect, int? updateObj = null, TorreNixAccess? access = null)
        {
            this.systemConnect = systemConnect;
            this.AppAccess = access;
            this.updateObj = updateObj;
            // GetType returns the most-derived type, so this is the subclass name rather than
            // TCPManagerBase.
            this.derivedType = this.GetType().Name;
        }
        /// <summary>
        /// Last error message
        /// </summary>
        public string LastErrorDescription { get; protected set; }

        /// <summary>
        /// ArcLink attribute for sending update commands
        /// </summary>
        protected int UpdateCommandAttribute
        {
            // Stays 0 until assigned; SendUpdateCommand writes the command byte here, and
            // UpdateAttributesExist requires it together with the other three attributes.
            get; set;
        }

        /// <summary>
        /// ArcLink attribute for reading update state
        /// </summary>
        protected int UpdateStateAttribute
        {
            get; set;
        }

        /// <summary>
        /// ArcLink attribute for reading update percent completion
        /// </summary>
        protected int UpdateCompletionAttribute
        {
            get; set;
        }

        /// <summary>
        /// ArcLink attribute for reading update/transfer error
        /// </summary>
        protected int UpdateErrorAttribute
        {
            get; set;
        }

        /// <summary>
        /// Written by GetUpdateState after every read and set directly to SwitchingToUpdate by
        /// SwitchToUpdate; GetCurrentUpdateState returns it without touching the connection.
        /// </summary>
        private TCPUpdateState currentState { get; set; }

        /// <summary>
        /// Complete progress
        /// </summary>
        protected int TotalProgress
        {
            get
            {
                return totalProgress;
            }
            set
            {
                // Only the upper bound is clamped: setting 120 stores 100, but a negative value is
                // stored as given.
                totalProgress = Math.Min(value, 100);
            }
        }

        #region Control Methods

        /// <summary>
        /// The last over the air state read from the system
        /// </summary>
        /// <returns></returns>
        public TCPUpdateState GetCurrentUpdateState()
        {
            // Returns the cached value from the last GetUpdateState call or state change, so it
            // can be stale.
            return this.currentState;
        }

        /// <summary>
        /// Wait for the system to map
        /// </summary>
        /// <param name="timeoutSeconds"></param>
        /// <returns></returns>
        protected bool SystemIsMapped(CancellationToken token, int timeoutSeconds = 60)
        {
            // Polls RemapBus on object 0 about once per second and reports mapped only after
            // enough true reads have accumulated.
            bool systemMapped = false;
            // Counts reads that returned true; a false read neither adds to the count nor resets
            // it, but an ArcLinkError does reset it.
            int tries = 0;
            int nRetry = 0;

            // Derived from the caller's value before the clamp below; for example, 10 gives 8, so
            // nine true reads are needed because the comparison uses the post-incremented counter.
            int retries = timeoutSeconds - 2;

            bool isAvailable = false;

            // Clamps only the loop limit, which is checked after each pass; with 10 the loop ends
            // after at most 12 passes, which leaves room for the nine true reads.
            timeoutSeconds = Math.Max(10, timeoutSeconds);
            LogStatus("Waiting for system to remap.");
            while (!systemMapped)
            {
                try
                {
                    if (systemConnect.LEALConnection != null && systemConnect.LEALConnection.Connected)
                    {
                        // The final argument is passed as true on every connection read in this
                        // file.
                        if (systemConnect.LEALConnection.ReadBooleanAttribute(0, LEAL.ArcLink.Attributes.General.RemapBus, true))
                        {
                            if (!isAvailable)
                            {
                                LogStatus("Bus Available!");
                                isAvailable = true;
                            }
                            // The post-increment compares the old count, so with retries at 8 the
                            // ninth true read sets systemMapped.
                            systemMapped = tries++ >= retries;
                        }
                    }
                    else
                    {
                        LogStatus("No Connection.");
                    }
                }
                catch (LEAL.ArcLinkError)
                {
                    systemMapped = false;
                    // Any ArcLink error restarts the count, so the true reads before it no longer
                    // count toward being mapped.
                    tries = 0;
                }
                if (!systemMapped)
                    Thread.Sleep(1000);
                // Cancellation is checked only here, after the one-second sleep, so it takes
                // effect within roughly a second.
                if (nRetry++ > timeoutSeconds || token.IsCancellationRequested)
                    break;
            }
            LogStatus("System is " + (systemMapped ? "mapped" : "not mapped"));
            return systemMapped;
        }

        /// <summary>
        /// Writes at Info level under the subclass name; an exception from Info is caught and
        /// passed to the logger's Exception call.
        /// </summary>
        protected void LogStatus(string msg)
        {            
            try
            {
                PrivitixLogger.Info(derivedType ?? "", msg);
            }   
            catch (Exception ex)
            {
                PrivitixLogger.Exception(derivedType ?? "", "LogStatus failed due to exception: ", ex);
            }
        }

        protected void OnSetProgressBar(double percentProgress)
        {
            try
            {
                // Values at or below 0 and above 100 are dropped without raising the event;
                // SendFiles passes -1 on upload failure, so that call reaches no listener.
                if (percentProgress > 0 && percentProgress <= 100)
                {
                    PrivitixLogger.Debug("TCPManagerBase", $"OnSetProgressBar Progress={percentProgress} ");
                    this.SetProgressBar?.Invoke(percentProgress);
                }
            }
            catch (Exception ex)
            {
                // An exception thrown by a subscriber is logged here instead of propagating into
                // the update sequence.
                PrivitixLogger.Exception("TCPManagerBase", "SetProgressBar failed once due to exception: ", ex);
            }
        }

        /// <summary>
        /// Check to see if the module supports file transfer/update functionality 
        /// </summary>
        /// <returns>True if the module supports OTA update, false otherwise</returns>
        protected bool ModuleSupportsTransfer()
        {
            // Probes support by reading the state attribute; the byte read is ignored, and any
            // exception, including a missing attribute, yields false.
            bool rVal = false;
            try
            {
                if (this.systemConnect.LEALConnection != null)
                {
                    if (this.updateObj != null)
                    {
                        byte state = this.systemConnect.LEALConnection.ReadByteAttribute(updateObj.Value, UpdateStateAttribute, true);
                        rVal = true;
                    }
                }
            }
            catch (Exception) { rVal = false; }
            return rVal;
        }

        /// <summary>
        /// Send a list of files to a module and have it apply them
        /// Developer Only (sort of)
        /// </summary>
        /// <param name="firmwares"></param>
        /// <returns>Boolean indicating the install was successful</returns>
        public async Task<bool> SendAndApplyUpdates(PrivitixFirmware[] firmwares, CancellationToken token)
        {
            // The connection is checked first because UpdateAttributesExist calls it without a
            // null check of its own.
            if (this.systemConnect.LEALConnection == null)
            {
                this.LastErrorDescription = "Machine is not connected.";
                PrivitixLogger.Warn("TCPManagerBase", "SendFile>No connection available, cannot send files!");
                return false;
            }
            if (!this.UpdateAttributesExist())
            {
                this.LogStatus("One or more update attributes is missing.");
                return false;
            }

            try
            {
                if (this.updateObj == null)
                {
                    this.LastErrorDescription = "Object to manage update is unavailable.";
                    PrivitixLogger.Warn("TCPManagerBase", "SendFile>No update object available, cannot send files!");
                    return false;
                }

                try
                {
                    // Only NotSupportedException is mapped to "Server is unavailable"; any other
                    // exception falls through to the outer catch, which returns false.
                    serverAddress = this.GetServerIPAddress();
                }
                catch (NotSupportedException exOp)
                {
                    this.LastErrorDescription = "Server is unavailable.";
                    PrivitixLogger.Warn("TCPManagerBase", exOp.Message);
                    return false;
                }
                this.LogStatus($"Sending to Server: {serverAddress}");

                // Get firmware files to send
                List<string> files2Send = new List<string>();
                // A firmware is selected only if it is non-null, checked, present on disk, and
                // flagged for FTP or HTTP transfer.
                foreach(PrivitixFirmware firmware in firmwares)
                {
                    if (firmware != null && firmware.CheckFlag && File.Exists(firmware.FileName))
                    {                        
                        if (firmware.FTPTransfer || firmware.HTTPTransfer)
                        {
                            files2Send.Add(firmware.FileName);
                        }
                    }
                }
                // Having nothing to send counts as success, and no command is sent to the module
                // in that case.
                if (files2Send.Count == 0)
                {
                    return true;
                }

                // send and uncompress files
                bool isInstalled = await this.SendFiles(files2Send, token, serverAddress);
                // Each later step runs only if the earlier one succeeded, and the message for the
                // failing step is the one kept.
                if (isInstalled)
                {
                    isInstalled = this.InstallFiles(token);
                    if (!isInstalled)
                    {
                        this.LastErrorDescription = "Failed to install the update.";
                    }
                }
                else
                {
                    this.LastErrorDescription = "Failed to transfer file to module.";
                }

                if (isInstalled)
                {
                    isInstalled = this.SwitchToUpdate(token);
                    if (!isInstalled)
                    {
                        this.LastErrorDescription = "Failed to switch to the update.";
                    }
                }
                // Re-applies the same filter so that only the files just applied are unchecked; a
                // repeat call then skips them.
                if (isInstalled)
                {
                    //uncheck all files to be updated
                    foreach (PrivitixFirmware firmware in firmwares)
                    {
                        // File existence is checked again, so a firmware whose file disappeared
                        // during the update stays checked.
                        if (firmware != null && firmware.CheckFlag && File.Exists(firmware.FileName))
                        {
                            if (firmware.FTPTransfer || firmware.HTTPTransfer)
                            {
                                firmware.CheckFlag = false;
                            }
                        }
                    }
                }
                else if (string.IsNullOrEmpty(this.LastErrorDescription))
                {
                    // The transfer, install or switch message set above is kept.
                    this.LastErrorDescription = "Failed to switch to updated software";
                }
                // The module's error string is read on success and failure alike; it is only
                // logged and does not change the result.
                string msg = this.GetUpdateError();
                if (!String.IsNullOrEmpty(msg))
                {
                    this.LogStatus("SendFile: Update Error>" + msg);
                }
                return isInstalled;

            }
            catch (Exception ex)
            {
                // LastErrorDescription is not set on this path, so it keeps whatever value it held
                // before the exception.
                PrivitixLogger.Exception("TCPManagerBase", "Uploading file(s) failed due to exception: ", ex);
            }
            return false;
        }

        /// <summary>
        /// Send the list of files to the module and directs it to transfer them
        /// </summary>
        /// <param name="files2Send">File to be transfered</param>
        /// <param name="token">Cancellation Token</param>
        /// <param name="server">File Server Address</param>
        /// <param name="proxyRequired">Not used</param>
        /// <returns>Boolean Indicating the success of the operation</returns>
        private async Task<bool> SendFiles(List<string> files2Send, CancellationToken token, string server, bool proxyRequired=false)
        {
            try
            {
                // An empty list is treated as failure here, although SendAndApplyUpdates returns
                // before calling with one.
                if (files2Send.Count <= 0)
                    return false;

                if (!this.ModuleSupportsTransfer())
                    return false;

                // Idle is sent and its result ignored, followed by a 500 ms pause before
                // ReceiveFiles is sent.
                this.SendUpdateCommand(TCPUpdateCommand.Idle);
                Thread.Sleep(500);

                if (!this.SendUpdateCommand(TCPUpdateCommand.ReceiveFiles))
                {
                    return false;
                }
                this.LogStatus($"Waiting for server to start receiving files...");
                // The countdown runs from 60 to 0 with 500 ms sleeps, so the wait gives up after
                // 61 polls, about 30.5 seconds.
                int nWaitForThread = 60;
                // GetUpdateState returns Unknown when a read fails, so read errors keep the loop
                // waiting instead of ending it.
                while (this.GetUpdateState() != TCPUpdateState.ReceivingFiles)
                {
                    Thread.Sleep(500);
                    if (nWaitForThread-- <= 0)
                    {
                        this.LogStatus("Upload failed: Server not receiving files.");
                        return false;
                    }
                }

                bool uploadCompleted = false;
                try
                {
                    // Exceptions from the upload are caught here and logged with any inner
                    // message, then treated as a failed upload.
                    uploadCompleted = await this.UploadFilesAsync(files2Send, token, server);
                }
                catch (Exception ex)
                {
                    this.LogStatus("Upload failed: " + ex.Message);
                    if (ex.InnerException != null)
                        this.LogStatus("Upload error: " + ex.InnerException.Message);
                }

                // If upload succeeded, continue to update module
                if (uploadCompleted)
                {
                    this.LogStatus("File uploaded");
                    return true;
                }
                // -1 falls outside the range OnSetProgressBar forwards, so no progress event is
                // raised here.
                this.OnSetProgressBar(-1);
                this.LogStatus("Failed to Upload File.  Cannot continue Installation");
                // Returns the module to Idle so it stops expecting files.
                this.SendUpdateCommand(TCPUpdateCommand.Idle);
                return false;
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception("SendFiles", "Exception: ", ex);
            }
            return false;
        }

        /// <summary>
        /// Upload the given files to the file transfer server
        /// </summary>
        /// <param name="filesToSend">Files to upload</param>
        /// <param name="token">Cancellation Token</param>
        /// <param name="server">File Server</param>
        /// <returns>Boolean Indicating the success of the operation</returns>
        protected virtual async Task<bool> UploadFilesAsync(List<string> filesToSend, CancellationToken token, string server)
        {
            // The base version uploads nothing and reports success; it is virtual so that a
            // derived class can perform the real transfer.
            return true;
        }

        #endregion Control Methods

        #region Command/Status Reading

        /// <summary>
        /// Send an update command to the system
        /// </summary>
        /// <param name="cmd">Command to send</param>
        /// <returns>Boolean indicating the success of the operation</returns>
        protected bool SendUpdateCommand(TCPUpdateCommand cmd)
        {
            // True only when the write returns without throwing; an ArcLinkError is logged, and
            // any other exception gives false with no log entry.
            bool rVal = false;
            try
            {
                if (this.systemConnect.LEALConnection != null)
                {
                    if (this.updateObj != null)
                    {
                        try
                        {
                            // The enum value is cast to a byte, so the command's numeric value
                            // must fit in one byte.
                            this.systemConnect.LEALConnection.WriteByteAttribute(updateObj.Value, UpdateCommandAttribute, (byte)cmd);
                            rVal = true;
                        }
                        catch (LEAL.ArcLinkError e)
                        {
                            PrivitixLogger.Error("TCPManagerBase", "Failed to send update command " + e.Message);
                        }
                    }
                }
            }
            catch (Exception) { }
            return rVal;
        }

        /// <summary>
        /// Get the current update state of the selected module
        /// </summary>
        /// <returns></returns>
        protected TCPUpdateState GetUpdateState()
        {
            // Reads the state byte and casts it to the enum; any failure gives Unknown, which is
            // also cached in currentState.
            TCPUpdateState rVal = TCPUpdateState.Unknown;
            try
            {
                if (this.systemConnect.LEALConnection != null)
                {
                    if (this.updateObj != null)
                    {
                        try
                        {
                            rVal = (TCPUpdateState)this.systemConnect.LEALConnection.ReadByteAttribute(updateObj.Value, UpdateStateAttribute, true);
                        }
                        catch (LEAL.ArcLinkError) { rVal = TCPUpdateState.Unknown; }
                    }
                }
            }
            catch (Exception) { rVal = TCPUpdateState.Unknown; }
            this.currentState = rVal;
            return rVal;
        }

        /// <summary>
        /// Get the percent complete of the selected update
        /// e.g. files transferred/extracted
        /// </summary>
        /// <returns>A percentage as an integer</returns>
        protected int GetUpdateCompletion()
        {
            // Returns 0 on any failure, which cannot be told apart from a genuine 0 percent.
            int rVal = 0;
            try
            {
                // This is the only helper that also guards against systemConnect itself being
                // null.
                if (this.systemConnect?.LEALConnection!=null)
                {
                    if (this.updateObj != null)
                    {
                        try
                        {
                            rVal = this.systemConnect.LEALConnection.ReadByteAttribute(updateObj.Value, UpdateCompletionAttribute, true);
                        }
                        catch (LEAL.ArcLinkError) { }
                    }
                }
            }
            catch (Exception) { }            
            return rVal;
        }

        /// <summary>
        /// Get an update error string from the module if one exists
        /// </summary>
        /// <returns>A string with a description of the error</returns>
        protected string GetUpdateError()
        {
            // Empty when the module reports no error and also when the read fails.
            string rVal = "";
            try
            {
                if (this.systemConnect.LEALConnection != null)
                {
                    if (this.updateObj != null)
                    {
                        try
                        {
                            rVal = this.systemConnect.LEALConnection.ReadStringAttribute(updateObj.Value, UpdateErrorAttribute);
                        }
                        catch (LEAL.ArcLinkError) { }
                    }
                }
            }
            catch (Exception) { }
            return rVal;
        }

        #endregion Command/Status Reading        

        #region Over The Air Commands

        /// <summary>
        /// Instruct a module to install the transferred files
        /// </summary>
        /// <returns></returns>
        virtual protected bool InstallFiles(CancellationToken token)
        {
            // The base version reports success without sending any command; it is virtual so a
            // derived class can supply the install step.
            return true;
        }

        /// <summary>
        /// Instruct a module to apply a downloaded update
        /// </summary>
        /// <returns></returns>
        virtual protected bool SwitchToUpdate(CancellationToken token)
        {
            int tries = 0;

            bool doneWaitingForReconnect = false;
            int? numberOfModules = null;
            CancellationTokenSource cancelProgress=new CancellationTokenSource();
            // With BypassRestart set, this reports 100 percent and returns true without sending
            // SwitchToUpdate or waiting for a reset.
            if (this.BypassRestart)
            {
                try
                {
                    this.OnSetProgressBar(100d);
                }
                catch { cancelProgress.Dispose(); }
                cancelProgress.Dispose();
                return true;
            }

            try
            {
                this.LogStatus("Switching to Update");
                // Cannot really know when update will finish - wait some seconds and....
                if (this.systemConnect.LEALConnection.Connected)
                {
                    // The module count is captured before the switch so it can be compared after
                    // remapping; if not connected, it stays null and no command is sent, but the
                    // waits below still run.
                    numberOfModules = this.systemConnect.GetNumberOfModules(true);
                    if (!this.SendUpdateCommand(TCPUpdateCommand.SwitchToUpdate))
                    {
                        this.LogStatus("Failed to switch to update!");
                        return false;
                    }
                }                

                PrivitixLogger.Debug("TCPManagerBase", "Pause LEALConnection KeepAlive");
                // Both flags stay paused through the reset wait; the finally block clears them
                // again on every exit from the try.
                this.systemConnect.LEALConnection.PauseKeepAlive = true;
                this.systemConnect.LEALConnection.PauseAutoReconnect = true;

                this.currentState = TCPUpdateState.SwitchingToUpdate;
                // The displayed progress is capped at 90 at this point, leaving the rest for the
                // reconnect phase.
                this.OnSetProgressBar(Math.Min(this.TotalProgress, 90));
                this.LogStatus("Resetting system");
                Thread.Sleep(1000);
                this.LogStatus("Wait for system disconnect.");
                // Over TCP, each pass reads VendorID on object 0, ignores any error, and sleeps 5
                // seconds; only Connected becoming false or cancellation ends the loop.
                if (this.systemConnect.LEALConnection is LEAL_TcpConnection)
                {
                    while (this.systemConnect.LEALConnection.Connected)
                    {
                        PrivitixLogger.Debug("TCPManagerBase", "Still connected");
                        if (token.IsCancellationRequested)
                        {
                            // Cancellation returns false here, and the finally block still clears
                            // the paused flags.
                            return false;
                        }
                        try
                        {
                            PrivitixLogger.Debug("TCPManagerBase", "Still connected...poll VendorID");
                            ushort vendorID;
                            this.systemConnect.ReadShortAttribute(0, LEAL.ArcLink.Attributes.General.VendorID, out vendorID, true);
                        }
                        catch { PrivitixLogger.Debug("TCPManagerBase", "Exception, Read Vendor ID"); }
                        Thread.Sleep(5000);
                        PrivitixLogger.Debug("TCPManagerBase", $"Continue WHILE Loop");
                    }
                    // start progress bar.
                    Task.Run(delegate {
                            // Runs without being awaited; it adds 1 to TotalProgress every 2000 ms
                            // up to 90 until cancelProgress is cancelled, so 30 seconds adds about
                            // 15 points.
                            this.UpdateProgress(cancelProgress.Token, 90, 1, 2000);
                        });
                    Thread.Sleep(TimeSpan.FromSeconds(30)); // 30 Second

                    PrivitixLogger.Debug("TCPManagerBase", "Re-enable LEALConnection KeepAlive");
                    this.systemConnect.LEALConnection.PauseAutoReconnect = false;
                    this.systemConnect.LEALConnection.PauseKeepAlive = false;

                    this.LogStatus("Wait for system reconnect");
                    // Progress keeps stepping during this wait and stops only when the token is
                    // cancelled on the next line.
                    this.systemConnect.WaitForSystemConnectedAndBusAvailable(120, false);                    
                    cancelProgress.Cancel();
                } 
                else if (this.systemConnect.LEALConnection is LEAL_UdpConnection)
                {
                    // Since UDP doesn't use LEAL's keep-alive mechansim, we need to manually force a disconnect.
                    PrivitixLogger.Debug("TCPManagerBase", "Disconnect UDP connection.");
                    // Unlike the TCP branch, this does not call
                    // WaitForSystemConnectedAndBusAvailable; reconnecting is left to the retry
                    // loop below.
                    this.systemConnect.LEALConnection.Disconnect(false);

                    Task.Run(delegate {
                        this.UpdateProgress(cancelProgress.Token, 90, 1, 2000);
                    });
                    Thread.Sleep(TimeSpan.FromSeconds(30)); // 30 Second

                    PrivitixLogger.Debug("TCPManagerBase", "Re-enable LEALConnection KeepAlive");
                    this.systemConnect.LEALConnection.PauseAutoReconnect = false;
                    this.systemConnect.LEALConnection.PauseKeepAlive = false;
                    cancelProgress.Cancel();
                }
                // If we failed to reconnect and no reboot detected: at most three rounds
                while (!doneWaitingForReconnect && tries++ < 3)
                {
                    // A connection still down after the fixed pause is reset, and any exception
                    // from the reset is ignored before the 5-second pause.
                    if (!this.systemConnect.LEALConnection.Connected)
                    {
                        this.LogStatus("Resetting the connection.");
                        try
                        {
                            this.systemConnect.ResetConnection();
                            Thread.Sleep(5000);
                        }
                        catch
                        { }
                    }
                    this.LogStatus($"Update complete. Waiting for system to reboot/remap");
                    // Up to 50 attempts per round; each SystemIsMapped call with 10 can take about
                    // 12 seconds, followed by a 1-second sleep.
                    for (int i = 0; i < 50; i++)
                    {
                        if (token.IsCancellationRequested)
                            return false;
                        if (this.SystemIsMapped(token,10))
                        {
                            // Without a module count from before the switch, any successful remap
                            // ends the wait; otherwise the remapped count must match it exactly.
                            if (numberOfModules == null)
                            {
                                doneWaitingForReconnect = true;
                                break;
                            }
                            else if (numberOfModules == this.systemConnect.GetNumberOfModules(true))
                            {
                                this.LogStatus($"{numberOfModules} modules are mapped.");
                                doneWaitingForReconnect = true;
                                break;
                            }
                        }
                        // A lost connection ends this round early so that the next outer round can
                        // reset it.
                        if (this.systemConnect.LEALConnection == null || !this.systemConnect.LEALConnection.Connected)
                        {
                            break;
                        }                        
                        // The post-increment shows the old value, capped at 99, while
                        // TotalProgress itself climbs up to 100.
                        this.OnSetProgressBar(Math.Min(this.TotalProgress++, 99));
                        Thread.Sleep(1000);
                    }
                }
                // 100 percent is reported even when the wait failed; the return value, not the
                // progress bar, tells the caller the outcome.
                this.OnSetProgressBar(100);
                PrivitixLogger.Debug("TCPManagerBase", "Re-enable LEALConnection KeepAlive");
                return doneWaitingForReconnect;
            }
            catch(Exception ex)
            {
                PrivitixLogger.Exception("HTTP/FTP Send", "SwitchToUpdate exception: ", ex);
            }
            finally
            {
                this.systemConnect.LEALConnection.PauseAutoReconnect = false;
                this.systemConnect.LEALConnection.PauseKeepAlive = false;
                if (cancelProgress != null)
                    cancelProgress.Dispose();
            }

            if (cancelProgress != null)
                cancelProgress.Dispose();
            return doneWaitingForReconnect;
        }

        /// <summary>
        /// Wait while a module applies an update and resets
        /// </summary>
        /// <returns></returns>
        virtual protected void WaitForApplyUpdateAndReset()
        {
            // Waits a fixed 100 seconds without checking the connection, adding 1 to TotalProgress
            // each second and showing at most 95.
            this.LogStatus("Wait for system reconnect.");
            int numIters = 100;
            int retry = 0;
            while (retry < numIters)
            {
                this.OnSetProgressBar(Math.Min(this.TotalProgress++, 95));
                Thread.Sleep(1000);
                retry++;
            }
        }

        protected void UpdateProgress(CancellationToken token, int endProgress=100, int step=1, int msStepWait = 1000)
        {            
            // Cancellation is checked once per step, so stopping can lag by up to msStepWait.
            while (!token.IsCancellationRequested)
            {
                // Caps at endProgress and also pulls a higher value down: at 95 with an end of 90,
                // TotalProgress becomes 90.
                this.TotalProgress = Math.Min(endProgress, this.TotalProgress + step);
                this.OnSetProgressBar(this.TotalProgress);
                Thread.Sleep(msStepWait);
            }
        }

        /// <summary>
        /// Wait to see if it reconnects after an applyupdate command
        /// </summary>
        virtual protected void WaitForReconnect()
        {
            // Waits up to 120 one-second steps and ends early, reporting 100, as soon as the
            // connection reports Connected.
            this.LogStatus("Wait for system reconnect.");
            int numIters = 120;
            int prevProgress = this.TotalProgress;
            // Each step adds the starting value divided by 120; starting at 60, that is 0.5 per
            // step, so step 10 sets 65, and the setter caps the value at 100 in later steps.
            float diffIter = (float)this.TotalProgress / (float)numIters;
            for (int i = 0; i < numIters; i++)
            {
                this.TotalProgress = prevProgress + (int)(diffIter * i);
                // The displayed value is capped at 95 until a connection is seen.
                this.OnSetProgressBar(Math.Min(this.TotalProgress, 95));
                if (this.systemConnect.LEALConnection.Connected)
                {
                    this.LogStatus("System connected!");
                    this.OnSetProgressBar(100);
                    Thread.Sleep(1000);
                    break;
                }
                Thread.Sleep(1000);
            }
        }

        

        /// <summary>
        /// Determine if the ArcLink attributes required for update exist
        /// </summary>
        /// <returns>Boolean indicating success</returns>
        protected bool UpdateAttributesExist()
        {
            // A null updateObj short-circuits to false; otherwise all four attributes must exist,
            // and the check stops at the first one that is missing.
            return (this.updateObj != null && this.systemConnect.LEALConnection.AttributeExists(this.updateObj.Value, UpdateCommandAttribute)
                && this.systemConnect.LEALConnection.AttributeExists(this.updateObj.Value, UpdateCompletionAttribute)
                && this.systemConnect.LEALConnection.AttributeExists(this.updateObj.Value, UpdateErrorAttribute)
                && this.systemConnect.LEALConnection.AttributeExists(this.updateObj.Value, UpdateStateAttribute));
        }
        #endregion
    }
}
