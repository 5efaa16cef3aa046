/*
 * Implements the gRPC updater service as one instance that connects to a target over TCP, prepares
 * its modules and runs a firmware update in the background. The constructor reads and validates a
 * configuration file from the working directory. Connect opens the connection on a worker task,
 * which builds the update model and sets readyToUpdate. StartUpdate runs the update if that
 * preparation succeeded and otherwise marks the state Failed, while GetStatus, CancelUpdate,
 * GetSystemInfo and GetFileNames read or stop the same model. The fields state, updateRunning,
 * readyToUpdate and moduleUpdater are written both by gRPC calls and by background work. The
 * expected order is Connect, poll GetStatus until ConnectedIdle, then StartUpdate.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using DraveTec;
using MivaVio.SystemUpdate.Proto;
using TorreNix.UpdaterModels;

namespace SystemUpdaterService
{
    /// <summary>
    /// Defines the <see cref="SystemUpdater" />
    /// </summary>
    public class SystemUpdater : Updater.UpdaterBase
    {
        /// <summary>
        /// Defines the readyToUpdate
        /// </summary>
        private bool readyToUpdate;

        /// <summary>
        /// Defines the updateRunning
        /// </summary>
        private bool updateRunning;

        /// <summary>
        /// Defines the state
        /// </summary>
        private StatusResponse.Types.State state;

        /// <summary>
        /// Defines the appsAccess
        /// </summary>
        private TorreNixAccess appsAccess;

        /// <summary>
        /// Defines the systemConfig
        /// </summary>
        private SystemConfigModel systemConfig;

        /// <summary>
        /// Defines the systemConnect
        /// </summary>
        private SystemConnectModel systemConnect;

        /// <summary>
        /// Defines the moduleUpdater
        /// </summary>
        private ModuleUpdaterModel moduleUpdater;

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemUpdater"/> class.
        /// </summary>
        public SystemUpdater()
        {
            // Access level handed to every ModuleUpdaterModel this instance builds; nothing else
            // assigns it.
            appsAccess = TorreNixAccess.API_ONLY;
            // The app name is everything before the first dot of the friendly name, so a name with
            // no dot is used whole.
            string appName = AppDomain.CurrentDomain.FriendlyName.Split('.')[0];
            PrivitixLogger.SetAppName(appName);
            // A missing or invalid file only logs an error and leaves systemConfig null or
            // unvalidated; construction still succeeds, and InitializeModels rejects it later
            // during Connect.
            LoadConfigurationFile();
        }

        /// <summary>
        /// The LoadConfigurationFile
        /// </summary>
        private void LoadConfigurationFile()
        {
            // The search starts from the process's working directory, not necessarily the
            // executable's folder.
            string path = Directory.GetCurrentDirectory();
            
            string filename = SystemConfigModel.FindConfigFile(path);
            // A returned name that is not found as given is retried joined to the searched
            // directory.
            if (!string.IsNullOrEmpty(filename) && !File.Exists(filename))
            {
                filename = Path.Combine(path, filename);
            }

            // Both an empty result and a name that still does not exist end here, leaving
            // systemConfig null.
            if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
            {
                PrivitixLogger.Error("Updater", string.Format("The configuration file, {0} is not defined or does not exist, STOP", string.IsNullOrEmpty(filename) ? "null" : filename));
                return;
            }

            this.systemConfig = new SystemConfigModel();
            this.systemConfig.ReadAndValidateConfigFile(filename, false);

            // Reading reports problems through these two flags rather than by returning early, so
            // an unready or unvalidated model is still kept in systemConfig; InitializeModels
            // checks the same flags again.
            if (!this.systemConfig.ConfigReady || !this.systemConfig.ConfigValidated)
            {
                // Each flag adds "not " only when false, so a ready but unvalidated file logs
                // "ready and not validated".
                PrivitixLogger.Error("Updater", string.Format("Configuration status, {0} ready and {1} validated, STOP", this.systemConfig.ConfigReady ? string.Empty : "not ", this.systemConfig.ConfigValidated ? string.Empty : "not "));
                return;
            }
            PrivitixLogger.Info("Updater", string.Format($"File {systemConfig.ConfigFileName} is valid."));
        }


        /// <summary>
        /// The ConnectAsync
        /// </summary>
        /// <param name="ipAddress">The ipAddress<see cref="string"/></param>
        /// <param name="port">The port<see cref="int"/></param>
        private void ConnectAsync(string ipAddress, int port)
        {
            // Runs on a thread-pool task so Connect returns at once; the outcome is reported only
            // through state, which becomes Idle on failure or ConnectedIdle on success.
            Task.Run(() =>
            {
                LEAL.LEAL_Connection lealConnection = null;
                if (!string.IsNullOrEmpty(ipAddress))
                {
                    // A port of 0 is passed as null so SetLealConnection uses its default port; an
                    // empty host skips connecting and falls into the failure branch below.
                    lealConnection = SetLealConnection(port == 0 ? null : port.ToString(), ipAddress);
                }

                // A connection whose module manager does not report a connected system counts as a
                // failure and is closed before returning.
                if (lealConnection is null || !lealConnection.ModuleManager.CheckSystemConnected())
                {
                    lealConnection?.Disconnect();
                    PrivitixLogger.Error("Updater", "Failed to establish connection to the target.");
                    state = StatusResponse.Types.State.Idle;
                    return;
                }

                // The connection this one replaces is closed.
                systemConnect?.LEALConnection?.Disconnect();
                systemConnect = new SystemConnectModel(lealConnection, true, false);

                if (systemConnect is null)
                {
                    PrivitixLogger.Error("Updater", "Failed to initialize connection model.");
                    state = StatusResponse.Types.State.Idle;
                    return;
                }

                systemConnect.UpdateConnectionStatus(lealConnection);
	            Thread.Sleep(1000); // Give it a sec to settle.

                // InitializeModels signals failure only by setting state to Idle, so that value is
                // checked to avoid overwriting it with ConnectedIdle. A failed
                // PrepareSystemForUpdate does not touch state, so the service then reports
                // ConnectedIdle with readyToUpdate false, and StartUpdate will fail.
                InitializeModels();
                if (state == StatusResponse.Types.State.Idle)
                    return;

                state = StatusResponse.Types.State.ConnectedIdle;
                PrivitixLogger.Info("Updater","System update successfully connected.");

            });
        }
        
        /// <summary>
        ///  Sets Socket Communications Connection to lealConnection object.
        /// </summary>
        /// <param name="tcpPort">The requested TCP port</param>
        /// <param name="ipAddress">The address of the target</param>
        /// <returns>The established connection</returns>
        
        private static LEAL.LEAL_Connection SetLealConnection(string tcpPort, string ipAddress)
        {
            LEAL.LEAL_Connection lealConnection = null;
            // Used when no port is given or the text is not an integer; for example, "abc"
            // connects to 4321.
            var defaultTcpPort = 4321;

            // The two branches are exclusive. From ConnectAsync, a port of 5000 arrives as "5000"
            // and is used, while 0 arrives as null and becomes 4321.
            if (!string.IsNullOrEmpty(tcpPort))
            {
                PrivitixLogger.Info("Updater", "requested port = " + tcpPort);

                if (!int.TryParse(tcpPort, out int portNum))
                {
                    portNum = defaultTcpPort;
                }
                var tcpConnection = new LEAL.LEAL_TcpConnection(ipAddress, portNum);
                tcpConnection.Connect();
                lealConnection = tcpConnection;
                PrivitixLogger.Info("Updater", "System update established TCP connection to " + ipAddress + " : " + portNum.ToString());
            }

            //Use default port if no port was requested.
            if (string.IsNullOrEmpty(tcpPort))
            {
                var tcpConnection = new LEAL.LEAL_TcpConnection(ipAddress, defaultTcpPort);
                tcpConnection.Connect();
                lealConnection = tcpConnection;
                PrivitixLogger.Info("Updater", "Established connection to " + ipAddress + " : " + defaultTcpPort.ToString());
            }

            // One branch always runs, so a connection object is returned whether or not it reached
            // the target; ConnectAsync judges that with CheckSystemConnected.
            return lealConnection;
        }

        /// <summary>
        /// The StartUpdateAsync
        /// </summary>
        private async void StartUpdateAsync()
        {
            PrivitixLogger.Debug("SystemUpdater.StartUpdateAsync");
            // Only InitializeModels sets readyToUpdate, after a successful connect. Without it the
            // run is marked Failed immediately, and moduleUpdater may still be null, hence the
            // null-conditional in the log.
            if (readyToUpdate)
            {
                // State is not changed when the update finishes; GetStatus derives Complete or
                // Failed from moduleUpdater.UpdateStatus once updateRunning is false.
                await moduleUpdater.PerformSoftwareUpdateAsync();
                PrivitixLogger.Info("Updater", string.Format("Status: {0}", moduleUpdater.UpdateStatus));
            }
            else
            {
                PrivitixLogger.Info("Updater", string.Format("Failed update.  Status: {0}", moduleUpdater?.UpdateStatus));
                state = StatusResponse.Types.State.Failed;
            }
            // Clearing this on both paths is what stops GetStatus from forcing Updating and lets
            // it read the model's final status.
            updateRunning = false;
        }

        /// <summary>
        /// The InitializeModels
        /// </summary>
        private void InitializeModels()
        {
            // Each guard logs, sets state to Idle and returns, which ConnectAsync reads as
            // failure; moduleUpdater and readyToUpdate keep whatever values an earlier connect
            // left.
            if (systemConfig is null)
            {
                PrivitixLogger.Error("Updater", "System Configuration was not created.");
                state = StatusResponse.Types.State.Idle;
                return;
            }

            if (!systemConfig.ConfigReady || !systemConfig.ConfigValidated)
            {
                PrivitixLogger.Error("Updater", "System Configuration file is not validated.");
                state = StatusResponse.Types.State.Idle;
                return;
            }

            if (systemConnect is null)
            {
                PrivitixLogger.Error("Updater", "System Connection was not created.");
                state = StatusResponse.Types.State.Idle;
                return;
            }

            if (!systemConnect.CheckSystemConnected(true))
            {
                PrivitixLogger.Error("Updater", "System is not connected to the target.");
                state = StatusResponse.Types.State.Idle;
                return;
            }

	        PrivitixLogger.Info("Updater", "Updating the system at " + systemConnect.LEALConnection.Address + " using config " + systemConfig.ConfigFileName);

            // Every successful connect builds a fresh model that replaces the previous one,
            // starting with status Starting.
            moduleUpdater = new ModuleUpdaterModel(systemConnect, systemConfig, appsAccess)
            {
                UpdateStatus = SystemUpdateStatus.Starting
            };

            // Modules get their configuration and action, every firmware is flagged for update,
            // and then the system is prepared; that result is the only thing that sets
            // readyToUpdate.
            this.moduleUpdater.SetConfigAndActionForModules(null);
            this.moduleUpdater.UpdateAllFirmware = true; // Always update all.
            this.readyToUpdate = this.moduleUpdater.PrepareSystemForUpdate(true);
        }

        /// <summary>
        /// The GetSystemInfo
        /// </summary>
        /// <param name="request">The request<see cref="GetSystemInfoRequest"/></param>
        /// <param name="context">The context<see cref="ServerCallContext"/></param>
        /// <returns>The <see cref="Task{GetSystemInfoResponse}"/></returns>
        public override Task<GetSystemInfoResponse> GetSystemInfo(GetSystemInfoRequest request, ServerCallContext context)
        {
            var response = new GetSystemInfoResponse();
            // Before any connect, moduleUpdater is null and the loop runs over an empty list,
            // giving a response with no module entries.
            foreach (var module in moduleUpdater?.BeingUpdatedModuleList ?? new())
            {
                // Versions come from the updater's info for the module, while UpdateAvailable asks
                // the module itself whether it is scheduled for update.
                var moduleInfo = moduleUpdater.GetUpdaterModuleInfo(module);

                var moduleUpdateData = new GetSystemInfoResponse.Types.ModuleUpdateData()
                {
                    ModuleInfo = new ModuleInfo
                    {
                        HardwareRevision = moduleInfo.HardwareRevision,
                        SoftwareRevision = moduleInfo.SoftwareVersion
                    },
                    SoftwareRevisionAvailable = moduleInfo.NewSoftwareVersion,
                    UpdateAvailable = module.WillBeUpdated()
                };

                response.ModuleUpdateData.Add(moduleUpdateData);
            }

            return Task.FromResult(response);
        }

        /// <summary>
        /// The StartUpdate
        /// </summary>
        /// <param name="request">The request<see cref="StartUpdateRequest"/></param>
        /// <param name="context">The context<see cref="ServerCallContext"/></param>
        /// <returns>The <see cref="Task{StartUpdateResponse}"/></returns>
        public override Task<StartUpdateResponse> StartUpdate(StartUpdateRequest request, ServerCallContext context)
        {
            var response = new StartUpdateResponse();

            // A call during a run does nothing beyond returning an empty response. State becomes
            // Updating before the run starts, so GetStatus reports it at once.
            if (!updateRunning)
            {
                updateRunning = true;
                state = StatusResponse.Types.State.Updating;
                // Not awaited: it runs on this thread until its first await, then continues in the
                // background. When not ready, it finishes synchronously and sets Failed before
                // this method returns.
                StartUpdateAsync();
            }

            
            return Task.FromResult(response);
        }

        /// <summary>
        /// The CancelUpdate
        /// </summary>
        /// <param name="request">The request<see cref="CancelUpdateRequest"/></param>
        /// <param name="context">The context<see cref="ServerCallContext"/></param>
        /// <returns>The <see cref="Task{CancelUpdateResponse}"/></returns>
        public override Task<CancelUpdateResponse> CancelUpdate(CancelUpdateRequest request, ServerCallContext context)
        {
            PrivitixLogger.Debug("UpdaterService.CancelUpdate");

            var response = new CancelUpdateResponse();

            // The model is told to stop with UserCanceled even when no run is active; without a
            // model nothing happens.
            this.moduleUpdater?.TerminateSoftwareUpdate(SystemUpdateStatus.UserCanceled);

            // Failed is set only if a run was in progress, so canceling while idle or connected
            // leaves state unchanged.
            if (updateRunning)
                state = StatusResponse.Types.State.Failed;
            updateRunning = false;

            return Task.FromResult(response);
        }

        /// <summary>
        /// The Connect
        /// </summary>
        /// <param name="request">The request<see cref="ConnectRequest"/></param>
        /// <param name="context">The context<see cref="ServerCallContext"/></param>
        /// <returns>The <see cref="Task{ConnectResponse}"/></returns>
        public override Task<ConnectResponse> Connect(ConnectRequest request, ServerCallContext context)
        {
            // State stays Connecting while the background task works; the empty response carries
            // no result, so clients poll GetStatus for ConnectedIdle or Idle.
            state = StatusResponse.Types.State.Connecting;
            ConnectAsync(request.Host, request.Port);
            var response = new ConnectResponse();
            return Task.FromResult(response);
        }

        /// <summary>
        /// The GetStatus
        /// </summary>
        /// <param name="request">The request<see cref="StatusRequest"/></param>
        /// <param name="context">The context<see cref="ServerCallContext"/></param>
        /// <returns>The <see cref="Task{StatusResponse}"/></returns>
        public override Task<StatusResponse> GetStatus(StatusRequest request, ServerCallContext context)
        {
            var response = new StatusResponse();

            // Without a model, or in any state other than Updating, the stored state is returned
            // as is, with no module or progress details.
            if (moduleUpdater is null || state != StatusResponse.Types.State.Updating)
            {
                response.CurrentState = state;
                return Task.FromResult(response);
            }

            if (moduleUpdater != null)
            {
                // While the run goes on the model also carries each finished module's status.
                switch (updateRunning ? SystemUpdateStatus.Updating : moduleUpdater.UpdateStatus)
                {
                    // While updateRunning is true the switch always lands here and reports
                    // Updating. Only after StartUpdateAsync or CancelUpdate clears the flag does
                    // the model's own status decide.
                    case SystemUpdateStatus.Initializing:
                    case SystemUpdateStatus.Updating:
                        response.CurrentState = StatusResponse.Types.State.Updating;
                        break;

                    case SystemUpdateStatus.Completed:
                        // Completed maps to Complete only if every module was updated; otherwise
                        // CurrentState is left unassigned in the response.
                        if (moduleUpdater.AllModulesUpdated)
                        {
                            response.CurrentState = StatusResponse.Types.State.Complete;
                            updateRunning = false;
                        }
                        break;

                    // These terminal statuses map to Failed in the response only; the stored state
                    // is not changed.
                    case SystemUpdateStatus.CompletedFailed:
                    case SystemUpdateStatus.NoConfiguration:
                    case SystemUpdateStatus.UserCanceled:
                    case SystemUpdateStatus.SystemFault:
                    case SystemUpdateStatus.Timeout:
                        response.CurrentState = StatusResponse.Types.State.Failed;
                        updateRunning = false;
                        break;

                    // Other statuses, such as the Starting value given at model creation, fall
                    // back to the stored state.
                    default:
                        response.CurrentState = state;
                        break;
                }
            }

            // The stored state, not the response's, decides whether progress is added. It stays
            // Updating after a run ends, so finished or failed runs still carry module details.
            if (state == StatusResponse.Types.State.Updating)
            {
                var moduleInfo = new ModuleInfo();
                // With no current module, empty strings are sent, since protobuf string fields
                // reject null.
                if (moduleUpdater?.CurrentModule is null)
                {
                    moduleInfo.HardwareRevision = string.Empty;
                    moduleInfo.SoftwareRevision = string.Empty;
                }
                else
                {
                    moduleInfo.HardwareRevision = moduleUpdater.CurrentModule.Module.HardwareRevision;
                    moduleInfo.SoftwareRevision = moduleUpdater.CurrentModule.Module.SoftwareVersion;
                }

                response.CurrentModule = moduleInfo;


                if (moduleUpdater?.CurrentModule != null)
                {
                    response.TotalFileCount = moduleUpdater.CurrentModule.TotalFilesToDownload;
                    // The index is 1-based and counts the file in progress, capped at the total.
                    // With 3 files and 1 transferred it is 2; with all 3 done it stays 3 rather
                    // than 4.
                    response.CurrentFileIndex = Math.Min(moduleUpdater.CurrentModule.FilesTransferred() + 1, response.TotalFileCount);
                    response.CurrentFileProgress = moduleUpdater.CurrentModule.DownloadedPercentage;
                    response.CurrentFileName = moduleUpdater.CurrentModule.CurrentFile != null ? moduleUpdater.CurrentModule.CurrentFile.FileName : string.Empty;
                }
            }

            return Task.FromResult(response);
        }

        /// <summary>
        /// The GetFileNames
        /// </summary>
        /// <param name="request">The request<see cref="FileNamesRequest"/></param>
        /// <param name="context">The context<see cref="ServerCallContext"/></param>
        /// <returns>The <see cref="Task{FileNamesResponse}"/></returns>
        public override Task<FileNamesResponse> GetFileNames(FileNamesRequest request, ServerCallContext context)
        {
            var response = new FileNamesResponse();

            // Before a connect there are no module infos, and an empty list is returned.
            if (moduleUpdater?.ModuleInfos is null)
                return Task.FromResult(response);
            // Firmware names from all modules are flattened and stripped of directories, skipping
            // null modules, lists and empty names. Duplicates are removed, so a/fw.bin and
            // b/fw.bin are listed once as fw.bin.
            var fileNames = moduleUpdater.ModuleInfos.
                Where(mi => mi?.Firmwares != null).
                SelectMany(mi => mi.Firmwares).
                Where(f => !string.IsNullOrEmpty(f?.FileName)).
                Select(f => Path.GetFileName(f.FileName)).
                Distinct();

            response.FileNames.Add(fileNames);

            return Task.FromResult(response);
        }
    }
}
