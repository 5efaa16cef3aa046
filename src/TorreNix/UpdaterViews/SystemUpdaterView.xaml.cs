using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DraveTec;
using DraveTec.CommonDefs;
using DraveTecUI;
using LEAL;
using PrivitixWindowControls;
using SydeRen;
using TorreNix.UpdaterModels;

namespace TorreNix.UpdaterViews
{
    /// <summary>
    /// The System Update screen: choose the configuration, connect to the welding system, see its
    /// modules and the action for each, update them and cancel the update, at the access level
    /// given. It drives SystemConfigModel, SystemConnectModel and ModuleUpdaterModel as the gRPC
    /// service does, and answers the models' prompts with dialogs.
    /// </summary>
    public partial class SystemUpdaterView : UserControl, IPrivitixWeldAppBase
    {
        private const string Section = "System Updater View";
        private const int DefaultTcpPort = 4321;
        private const string ConfigFilter = "INI files (*.ini)|*.ini|LEGO files (*.lego)|*.lego";

        private readonly string appName;
        private readonly TorreNixAccess access;
        private readonly SystemConfigModel systemConfig;
        private readonly DispatcherTimer progressTimer;
        private SystemConnectModel? systemConnect;
        private ModuleUpdaterModel? moduleUpdater;
        private BackupRestoreModel? backupRestore;
        private ObservableCollection<PrivitixWeldReleaseNote> releaseNotes = new ObservableCollection<PrivitixWeldReleaseNote>();
        private bool autoRun;
        private bool updateRunning;

        /// <summary>
        /// Creates the screen for appName at the access level given; childPanelWidth is the width
        /// of the panel that hosts it, kept as its minimum width.
        /// </summary>
        public SystemUpdaterView(string appName, TorreNixAccess access, double childPanelWidth)
        {
            InitializeComponent();
            this.appName = appName;
            this.access = access;
            MinWidth = Math.Max(0, childPanelWidth);
            PortBox.Text = DefaultTcpPort.ToString();

            systemConfig = new SystemConfigModel();
            systemConfig.SetPromptUserPassword(TorreNixControls.PromptPassword);
            systemConfig.SetPromptConfigFileName(TorreNixControls.PromptFileName);
            systemConfig.SetPopupMessage(TorreNixControls.PopupMessage);

            progressTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            progressTimer.Tick += (s, e) => ShowProgress();
            ShowState();
        }

        #region IPrivitixWeldAppBase

        /// <summary>
        /// The application name the screen was created for.
        /// </summary>
        public string GetAppName()
        {
            return appName;
        }

        /// <summary>
        /// The access level the screen runs at.
        /// </summary>
        public TorreNixAccess GetAppAccess()
        {
            return access;
        }

        /// <summary>
        /// Name, version and access level, with the configuration, connection and update status.
        /// </summary>
        public string GetAppInfo()
        {
            return appName + " v" + Assembly.GetExecutingAssembly().GetName().Version + " (access " + access + ")" + Environment.NewLine + Environment.NewLine +
                "Configuration: " + ConfigInfo() + Environment.NewLine +
                "Connection: " + (systemConnect?.ConnectionStatus ?? "not connected") + Environment.NewLine +
                "Update status: " + (moduleUpdater?.UpdateStatus.ToString() ?? "none");
        }

        /// <summary>
        /// Reads -IP host, -TCP port, -INI file and -AUTO from args (null when started by
        /// selection), loads the configuration, connects when an address is given, and with -AUTO
        /// updates and closes the window at the end without asking anything.
        /// </summary>
        public void Start(string[]? args)
        {
            autoRun = ArgIndex(args, "AUTO") >= 0;
            IpBox.Text = ArgValue(args, "IP") ?? IpBox.Text;
            PortBox.Text = ArgValue(args, "TCP") ?? PortBox.Text;
            string? iniFile = ArgValue(args, "INI");
            PrivitixLogger.Info(Section, "Start " + appName + " at access " + access + (autoRun ? " in automatic mode" : string.Empty));
            Run(() => StartAsync(iniFile));
        }

        /// <summary>
        /// Cancels a running update, then closes the connection and the configuration.
        /// </summary>
        public void Stop()
        {
            progressTimer.Stop();
            if (updateRunning)
            {
                moduleUpdater?.CancelSoftwareUpdate(SystemUpdateStatus.UiAbort);
            }
            CloseConnection();
            systemConfig.Close();
            PrivitixLogger.Info(Section, "Stopped " + appName);
        }

        /// <summary>
        /// The update status as a number (SystemUpdateStatus; None while nothing is connected).
        /// </summary>
        public int GetAppStatus()
        {
            return (int)(moduleUpdater?.UpdateStatus ?? SystemUpdateStatus.None);
        }

        /// <summary>
        /// True when the configuration folder holds a release note for a module of the connected
        /// system.
        /// </summary>
        public bool HasReleaseNote()
        {
            return releaseNotes.Any(n => n.HasDocument);
        }

        /// <summary>
        /// Opens each release note found with the program the system assigns to it.
        /// </summary>
        public void DisplayReleaseNote()
        {
            foreach (string file in releaseNotes.Where(n => n.HasDocument).Select(n => n.ConfigFile).Distinct())
            {
                try
                {
                    Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    PrivitixLogger.Exception(Section, "Failed to open the release note " + file + ": ", ex);
                    Popup("Release Note", "The release note " + file + " could not be opened: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// What the screen offers beyond its buttons: the log and the report, and restoring a weld
        /// set.
        /// </summary>
        public ContextMenu BuildContextMenu()
        {
            var menu = new ContextMenu();
            menu.Items.Add(NewMenuItem("View Log", () => ShowLogFile(false)));
            menu.Items.Add(NewMenuItem("View Report", () => ShowLogFile(true)));
            menu.Items.Add(new Separator());
            menu.Items.Add(NewMenuItem("Restore Weld Set...", () => Run(RestoreWeldSetAsync)));
            return menu;
        }

        #endregion

        #region Screen actions

        private void ConfigButton_Click(object sender, RoutedEventArgs e)
        {
            string folder = string.IsNullOrEmpty(systemConfig.ConfigDirectory) ? AppDomain.CurrentDomain.BaseDirectory : systemConfig.ConfigDirectory;
            string? fileName = TorreNixControls.PromptFileName(folder, ConfigFilter);
            if (!string.IsNullOrEmpty(fileName))
            {
                Run(() => LoadConfigurationAsync(() => systemConfig.ReadAndValidateConfigFile(fileName)));
            }
        }

        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            Run(ConnectAsync);
        }

        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            Run(UpdateAsync);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            ModuleUpdaterModel? updater = moduleUpdater;
            if (updater == null || !updateRunning ||
                !TorreNixControls.PopupYesNo("Cancel Update", "Stop the running update? A module stopped part way has to be updated again.") ||
                !updateRunning)
            {
                return;
            }
            PrivitixLogger.Info(Section, "The user cancels the update");
            CancelButton.IsEnabled = false;
            StatusText.Text = "Cancelling the update...";
            Task.Run(() => updater.CancelSoftwareUpdate(SystemUpdateStatus.UiAbort));
        }

        /// <summary>
        /// Loads the configuration (the -INI file, else the one beside the program, else the one
        /// the user picks), connects when an address is given, and in automatic mode updates.
        /// </summary>
        private async Task StartAsync(string? iniFile)
        {
            if (!string.IsNullOrEmpty(iniFile))
            {
                await LoadConfigurationAsync(() => systemConfig.ReadAndValidateConfigFile(Path.GetFullPath(iniFile)));
            }
            else
            {
                await LoadConfigurationAsync(() => systemConfig.LocateAndValidateConfigFile(false, access));
            }

            bool hasAddress = !string.IsNullOrEmpty(IpBox.Text.Trim());
            bool started = hasAddress && await ConnectAsync() && autoRun && await UpdateAsync();
            if (autoRun && !started)
            {
                PrivitixLogger.Error(Section, "The automatic update did not start: " + (hasAddress ? StatusText.Text : "no -IP address given"));
                if (!hasAddress)
                {
                    Popup("System Update", "The automatic update needs the address of the welding system (-IP host).");
                }
                CloseWindow();
            }
        }

        /// <summary>
        /// Reads and checks a configuration off the UI thread (its prompts come back to it), then
        /// shows the result.
        /// </summary>
        private async Task LoadConfigurationAsync(Action load)
        {
            SetBusy(true, "Reading the configuration...");
            await Task.Run(() =>
            {
                load();
                RefreshReleaseNotes();
            });
            SetBusy(false, systemConfig.ConfigReady && systemConfig.ConfigValidated ? "Configuration ready" : "The configuration cannot be used: " + ConfigInfo());
        }

        /// <summary>
        /// Connects to the address and port on the screen (port 4321 when none is given) and reads
        /// the modules and their actions; true when connected.
        /// </summary>
        private async Task<bool> ConnectAsync()
        {
            if (!systemConfig.ConfigReady || !systemConfig.ConfigValidated)
            {
                SetBusy(false, "A ready and validated configuration is needed to connect: " + ConfigInfo());
                Popup("Connect", StatusText.Text);
                return false;
            }

            string address = IpBox.Text.Trim();
            int port = int.TryParse(PortBox.Text.Trim(), out int p) && p > 0 ? p : DefaultTcpPort;
            SetBusy(true, "Connecting to " + address + ":" + port + "...");
            bool connected = await Task.Run(() => Connect(address, port));
            SetBusy(false, connected ? "Connected to " + address + ":" + port : "Failed to connect to " + address + ":" + port);
            if (!connected)
            {
                Popup("Connect", StatusText.Text);
            }
            return connected;
        }

        /// <summary>
        /// Runs on a worker thread: opens the connection and builds the models on it, as the
        /// service does.
        /// </summary>
        private bool Connect(string address, int port)
        {
            try
            {
                CloseConnection();
                var connection = new LEAL_TcpConnection(address, port);
                connection.Connect();
                if (!connection.ModuleManager.CheckSystemConnected())
                {
                    PrivitixLogger.Error(Section, "Failed to establish the connection to " + address + ":" + port);
                    connection.Disconnect();
                    return false;
                }

                var connect = new SystemConnectModel(connection);
                connect.UpdateConnectionStatus(connection);
                var updater = new ModuleUpdaterModel(connect, systemConfig, access, autoRun);
                updater.SetPopupReminderMessage(TorreNixControls.PopupMessage);
                updater.SetPromptUserYesNoConfirmation(TorreNixControls.PopupYesNo);
                updater.SetPromptUserOkCancelConfirmation(TorreNixControls.PopupOkCancel);
                updater.SetPromptUSBToUIDialog(TorreNixControls.PopupOkCancel);
                updater.SetPromptUserDriveSelect(TorreNixControls.SelectDrive);
                updater.SetPromptUserDialog(PromptForUSBDrive);
                updater.ReadyForUSBDrive += (s, e) => updater.PrepareUSBDrive();
                updater.ReadyToMoveUSBDriveToUI += (s, e) => updater.MoveUSBDriveToUI();
                updater.ModuleUpdateStopped += (s, e) => Dispatcher.InvokeAsync(() => UpdateStopped(updater));
                updater.ModuleInfosChanged += (s, e) => Dispatcher.InvokeAsync(() => ShowModules(updater));

                systemConnect = connect;
                moduleUpdater = updater;
                backupRestore = new BackupRestoreModel(connect);
                updater.SetConfigAndActionForModules(null);
                RefreshReleaseNotes();
                PrivitixLogger.Info(Section, "Connected to " + address + ":" + port + " with " + (updater.SystemModuleList?.Count ?? 0) + " modules");
                return true;
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception(Section, "Connecting to " + address + ":" + port + " caused an exception: ", ex);
                return false;
            }
        }

        /// <summary>
        /// Prepares the update (checks, module order, weld set backup) and runs it; true when it
        /// started. The end is handled when the model reports ModuleUpdateStopped.
        /// </summary>
        private async Task<bool> UpdateAsync()
        {
            ModuleUpdaterModel? updater = moduleUpdater;
            if (updater == null || !updater.StartUpdateCanExecute())
            {
                SetBusy(false, updater == null ? "Connect to the welding system first." :
                    updater.HasModuleForUpdate() ? "Connect again before the next update." : "No module needs an update with this configuration.");
                Popup("Update", StatusText.Text);
                return false;
            }

            SetBusy(true, "Preparing the update...");
            if (!await Task.Run(() => updater.PrepareSystemForUpdate()))
            {
                SetBusy(false, "The update cannot start (" + updater.UpdateStatus + "). " + updater.LastFailureReason);
                Popup("Update", StatusText.Text);
                return false;
            }

            updateRunning = true;
            SetBusy(true, "Updating...");
            progressTimer.Start();
            await updater.PerformSoftwareUpdateAsync();
            return true;
        }

        /// <summary>
        /// The end of an update, success or not: shows the result; in automatic mode the window
        /// closes, which ends the program with the update status.
        /// </summary>
        private void UpdateStopped(ModuleUpdaterModel updater)
        {
            if (!updateRunning || updater != moduleUpdater)
            {
                return;
            }
            updateRunning = false;
            progressTimer.Stop();
            ShowProgress();
            ShowModules(updater);
            bool success = updater.UpdateStatus == SystemUpdateStatus.Successful || updater.UpdateStatus == SystemUpdateStatus.Skipped;
            string result = (success ? "System update finished: " : "System update ended with " + updater.UpdateStatus + ": ") +
                updater.SuccessModuleRate + " modules updated." + (success ? string.Empty : " " + updater.LastFailureReason);
            PrivitixLogger.Info(Section, result);
            SetBusy(false, result);
            Popup("System Update", result);
            if (autoRun)
            {
                CloseWindow();
            }
        }

        /// <summary>
        /// Reads the weld sets of the controller, lets the user pick a backup file and restores it
        /// into the controller.
        /// </summary>
        private async Task RestoreWeldSetAsync()
        {
            BackupRestoreModel? restore = backupRestore;
            if (restore == null || updateRunning)
            {
                Popup("Restore Weld Set", "Connect to the welding system first; no update may be running.");
                return;
            }

            SetBusy(true, "Reading the weld sets...");
            bool read = await Task.Run(() => restore.ReadWeldSets());
            SetBusy(false, string.Empty);
            if (!read || !restore.CanRestoreWeldSetUser)
            {
                Popup("Restore Weld Set", "The welding system has no weld set that can be restored.");
                return;
            }

            string? fileName = TorreNixControls.PromptFileName(restore.BackupRestoreDir, "Weld set files (*.*)|*.*");
            IEnumerable<PrivitixWeldSetInfo> held = restore.WeldSetInfos ?? new ObservableCollection<PrivitixWeldSetInfo>();
            if (string.IsNullOrEmpty(fileName) || !TorreNixControls.PopupYesNo("Restore Weld Set", "The controller holds:" + Environment.NewLine +
                string.Join(Environment.NewLine, held.Select(w => "   " + w.FirmwareType + ": " + w.FirmwareName + " (checksum " + w.Checksum + ")")) +
                Environment.NewLine + Environment.NewLine + "Restore the weld set from " + Path.GetFileName(fileName) + "?"))
            {
                return;
            }

            SetBusy(true, "Restoring the weld set from " + fileName + "...");
            var progress = new Progress<double>(percent => UpdateProgress.Value = percent);
            bool restored = await Task.Run(() => restore.RestoreWeldSetFromFile(fileName, progress));
            SetBusy(false, restored ? "The weld set " + Path.GetFileName(fileName) + " was restored." : "Restoring the weld set failed; see the log.");
            Popup("Restore Weld Set", StatusText.Text);
        }

        /// <summary>
        /// Shows the content of the log file, or of the report file.
        /// </summary>
        private void ShowLogFile(bool report)
        {
            var misc = new UpdaterMiscModel(moduleUpdater);
            try
            {
                string content = report ? misc.RptFileContent() : misc.LogFileContent();
                TorreNixControls.ShowText(report ? misc.RptFileName() : misc.LogFileName(), string.IsNullOrEmpty(content) ? "The file is empty or does not exist." : content);
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception(Section, "Reading the " + (report ? "report" : "log") + " caused an exception: ", ex);
                Popup(report ? "Report" : "Log", ex.Message);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The answer to the model's USB drive question, as a USBCopyOption value.
        /// </summary>
        private static int PromptForUSBDrive(string caption, string message)
        {
            int choice = TorreNixControls.PopupChoice(caption, message, "Copy to USB", "USB is ready", "Cancel update");
            return (int)(choice == 0 ? USBCopyOption.CopyToUSB : choice == 1 ? USBCopyOption.NoCopyRequired : USBCopyOption.Cancel);
        }

        /// <summary>
        /// Runs on a worker thread: finds the release notes of the connected system's modules.
        /// </summary>
        private void RefreshReleaseNotes()
        {
            try
            {
                releaseNotes = moduleUpdater?.GetReleaseNoteFile() ?? new ObservableCollection<PrivitixWeldReleaseNote>();
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception(Section, "Looking for release notes caused an exception: ", ex);
                releaseNotes = new ObservableCollection<PrivitixWeldReleaseNote>();
            }
        }

        /// <summary>
        /// Runs a screen action, reporting any exception instead of ending the program.
        /// </summary>
        private async void Run(Func<Task> action)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception(Section, "A screen action caused an exception: ", ex);
                SetBusy(false, ex.Message);
                Popup("System Update", ex.Message);
                if (autoRun)
                {
                    CloseWindow();
                }
            }
        }

        private void Popup(string caption, string message)
        {
            TorreNixControls.PopupMessage(caption, message, autoRun ? 3 : PopupMessageState.Message_OK);
        }

        private void CloseWindow()
        {
            Window.GetWindow(this)?.Close();
        }

        private static MenuItem NewMenuItem(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (s, e) => action();
            return item;
        }

        /// <summary>
        /// The index of -name or /name in args, or -1.
        /// </summary>
        private static int ArgIndex(string[]? args, string name)
        {
            return args == null ? -1 : Array.FindIndex(args, a => a.Equals("-" + name, StringComparison.OrdinalIgnoreCase) || a.Equals("/" + name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The value after -name or /name in args, or null.
        /// </summary>
        private static string? ArgValue(string[]? args, string name)
        {
            int index = ArgIndex(args, name);
            return index >= 0 && index + 1 < args!.Length ? args[index + 1].Trim('"') : null;
        }

        private string ConfigInfo()
        {
            if (string.IsNullOrEmpty(systemConfig.ConfigFileName))
            {
                return "none";
            }
            string? error = systemConfig.FileConfig?.ErrorMessage;
            return systemConfig.SystemConfigurationInfo + (string.IsNullOrEmpty(error) ? string.Empty : " - " + error);
        }

        /// <summary>
        /// Closes the connection and drops the models built on it.
        /// </summary>
        private void CloseConnection()
        {
            LEAL_Connection? connection = systemConnect?.LEALConnection;
            backupRestore?.Close();
            systemConnect?.Close();
            connection?.Disconnect();
            backupRestore = null;
            moduleUpdater = null;
            systemConnect = null;
            releaseNotes = new ObservableCollection<PrivitixWeldReleaseNote>();
        }

        /// <summary>
        /// Enables the buttons for the state, shows the status text, the configuration, the
        /// connection and the modules.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            ConfigButton.IsEnabled = ConnectButton.IsEnabled = UpdateButton.IsEnabled = !busy && !updateRunning;
            CancelButton.IsEnabled = updateRunning;
            StatusText.Text = status;
            ShowState();
            ShowModules(moduleUpdater);
            CommandManager.InvalidateRequerySuggested();
        }

        private void ShowState()
        {
            ConfigText.Text = ConfigInfo();
            ConnectionText.Text = systemConnect?.ConnectionStatus ?? "Not connected";
        }

        /// <summary>
        /// Shows a copy of the module list, which the model rebuilds on its own threads; a copy
        /// taken while a rebuild fills the list is dropped, as the rebuild reports again.
        /// </summary>
        private void ShowModules(ModuleUpdaterModel? updater)
        {
            if (updater == moduleUpdater)
            {
                try
                {
                    ObservableCollection<PrivitixUpdaterModuleInfo>? infos = updater?.ModuleInfos;
                    ModuleGrid.ItemsSource = infos == null ? null : new List<PrivitixUpdaterModuleInfo>(infos);
                }
                catch (ArgumentException ex)
                {
                    PrivitixLogger.Debug(Section, "The module list changed while it was copied: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Shows the progress of the module being updated and the files sent so far.
        /// </summary>
        private void ShowProgress()
        {
            ModuleUpdaterModel? updater = moduleUpdater;
            if (updater == null)
            {
                return;
            }
            UpdateProgress.Value = updater.CurrentFileProgress;
            string? module = updater.CurrentModule?.Module?.ModuleModelName;
            ProgressText.Text = (string.IsNullOrEmpty(module) ? string.Empty : module + ": ") + updater.ProgressText;
            StatusText.Text = "Status: " + updater.UpdateStatus + ", files sent: " + updater.TotalFilesSent + " of " + updater.TotalFilesToSend;
        }

        #endregion
    }
}
