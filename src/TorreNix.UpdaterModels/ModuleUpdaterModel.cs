/*
 * Runs a firmware update across several connected modules. It reads the modules from the
 * connection and matches each one to a configuration record, which sets its update action under
 * the current access level. It then checks files, orders the modules, bootstraps them and updates
 * each in turn through an UpdatingModule, before taking them out of bootstrap and re-reading the
 * system for a before-and-after report. The state shared between these steps is systemModuleList,
 * ModuleInfos, currentModule, UpdateStatus and the file counters, and it is rebuilt from
 * property-change handlers on the connection, the configuration, the modules and their info rows.
 * The caller runs PrepareSystemForUpdate and then PerformSoftwareUpdateAsync, which runs Update on
 * a worker thread; CancelSoftwareUpdate and TerminateSoftwareUpdate stop a run, and UI prompts
 * arrive as delegates set through the Set... methods.
 */
using LEAL;
using ArcLink = LEAL.ArcLink;
using SydeRen;
using TorreNix.UpdaterModels;
using DraveTec;
using DraveTec.BaseClasses;
using DraveTec.CommonDefs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static LEAL.ArcLink.Attributes;
using static TorreNix.UpdaterModels.UpdateStepEnum;
using static DraveTec.CommonDefs.PopupMessageState;

namespace TorreNix.UpdaterModels;

/// <summary>
/// Every outward change notice goes through ModelBase.RaisePropertyChanged or one of the
/// EventHandler events below. The connection and configuration are fixed at construction, since
/// SystemConfig and SystemConnect have no setters.
/// </summary>
public class ModuleUpdaterModel : ModelBase
{
    /// <summary>
    /// Attribute number checked on each embedded object of a module in PutModulesIntoBootstrap.
    /// When it exists and reads true, the module joins the bootstrap list and is moved to the end
    /// of ModulesToUpdate.
    /// </summary>
    private const int AvailableForBootstrapAttribute = 64;
    /// <summary>
    /// Attribute number that Validate reads as a long; the value is formatted in hex and compared
    /// with the checksum of the page's DspCode firmware.
    /// </summary>
    private const int DspChecksumAttribute = 28755;
    /// <summary>
    /// Firmware Target values tested in PutModulesIntoBootstrap. A module carrying any file with
    /// one of these three targets goes straight onto the bootstrap list, without its embedded
    /// objects being checked.
    /// </summary>
    private const uint ControllerTarget = 2;
    private const uint PowerTarget = 3;
    private const uint Cpu2Target = 4;

    /// <summary>
    /// Page transfer limit handed to each UpdatingModule.Update. SetTimeLimits replaces it from the
    /// parameter table (default 100) and multiplies it by a link factor, so this initial 5 only
    /// applies when a run starts without PrepareSystemForUpdate.
    /// </summary>
    private int maxFileTransferPageMiliSeconds = 5;

    /// <summary>
    /// Raised by NotifyViewModelToPromptForUSBDriveLocal only when no remembered drive path still
    /// exists.
    /// </summary>
    public event EventHandler ReadyForUSBDrive;
    public event EventHandler ReadyToMoveUSBDriveToUI; // USB drive is ready for user to physically move it to front panel of the machine
    /// <summary>
    /// Raised from the finally block of PerformSoftwareUpdateAsync, so it fires after normal ends
    /// and exceptions alike. TerminateSoftwareUpdate also raises it when no module is current or
    /// the reason is Timeout.
    /// </summary>
    public event EventHandler ModuleUpdateStopped; // update is stopped, because of success or failure
    /// <summary>
    /// Raised by PrepareSystemForUpdate when AutoRun is off and SystemConnect reports that at least
    /// one module is already in boot.
    /// </summary>
    public event EventHandler ModuleInBoot;
    public event EventHandler FirmwareInfosChanged;
    public event EventHandler ModuleInfosChanged;
    public event EventHandler SelectedUpdaterModuleInfoChanged;

    /// <summary>
    /// Formats the chosen drive and returns error text; PrepareUSBDrive treats a null or empty
    /// string as success. When this is left unset, a drive that is not FAT32 is still accepted once
    /// the user says yes.
    /// </summary>
    public Func<System.IO.DriveInfo, string> FormatUSBDrive;
    /// <summary>
    /// Called after each successful module update, only under ProductionTest access and only with a
    /// non-empty page label. Exceptions it throws are logged and do not change the update result.
    /// </summary>
    public Action<string> PrintLabel;

    /// <summary>
    /// Public counterpart of the private prompts. PrepareUSBDrive returns Cancel unless this
    /// delegate and all four private prompt delegates are set.
    /// </summary>
    public GetUserConfirmation PromptUserYesNoConfirmation;

    private PopupMessage PopupReminderMessage;
    private GetUserConfirmation PromptUserOkCancelConfirmation;
    private UserPromptUSBToUI PromptUSBToUI;
    private GetUserDriveSelect PromptUserDriveSelect;
    private DialogPromptForUSBDrive PromptForUSBDrive;

    /// <summary>
    /// Root path of the drive picked in PrepareUSBDrive. Each PrepareUSBDrive call clears it first
    /// and only the Copy outcome stores a new one, so Cancel or UsbReady leave it empty.
    /// </summary>
    private string usbDriveName = string.Empty;
    /// <summary>
    /// Text passed into NotifyViewModelToPromptUSBDriveUI and appended at the end of the
    /// MoveUSBDriveToUI message.
    /// </summary>
    private string usbFilesCopied = string.Empty;
    /// <summary>
    /// Seconds allowed for a module to come back. It starts at 300, is reloaded in SetTimeLimits
    /// and is passed to UpdateModuleId and UpdatingModule.Update.
    /// </summary>
    private int maxRebootWaitSeconds;
    /// <summary>
    /// Read once in the constructor from the parameter table, with 3 as the fallback; unlike the
    /// time limits it is not reloaded for each run.
    /// </summary>
    private readonly int maxRetries;
    private string connectIPAddress;
    private string connectMACAddress;
    /// <summary>
    /// Backing fields only. The public getters also require a custom weld set in the configuration,
    /// or Elite or Advanced access, before they report true.
    /// </summary>
    private bool _skipCustomWeldSet;
    private bool _repairMachineFirmware;
    /// <summary>
    /// Number of modules present when PrepareSystemForUpdate ran. Update waits for the bus to
    /// report this count again and compares the re-read list against it; a value of one or less
    /// makes Update treat the system as a single-module system.
    /// </summary>
    private int _initialModuleCount;
    /// <summary>
    /// Task, token source and token of the current run. PerformSoftwareUpdateAsync creates the
    /// source and disposes and nulls it when the run ends, which is how CancelSoftwareUpdate tells
    /// whether a run is active.
    /// </summary>
    private Task<bool> moduleUpdateTask;
    private System.Threading.CancellationTokenSource cancelUpdateTokenSource;
    private System.Threading.CancellationToken cancelUpdateToken;
    private SystemUpdateStatus updateStatus;
    /// <summary>
    /// Taken only by SystemModuleList and CollectSystemModuleList, around the lazy load and the
    /// swap of systemModuleList; other members read the field directly.
    /// </summary>
    private readonly object moduleUpdaterLock;
    /// <summary>
    /// UpdatingModule for the module being updated, or for the last module checked by Validate.
    /// FirmwareInfos, UpdateStep, ProgressText and the progress values all read from it.
    /// </summary>
    private UpdatingModule currentModule;
    /// <summary>
    /// Copied from PrepareSystemForUpdate's argument and handed to every UpdatingModule created
    /// afterwards, in both the pre-bootstrap pass and UpdateModule.
    /// </summary>
    private bool startedFromUSB;

    /// <summary>
    /// Module objects last read from the bus. A successful read replaces the whole list rather than
    /// merging into it; only each module's ActionEnum is carried over, matched by silicon serial
    /// number.
    /// </summary>
    private List<PrivitixUpdaterModule> systemModuleList;
    private ObservableCollection<PrivitixFirmwareInfo> firmwareInfos;
    /// <summary>
    /// Set from ModulesToUpdate.Length at the start of Update. numModulesUpdated counts the
    /// successes in UpdateModule, and PrepareSystemForUpdate zeroes both counts.
    /// </summary>
    private int numModulesToUpdate;
    public int numModulesUpdated;
    /// <summary>
    /// Run order of the update. CollectBeingUpdatedModules fills it, ArrangeUpdatingModules
    /// reorders it and PutModulesIntoBootstrap may move modules to its end; Update then walks it
    /// front to back.
    /// </summary>
    public PrivitixUpdaterModule[] ModulesToUpdate;
    /// <summary>
    /// In this class it is only passed along as an extra argument to log calls.
    /// </summary>
    public string controller_board_serial;

    /// <summary>
    /// Set by PutModulesIntoBootstrap from SystemConnect. When true, the bootstrap burst is skipped
    /// and Update takes modules out of bootstrap with a plain burst instead of RestartAllModules.
    /// GetChangedFirmwareList also compares ExtendedSpotFunction files against weld set 2.
    /// </summary>
    public bool IsEVCharger { get; private set; }

    public SystemConfigModel SystemConfig { get; }

    public SystemConnectModel SystemConnect { get; }

    public string LastFailureReason { get; private set; }

    /// <summary>
    /// A null, empty or whitespace reason is ignored and the previous text is kept; any other text
    /// overwrites it. Update sets its generic failure text only while LastFailureReason is still
    /// empty, so a specific reason set earlier survives.
    /// </summary>
    public void SetLastFailureReason(string reason)
    {
        if (!string.IsNullOrWhiteSpace(reason))
            LastFailureReason = reason;
    }

    /// <summary>
    /// Also true when both counts are zero, as they are after PrepareSystemForUpdate and before
    /// Update sets the target count.
    /// </summary>
    public bool AllModulesUpdated
    {
        get
        {
            return numModulesUpdated == numModulesToUpdate;
        }
    }

    /// <summary>
    /// For example, 2 modules updated out of 3 gives the text 2 of 3.
    /// </summary>
    public string SuccessModuleRate
    {
        get
        {
            return (numModulesUpdated.ToString() + " of " + numModulesToUpdate.ToString());
        }
    }


    #region Data Objects

    /// <summary>
    /// Loads the list on first read. If the read fails, for instance while disconnected, the field
    /// stays null, null is returned and the next read tries again. Monitor locks are re-entrant, so
    /// the nested lock taken by CollectSystemModuleList on the same thread does not block.
    /// </summary>
    public List<PrivitixUpdaterModule> SystemModuleList
    {
        get
        {
            lock (moduleUpdaterLock)
            {
                if (systemModuleList is null)
                    CollectSystemModuleList();
                return systemModuleList;
            }
        }
    }
    
    /// <summary>
    /// Stays null until CollectBeingUpdatedModules first runs. HasCustomWeldSetInConfig uses that
    /// null to decide whether it has to build the list itself.
    /// </summary>
    public List<PrivitixUpdaterModule> BeingUpdatedModuleList { get; private set; }

    /// <summary>
    /// Report lines captured by PrepareSystemForUpdate before any module is bootstrapped, so that
    /// Update can print the before and after state together.
    /// </summary>
    public List<string> InitialModuleInfo { get; private set; }
    
    /// <summary>
    /// Can change after construction, because the RepairMachineFirmware setter switches it between
    /// EliteTech and AdvancedTech.
    /// </summary>
    public TorreNixAccess UpdateAccess { get; private set; }

    public bool AutoRun { get; }
    public int SendRetries { get; }

    public bool SkipUserWeldsetBackup { get; }

    public bool CLIMode { get; set; }
   
    /// <summary>
    /// SetModuleConfigAndAction consults these permission getters. An action whose permission is
    /// false becomes UpdaterActionEnum.Invalid.
    /// </summary>
    public bool MajorUpgradeAllowed
    {
        get
        {
            return true;
        }
    }

    public bool MinorUpgradeAllowed
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// True above AdvancedTech access, or when the configuration file name ends in .ini in any
    /// letter case. For example, setup.ini becomes SETUP.INI and matches.
    /// </summary>
    public bool MajorDowngradeAllowed
    {
        get
        {
            return UpdateAccess > TorreNixAccess.AdvancedTech ||
                SystemConfig.ConfigFileName.ToUpper().EndsWith(".INI");
        }
    }

    public bool MinorDowngradeAllowed
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Same pattern as MajorDowngradeAllowed, but the access threshold is EliteTech instead of
    /// AdvancedTech.
    /// </summary>
    public bool SameSwAllowed
    {
        get
        {
            return UpdateAccess > TorreNixAccess.EliteTech ||
                SystemConfig.ConfigFileName.ToUpper().EndsWith(".INI");
        }
    }

    /// <summary>
    /// Computed only in Initialize. It is not recomputed when the RepairMachineFirmware setter
    /// changes UpdateAccess.
    /// </summary>
    public bool ChangeSwAllowed { get; private set; }

    /// <summary>
    /// Replaced with a new collection on every BuildModuleInfos call and has no change notification
    /// of its own; views learn of a rebuild through ModuleInfosChanged.
    /// </summary>
    public ObservableCollection<PrivitixUpdaterModuleInfo> ModuleInfos { get; private set; }

    // Returns the current module's firmware infos while a module is being updated,
    // otherwise the last built firmware info list.
    public ObservableCollection<PrivitixFirmwareInfo> FirmwareInfos
    {
        // The final branch creates and caches an empty collection, so callers never get null.
        get
        {
            if (currentModule is not null) return currentModule.FirmwareInfos;
            if (firmwareInfos is not null) return firmwareInfos;
            return firmwareInfos = [];
        }
    }


    /// <summary>
    /// TotalFilesToSend starts in CollectBeingUpdatedModules as the sum of all file counts and
    /// drops when GetChangedFirmwareList or GetSelectedFirmwareList removes files. TotalFilesSent
    /// grows by one per completed transfer step, and by a whole module's file count when that
    /// module goes over USB.
    /// </summary>
    public int TotalFilesSent { get; private set; } = 0;
    public int TotalFilesToSend { get; private set; } = 0;
    public int UpdateProgressPercentage
    {
        get
        {
            return CurrentModule?.UpdateProgressPercentage ?? 0;
        }
    }

    /// <summary>
    /// The setter logs and notifies only on an actual change, so assigning the current value again,
    /// as several paths do, raises nothing.
    /// </summary>
    public SystemUpdateStatus UpdateStatus
    {
        get
        {
            return updateStatus;
        }
        set
        {
            if (updateStatus != value)
            {
                updateStatus = value;
                PrivitixLogger.Debug(nameof(ModuleUpdaterModel), $"UpdateStatus = {updateStatus}");
                RaisePropertyChanged(nameof(UpdateStatus));
            }
        }
    }
    /// <summary>
    /// Reports None whenever no module is current, for example before a run or after Update clears
    /// CurrentModule.
    /// </summary>
    public UpdateStepEnum UpdateStep
    {
        get
        {
            return currentModule?.UpdateStep ?? UpdateStepEnum.None;
        }
    }

    /// <summary>
    /// The stored flag only counts while the controller module's configuration contains a
    /// ControllerUserWeldSet file. Reading it can call CollectBeingUpdatedModules, which resets
    /// TotalFilesToSend and sets Action_NO on every module not chosen for update.
    /// </summary>
    public bool SkipCustomWeldSet
    {
        get
        {
            return HasCustomWeldSetInConfig() && _skipCustomWeldSet;
        }
        set
        {
            _skipCustomWeldSet = value;
        }
    }

    public bool SkipCopyFirmwareToUSB { get; private set; }

    /// <summary>
    /// Besides the flag, the getter requires EliteTech or AdvancedTech access; under any other
    /// access level it returns false whatever was set.
    /// </summary>
    public bool RepairMachineFirmware
    {
        get
        {
            return (UpdateAccess == TorreNixAccess.EliteTech || UpdateAccess == TorreNixAccess.AdvancedTech) && _repairMachineFirmware;
        }
        // Turning the flag on under EliteTech raises access to AdvancedTech, and turning it off
        // under AdvancedTech lowers it back; each switch re-evaluates every module's record and
        // action. Under any other access level only the flag changes.
        set
        {
            if (_repairMachineFirmware == value) return;
            _repairMachineFirmware = value;
            if (_repairMachineFirmware && UpdateAccess == TorreNixAccess.EliteTech)
            {
                UpdateAccess = TorreNixAccess.AdvancedTech;
                // If systemModuleList is still null, SetConfigAndActionForModules reads the
                // modules itself before applying the new access.
                SetConfigAndActionForModules(systemModuleList);
            }
            else if (!_repairMachineFirmware && UpdateAccess == TorreNixAccess.AdvancedTech)
            {
                UpdateAccess = TorreNixAccess.EliteTech;
                SetConfigAndActionForModules(systemModuleList);
            }
        }
    }

    public bool UpdateAllFirmware { get; set; }

    /// <summary>
    /// The setter notifies only on change. PrepareSystemForUpdate and Initialize clear the field
    /// directly, so those resets raise no CurrentModule notification.
    /// </summary>
    public UpdatingModule CurrentModule
    {
        get
        {
            return currentModule;
        }
        set
        {
            if (currentModule != value)
            {
                currentModule = value;
                RaisePropertyChanged(nameof(CurrentModule));
            }
        }
    }

    /// <summary>
    /// During Transferring or TransferringBootCode with a current file, the text names the step,
    /// file type, file name and percent, for example Transferring: MainCode - a.bin (40%).
    /// Otherwise a current module gives the step name followed by one dash per WaitingProgress
    /// unit, so a value of 3 gives three dashes.
    /// </summary>
    public string ProgressText
    {
        get
        {
            if (UpdateStep == UpdateStepEnum.None || UpdateStep == UpdateStepEnum.Unknown)
            {
                return string.Empty;
            }

            if (CurrentModule?.CurrentFile is not null)
            {
                if (UpdateStep == Transferring || UpdateStep == TransferringBootCode)
                {
                    StringBuilder progress = new(UpdateStep.ToString());
                    progress.Append(": " + CurrentModule.CurrentFile.FirmwareFileType);
                    progress.Append(" - " + CurrentModule.CurrentFile.FileName);
                    progress.Append(" (" + CurrentModule.DownloadedPercentage + "%)");
                    return progress.ToString();
                }
            }

            if (CurrentModule is not null)
            {
                return UpdateStep.ToString() + " " + new string('-', CurrentModule.WaitingProgress);
            }

            return UpdateStep.ToString();

        }
    }

    private string _moduleFileStatusText;
    /// <summary>
    /// The setter raises a notification on every assignment, even when the text is unchanged.
    /// </summary>
    public string ModuleFileStatusText
    {
        get
        {
            return _moduleFileStatusText;
        }
        private set
        {
            _moduleFileStatusText = value;
            RaisePropertyChanged(nameof(ModuleFileStatusText));
        }
    }

    private int _totalProgressPercentage = 0;
    /// <summary>
    /// Notifies only when the value differs, so repeated progress events with the same percentage
    /// raise nothing.
    /// </summary>
    public int TotalProgressPercentage
    {
        get
        {
            return _totalProgressPercentage;
        }
        private set
        {
            if (value == _totalProgressPercentage) return;
            _totalProgressPercentage = value;
            RaisePropertyChanged(nameof(TotalProgressPercentage));
        }
    }

    /// <summary>
    /// Transfer steps show the file download percent. Other steps show WaitingProgress modulo 100,
    /// so a waiting count of 130 shows as 30 and the bar restarts every hundred units. A Successful
    /// status forces 100 even while a module is still current.
    /// </summary>
    public int CurrentFileProgress
    {
        get
        {
            if (CurrentModule == null || SystemUpdateStatus.NotApplicable == updateStatus)
            {
                return 0;
            }

            if (updateStatus == SystemUpdateStatus.Successful)
            {
                return 100;
            }

            if (CurrentModule.UpdateStep == Transferring || CurrentModule.UpdateStep == TransferringBootCode)
            {
                return CurrentModule.DownloadedPercentage;
            }
            else
            {
                return CurrentModule.WaitingProgress % 100;
            }
        }
    }

    /// <summary>
    /// Fixed option labels; every read builds a new list.
    /// </summary>
    public List<string> UserUpdateSelections
    {
        get
        {
            return new List<string> { "Repair Failed Update", "Skip Custom Weld Set Update" };
        }
    }

    #endregion
    #region Methods

    /// <summary>
    /// Per-module firmware choices keyed by silicon serial number, filled by
    /// InitializeFirmwareSelectionLists. GetSelectedFirmwareList reads each entry's InstallFile
    /// flag, and UpdateModule only consults this map under FileBypass access.
    /// </summary>
    public Dictionary<int, ObservableCollection<PrivitixFirmwareInfo>> ModulesSelectedFirmwareList = [];

    /// <summary>
    /// The handlers are attached before Initialize runs, and no modules are read here. The list is
    /// loaded later by SystemModuleList or by the first connection or configuration change.
    /// </summary>
    public ModuleUpdaterModel(SystemConnectModel systemConnect, SystemConfigModel systemConfig, TorreNixAccess access, bool autoRun = false, bool skipBackup = false, int sendRetries = 3)
    {
        SystemConfig = systemConfig;
        if (SystemConfig is not null)
            SystemConfig.PropertyChanged += HandleSystemConfigPropertyChanged;

        SystemConnect = systemConnect;
        if (SystemConnect is not null)
            SystemConnect.PropertyChanged += HandleSystemConnectPropertyChanged;

        UpdateAccess = access;
        AutoRun = autoRun;
        SkipUserWeldsetBackup = skipBackup;
        SendRetries = sendRetries;

        moduleUpdaterLock = new object();

        connectIPAddress = string.Empty;
        connectMACAddress = string.Empty;
        updateStatus = SystemUpdateStatus.NotApplicable;
        moduleUpdateTask = null;
        cancelUpdateTokenSource = null;

        maxRebootWaitSeconds = 300;

        _repairMachineFirmware = false;
        _skipCustomWeldSet = false;

        PromptUserYesNoConfirmation = null;
        PromptUserOkCancelConfirmation = null;
        PromptUserDriveSelect = null;
        PromptUSBToUI = null;
        PromptForUSBDrive = null;

        int iParm;
        maxRetries = PrivitixWeldCommonParams.DefaultIntParms.TryGetValue("SystemUpdateMaximumRetries", out iParm) ? iParm : 3;

        Initialize();
    }

    /// <summary>
    /// Clears the run state and cached lists but leaves ModulesToUpdate, BeingUpdatedModuleList and
    /// the file counters untouched. Setting systemModuleList to null makes the next
    /// SystemModuleList read, or the next SetConfigAndActionForModules call with null, read the
    /// modules again.
    /// </summary>
    private void Initialize()
    {
        // Reporting is started here only when no report file path exists yet, whereas the handlers
        // and Restart call InitReporting unconditionally after Initialize.
        if (string.IsNullOrEmpty(PrivitixLogger.ReportFilePath))
            PrivitixLogger.InitReporting("");

        updateStatus = SystemUpdateStatus.NotApplicable;
        numModulesToUpdate = 0;
        numModulesUpdated = 0;
        moduleUpdateTask = null;
        InitialModuleInfo = null;
        currentModule = null;
        ModuleInfos = null;
        firmwareInfos = null;
        systemModuleList = null;

        // Example: a file named Main.LEGO lowers to .lego, which allows a software change at any
        // access level.
        ChangeSwAllowed = UpdateAccess > TorreNixAccess.AdvancedTech || Path.GetExtension(SystemConfig.ConfigFileName).ToLower() == ".lego";
    }

    /// <summary>
    /// Returns null and keeps the previous list when disconnected or when the bus yields no
    /// modules. On success it swaps in the new objects, subscribes to them and rebuilds
    /// ModuleInfos, all under the lock, and returns the same list it stored.
    /// </summary>
    public List<PrivitixUpdaterModule> CollectSystemModuleList()
    {
        if (SystemConnect == null || !SystemConnect.CheckSystemConnected())
        {
            PrivitixLogger.Debug("Module Update", "CollectSystemModuleList not connected.");
            return null;
        }

        List<PrivitixUpdaterModule> tempSystemModuleList = SystemConnect.GetSystemModules(true);
        if (tempSystemModuleList is null || tempSystemModuleList.Count == 0)
        {
            PrivitixLogger.Warn("Module Update", "CollectSystemModuleList failed to get module list");
            return null;
        }

        PrivitixLogger.Debug("Module Update", $"Total of {tempSystemModuleList.Count} modules found!!!");

        lock (moduleUpdaterLock)
        {
            if (systemModuleList is not null)
            {
                // Carries user choices across a re-read. A module with silicon serial 1234 that
                // had Action_SKIP keeps Action_SKIP in its fresh object, while a module not seen
                // before keeps whatever GetSystemModules gave it.
                foreach (var module in tempSystemModuleList)
                {
                    var curMod = systemModuleList.Find(m => m.SiliconSerialNum == module.SiliconSerialNum);
                    if (curMod is not null)
                    {
                        module.ActionEnum = curMod.ActionEnum;
                    }
                }
            }
            systemModuleList = tempSystemModuleList;
            foreach (PrivitixUpdaterModule module in systemModuleList)
            {
                // Only the new objects are subscribed. Their property changes drive the progress
                // text, status mirroring and ModuleInfos rebuilds in
                // HandleUpdatingModulePropertyChanged.
                module.PropertyChanged += HandleUpdatingModulePropertyChanged;
            }
            BuildModuleInfos();
        }

        return tempSystemModuleList;
    }

    /// <summary>
    /// When no modules are loaded it returns an empty array and leaves BeingUpdatedModuleList and
    /// TotalFilesToSend as they were. Otherwise both are rebuilt, and, as a side effect, every
    /// module that will not be updated or whose row is marked to skip gets Action_NO.
    /// </summary>
    public PrivitixUpdaterModule[] CollectBeingUpdatedModules()
    {
        if (systemModuleList is null || systemModuleList.Count == 0)
            return [];

        BeingUpdatedModuleList = [];

        TotalFilesToSend = 0;
        foreach (PrivitixUpdaterModule module in systemModuleList)
        {
            if (module.WillBeUpdated() && !ModuleBypassed(module.SiliconSerialNum))
            {
                BeingUpdatedModuleList.Add(module);
                // Counts the full configured file set; the per-module filtering in UpdateModule
                // later subtracts the files it drops.
                TotalFilesToSend += module.ConfigRecord.SfPage.Firmwares.Length;
            }
            else
                module.ActionEnum = UpdaterActionEnum.Action_NO;
        }

        return BeingUpdatedModuleList.ToArray();
    }

    /// <summary>
    /// Looks up the row by silicon serial number with First, which throws when no ModuleInfos row
    /// matches. ModuleInfos must therefore have been built from the current list.
    /// </summary>
    private bool ModuleBypassed(int ssn)
    {
        return ModuleInfos.First(m => m.SiliconSerialNum == ssn).SkipUpdate;
    }

    /// <summary>
    /// Returns the remembered drive when its directory still exists. Otherwise it raises
    /// ReadyForUSBDrive; handlers run synchronously inside Invoke, so the returned value reflects
    /// any drive they stored through PrepareUSBDrive and is empty if none was chosen.
    /// </summary>
    public string NotifyViewModelToPromptForUSBDriveLocal()
    {
        if (!string.IsNullOrEmpty(usbDriveName) && Directory.Exists(usbDriveName))
            return usbDriveName;

        ReadyForUSBDrive?.Invoke(this, EventArgs.Empty);

        // otherwise, user cancels for copying files
        return usbDriveName;
    }

    /// <summary>
    /// The option dialog decides first: UsbReady and Cancel return at once, and
    /// SkipCopyFirmwareToUSB is true only for UsbReady. Copy continues to drive selection and then
    /// to a format step when needed, ending with usbDriveName set and Copy returned. CurrentModule
    /// must be set, because its model name is used in the dialog titles.
    /// </summary>
    public USBCopyOption PrepareUSBDrive()
    {
        usbDriveName = string.Empty;

        // Every prompt used below must be present; if any one is missing, the method cancels
        // before a dialog appears.
        if (PromptUSBToUI is null || PopupReminderMessage is null || PromptUserDriveSelect is null || PromptForUSBDrive is null || PromptUserYesNoConfirmation is null)
        {
            PrivitixLogger.Info("Updater Module", "The user interface is not set up for popup interaction.");
            return USBCopyOption.Cancel;
        }

        string msg = "The user interface requires a software update.  " +
            "In order to complete the update, you will need a USB drive (2 GB or larger).\n\n" +
            "Please insert your USB drive into the computer and select <b>Copy to USB</b> to continue or <b>Cancel update</b> to abort." +
            "\n\nIf your USB drive already contains the correct software, you may select <b>USB is ready</b>.";
        // The dialog's integer result is cast to USBCopyOption, so the dialog must return values
        // of that enum.
        var userOption = (USBCopyOption)PromptForUSBDrive(CurrentModule.Module.ModuleModelName + "  software update", msg);
        SkipCopyFirmwareToUSB = userOption == USBCopyOption.UsbReady;

        if (userOption != USBCopyOption.Copy) return userOption;

        DriveInfo drive = PromptUserDriveSelect(DriveType.Removable);
        if (drive is null)
        {
            PopupReminderMessage(CurrentModule.Module.ModuleModelName + " software update", "A USB Drive was not selected or does not exist." +
            "\nA USB drive is required for updating the user interface.", Message_OK);
            PrivitixLogger.Error("Updater Module", "A USB Drive was not selected or does not exist for copying the SWU file.");
            return USBCopyOption.Cancel;
        }

        // The || chain reads DriveFormat only when the drive is ready and removable, so a drive
        // that is not ready goes straight to the format question without its file system being
        // queried.
        if (!drive.IsReady || drive.DriveType != DriveType.Removable || drive.DriveFormat != "FAT32")
        {
            msg = "The selected USB drive needs to be formatted to FAT32 for this operation. It will lose all previous data. " +
                " \nDo you still want to proceed? Selecting NO will cause the system update to abort.";
            if (!PromptUserYesNoConfirmation("UI software update", msg))
                return USBCopyOption.Cancel;
            // With no formatter set, the drive is accepted as it is once the user has agreed.
            if (FormatUSBDrive is not null)
            {
                string format_result = FormatUSBDrive(drive);
                if (!string.IsNullOrEmpty(format_result))
                {
                    StringBuilder poup_msg = new StringBuilder("Failed to format the USB drive: " + format_result + ".\n\n");
                    poup_msg.Append("Please change to another USB or format it to FAT32 and restart System Update.\n");
                    PopupReminderMessage(CurrentModule.Module.ModuleModelName + " software update", poup_msg.ToString(), Message_OK);
                    return USBCopyOption.Cancel;
                }
            }
        }

        // DriveInfo.Name is the root path, for example E:\ on Windows.
        usbDriveName = drive.Name;
        return USBCopyOption.Copy;
    }

    /// <summary>
    /// Counts all of the current module's configured files as sent at once. These files travel on
    /// the USB drive, not through the transfer steps that would increment TotalFilesSent. Handlers
    /// of ReadyToMoveUSBDriveToUI run before the drive path is returned.
    /// </summary>
    public string NotifyViewModelToPromptUSBDriveUI(string filesCopied = "")
    {
        usbFilesCopied = filesCopied;
        TotalFilesSent += CurrentModule.Module.ConfigRecord.SfPage.Firmwares.Length;

        ReadyToMoveUSBDriveToUI?.Invoke(this, EventArgs.Empty);

        return usbDriveName;
    }

    /// <summary>
    /// The text depends on SkipCopyFirmwareToUSB: a drive the user already had gets only the insert
    /// instruction, while a freshly copied one also gets the copy confirmation. The method returns
    /// true even when no prompt delegate is set.
    /// </summary>
    public bool MoveUSBDriveToUI()  // Tell UI to ask the user to move USB stick to front panel
    {
        StringBuilder sb = new StringBuilder();
        if (SkipCopyFirmwareToUSB)
            sb.Append("Please insert the USB drive into the USB port located behind the rubber cover on the " + CurrentModule.Module.ModuleModelName + ".  ");
        else
        {
            sb.Append("The " + CurrentModule.Module.ModuleModelName + " software was successfully saved to the USB drive.  ");
            sb.Append("Please safely remove the USB drive from your computer and insert it into the USB port located behind the rubber cover on the " + CurrentModule.Module.ModuleModelName + ".  ");
        }
        sb.Append("Once the USB drive is detected, you will be prompted with on-screen instructions to complete the update.");
        sb.Append(Environment.NewLine);
        sb.Append(Environment.NewLine);
        sb.Append("After the user interface is updated, select <b>OK</b> below.");
        sb.Append(Environment.NewLine);
        sb.Append(Environment.NewLine);
        sb.Append(usbFilesCopied);

        PromptUSBToUI?.Invoke(
            CurrentModule.Module.ModuleModelName + " software update",
            sb.ToString());
        return true;
    }

    // return Address value or 0 if invalid IP address
    private uint ConvertIpAddressStringtoUint32(string ipAddressStr)
    {
        if (string.IsNullOrEmpty(ipAddressStr))
            return 0;

        string[] robotIpString = ipAddressStr.Split('.');
        if (4 != robotIpString.Length)
            return 0;

        uint Address = 0;
        for (int i = 0; i < 4; ++i)
        {
            byte Byte;
            if (!byte.TryParse(robotIpString[i], out Byte))
                return 0;
            Address = (Address << 8) + Byte;
        }

        return Address;
    }

    /// <summary>
    /// Reloads the base limits on every call, so factors never compound across runs. A serial link
    /// multiplies the page limit by its factor: 100 ms times the default 30 gives 3000 ms. An IP
    /// link scans embedded objects and stops at whichever comes first, an Ethernet object whose
    /// address equals the connection address (default factor 1) or any WiFi object (default 5);
    /// other links keep the base value.
    /// </summary>
    private void SetTimeLimits()
    {
        PrivitixLogger.Debug("ModuleUpdaterModel.SetTimeLimits");

        int iParm;
        maxRebootWaitSeconds = PrivitixWeldCommonParams.DefaultIntParms.TryGetValue("SystemUpdateRebootMaxSeconds", out iParm) ? iParm : 300;
        maxFileTransferPageMiliSeconds = PrivitixWeldCommonParams.DefaultIntParms.TryGetValue("SystemUpdateFileTransferPageMilliSeconds", out iParm) ? iParm : 100;

        if (SystemConnect.IsSerialConnection)
        {
            int sFactorInit = PrivitixWeldCommonParams.DefaultIntParms.TryGetValue("SystemUpdateSerialFactor", out iParm) ? iParm : 30;

            maxFileTransferPageMiliSeconds *= sFactorInit;
        }
        else if (SystemConnect.LEALConnection is LEAL_IpConnection)
        {
            // An address that fails to parse leaves the page limit at its unscaled base.
            uint robotIpAddr = ConvertIpAddressStringtoUint32(SystemConnect.LEALConnection.Address);
            if (robotIpAddr == 0)
                return;

            foreach (var module in systemModuleList)
            {
                if (module.EmbeddedObjects is null || module.EmbeddedObjects.Count == 0)
                    continue;

                foreach (var lealObject in module.EmbeddedObjects)
                {
                    // carefully handle ethernet device so we will have different factors for wired and wireless
                    if (lealObject.ClassEnum == ArcLink.ObjectClass.Ethernet)
                    {
                        // && binds tighter than ||, so each read is paired with its own
                        // comparison, and the second attribute is read only when the first pair
                        // fails. An Ethernet object matching neither does not end the search.
                        if (SystemConnect.ReadLongAttribute(lealObject.ObjectId, (Ethernet)520, out uint uiAddr) && uiAddr == robotIpAddr ||
                            SystemConnect.ReadLongAttribute(lealObject.ObjectId, (Ethernet)516, out uiAddr) && uiAddr == robotIpAddr)
                        {
                            int eFactor;
                            int eFactorInit = PrivitixWeldCommonParams.DefaultIntParms.TryGetValue("SystemUpdateEthernetFactor", out eFactor) ? eFactor : 1;

                            maxFileTransferPageMiliSeconds *= eFactorInit;
                            return;
                        }
                    }
                    else if (lealObject.ClassEnum == ArcLink.ObjectClass.WifiWilc1000)
                    {
                        // A WiFi object scales the limit without any address check and ends the
                        // search, even if a matching Ethernet object would appear later in the
                        // list.
                        int wifiFactor;
                        int wifiFactorInit = PrivitixWeldCommonParams.DefaultIntParms.TryGetValue("SystemUpdateWiFiFactor", out wifiFactor) ? wifiFactor : 5;

                        maxFileTransferPageMiliSeconds *= wifiFactorInit;
                        return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Logs every change, then ignores all of them once the status is UISoftwareUpdated. A change
    /// of the connection itself resets the model, restarts reporting, re-reads the modules,
    /// reapplies the configuration and rebuilds the firmware selections, in that order, because
    /// each step uses what the one before it produced.
    /// </summary>
    private void HandleSystemConnectPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        var connectorModel = sender as SystemConnectModel;

        if (e.PropertyName == nameof(connectorModel.ConnectionStatus))
            PrivitixLogger.Debug(nameof(ModuleUpdaterModel), "HandleSystemConnectPropertyChanged: ConnectionStatus='" + connectorModel?.ConnectionStatus + "'");
        else if (e.PropertyName == nameof(connectorModel.BusAvailable))
            PrivitixLogger.Debug(nameof(ModuleUpdaterModel), $"HandleSystemConnectPropertyChanged: BusAvailable={connectorModel?.BusAvailable}");
        else if (e.PropertyName == nameof(connectorModel.BootstrapCommand))
            PrivitixLogger.Debug(nameof(ModuleUpdaterModel), $"HandleSystemConnectPropertyChanged: BootstrapCommand={connectorModel?.BootstrapCommand}");
        else
            PrivitixLogger.Debug(nameof(ModuleUpdaterModel), "HandleSystemConnectPropertyChanged: " + e.PropertyName);

        if (updateStatus == SystemUpdateStatus.UISoftwareUpdated)
            return;

        if (e.PropertyName == nameof(SystemConnect) || e.PropertyName == nameof(SystemConnectModel.LEALConnection))
        {
            Initialize();
            PrivitixLogger.InitReporting("");

            var moduleList = CollectSystemModuleList();
            SetConfigAndActionForModules(moduleList);
            InitializeFirmwareSelectionLists();
        }
    }

    /// <summary>
    /// Only a new configuration object or a new file name matters here. Initialize sets
    /// systemModuleList to null, so the following call passes null and SetConfigAndActionForModules
    /// reads the modules again before matching them. A list that is still null or empty afterwards
    /// means that read failed.
    /// </summary>
    private void HandleSystemConfigPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SystemConfig) && e.PropertyName != nameof(SystemConfigModel.ConfigFileName))
            return;

        Initialize();
        SetConfigAndActionForModules(systemModuleList);
        if (systemModuleList is null || systemModuleList.Count == 0)
        {
            PrivitixLogger.Error("Module Updater", "HandleSystemConfigPropertyChanged failed upon configuration change");
        }
    }

    /// <summary>
    /// Shared handler for the PrivitixUpdaterModule objects and the current UpdatingModule; it
    /// dispatches only on the property name.
    /// </summary>
    private void HandleUpdatingModulePropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Above ProductionTest access, a download tick only refreshes the firmware table. At
            // or below it, the file status text and overall percentage are recomputed instead.
            case nameof(UpdatingModule.DownloadedPercentage):
                if (CurrentModule is not null)
                    PrivitixLogger.CmdProgress(ProgressText, CurrentModule.DownloadedPercentage > 0, CurrentModule.DownloadedPercentage == 100);

                if (UpdateAccess > TorreNixAccess.ProductionTest)
                {
                    BuildModuleFirmwareInfos();
                    break;
                }

                ModuleFileStatusText = GetFileStatusText();
                TotalProgressPercentage = GetTotalProgressPercent();
                break;

            case nameof(UpdatingModule.WaitingProgress):
                {
                    // The two flags come from WaitingProgress. Values 0 to 49 give (true, false),
                    // 50 and above give (false, true), and a negative value or no current module
                    // gives (false, false); so 20 yields (true, false) and 60 yields (false,
                    // true).
                    PrivitixLogger.CmdProgress(ProgressText, currentModule is null ? false : currentModule.WaitingProgress < 0 ? false :
                                                                      currentModule.WaitingProgress < 50 ? true : false,
                                                                      currentModule is not null && currentModule.WaitingProgress >= 50 ? true : false);

                    ModuleFileStatusText = GetFileStatusText();

                    break;
                }
            // While a UI abort is in force, it is pushed down into the current module, so a later
            // module status cannot overwrite it. Otherwise the module's status is copied up into
            // UpdateStatus.
            case nameof(PrivitixUpdaterModule.UpdateProcessStatus):
                if (currentModule is not null)
                {
                    if (UpdateStatus == SystemUpdateStatus.UiAbort)
                        currentModule.UpdateProgressStatus = SystemUpdateStatus.UiAbort;
                    else
                        UpdateStatus = currentModule.UpdateProgressStatus;
                }
                break;

            // A change of action on any single module rebuilds every row.
            case nameof(PrivitixUpdaterModule.ActionEnum):
                BuildModuleInfos();
                break;

            // Any other property is raised again under the same name, so bindings on this model
            // follow the module's properties.
            default:
                RaisePropertyChanged(e.PropertyName);
                break;
        }
    }

    /// <summary>
    /// A requested cancel returns true before the connection or null checks. A null module is
    /// rejected only after the connection check, which is why the log calls use null-conditional
    /// access. When the mapping has changed, the result is whether UpdateModuleId re-mapped the
    /// module within maxRebootWaitSeconds.
    /// </summary>
    public bool IsModuleMapped(PrivitixUpdaterModule module)
    {
        PrivitixLogger.Info("Module Updater", $"IsModuleMapped: Checking module {module?.ModuleId} {module?.ModuleModelName} (SSN:{module?.SiliconSerialNum})");

        if (cancelUpdateToken.IsCancellationRequested)
        {
            PrivitixLogger.Warn("Module Updater", $"IsModuleMapped: Cancelled.");
            return true;
        }

        if (SystemConnect == null || !SystemConnect.CheckSystemConnected(true))
        {
            PrivitixLogger.Warn("Module Updater", $"IsModuleMapped: {module?.ModuleModelName} (SSN:{module?.SiliconSerialNum}) not connected.");
            return false;
        }

        PrivitixLogger.Debug("Module Updater", "IsModuleMapped: System is connected.");

        if (module is null)
        {
            PrivitixLogger.Error("Module Updater", "IsModuleMapped: Module is undefined.");
            return false;
        }

        if (SystemConnect.ModuleMappingChanged(module))
        {
            PrivitixLogger.Info("Module Updater", "IsModuleMapped: Module mapping has CHANGED, calling UpdateModuleId...");
            bool ok = SystemConnect.UpdateModuleId(module, maxRebootWaitSeconds);
            PrivitixLogger.Info("Module Updater", $"IsModuleMapped: UpdateModuleId returned {ok}");
            return ok;
        }
        else
        {
            PrivitixLogger.Info("Module Updater", $"IsModuleMapped: Module is mapped (no change detected).");
            return true;
        }
    }

    /// <summary>
    /// Checks every configured file of every module in ModulesToUpdate against the names in that
    /// module's config folder, ignoring letter case, so a.BIN satisfies A.bin. All missing names
    /// are collected rather than stopping at the first.
    /// </summary>
    private bool VerifyAllFilesExist(out List<string> missingFiles)
    {
        PrivitixLogger.Debug("ModuleUpdaterModel.VerifyAllFilesExist");

        missingFiles = new List<string>();
        foreach (var module in ModulesToUpdate)
        {
            var fileNames = new HashSet<string>(Directory.GetFiles(module.ConfigRecord.SfPage.ConfigFolder).Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);
            foreach (var firmware in module.ConfigRecord.SfPage.Firmwares)
            {
                if (!fileNames.Contains(firmware.FirmwareInfo.FileName))
                {
                    PrivitixLogger.Error("Module Updater", $"VerifyAllFilesExist: File '{firmware.FileName}' does not exist in folder '{module.ConfigRecord.SfPage.ConfigFolder}' ");
                    missingFiles.Add(firmware.FirmwareInfo.FileName);
                }
            }
        }

        return missingFiles.Count == 0;
    }

    /// <summary>
    /// Example without OrderMatters, starting from config order [A (PFC), B (controller), C (USB
    /// file), D]. The USB pass swaps C to the front, giving [C, B, A, D]; the next pass keeps B at
    /// the new front and swaps A into the last slot, giving [C, B, D, A].
    /// </summary>
    private bool ArrangeUpdatingModules(ref PrivitixUpdaterModule[] modulesToUpdate)
    {
        PrivitixLogger.Debug("ModuleUpdaterModel.ArrangeUpdatingModules");

        // Modules must be sorted in the order of their physical connection (all branches, from ends to core)
        // Use the order in the configuration config file since we assume that we only have one
        // For each boardserial in the ini file, find and collect the matching configuration record if available

        PrivitixUpdaterModule[] orderedModules = new PrivitixUpdaterModule[modulesToUpdate.Length];
        // The slots fill only for modules whose IniFileName and page index match a record. A
        // module with no matching record leaves a null slot at the end of the array.
        int nextUpdateModuleIndex = 0;
        // Modules come out in configuration record order, each matched by INI file name and index.
        foreach (PrivitixConfigRecord record in SystemConfig.FileConfig.ConfigRecordList)
        {
            foreach (PrivitixUpdaterModule module in modulesToUpdate)
            {
                if (record.IniFileName.Equals(module.ConfigRecord.IniFileName) && record.IniIndex == module.ConfigRecord.IniIndex)
                {
                    orderedModules[nextUpdateModuleIndex++] = module;
                }
            }
        }
        // The caller's array is replaced through ref, so ModulesToUpdate itself now holds the new
        // order.
        modulesToUpdate = orderedModules;

        // OrderMatters set to TRUE keeps the configuration order exactly and skips every later
        // pass, including the CheckModuleClass calls.
        if (SystemConfig.FileConfig.ConfigSetup.OrderMatters.ToUpper().Equals("TRUE"))
            return true;

        if (modulesToUpdate.Length <= 1)
            return true;

        int front = 0;
        int back = modulesToUpdate.Length - 1;

        // First check USB update modules and bring them forward
        for (int index = front; index <= back; index++)
        {
            // Runs on every slot here, before the IsController and IsPFC flags are read in the
            // next pass.
            modulesToUpdate[index].CheckModuleClass();

            if (modulesToUpdate[index].ConfigRecord.SfPage.Firmwares.Any(fi => fi.USBTransfer)) // DE4 controller USB modules require special processing so bring them forward
            {
                PrivitixLogger.Debug("Updater Module", $"Moving module requiring USB transfer ({modulesToUpdate[index].HardwareRevision} with {modulesToUpdate[index].SiliconSerialNum}) to the first of the update list");
                if (index != front)
                {
                    PrivitixUpdaterModule mod = modulesToUpdate[index];
                    modulesToUpdate[index] = modulesToUpdate[front];
                    modulesToUpdate[front] = mod;
                }
                front++;
            }
        }

        // Then, Controller Boards go first and PFC modules go last
        for (int index = front; index <= back; index++)
        {
            // Controllers are packed right after the USB modules, and PFC modules are swapped to
            // the back. Both pointers narrow the window that the next pass searches.
            if (modulesToUpdate[index].IsController)
            {
                PrivitixLogger.Debug("Updater Module", $"Controller module ({modulesToUpdate[index].HardwareRevision} SSN {modulesToUpdate[index].SiliconSerialNum}) will be updated {(front == 0 ? "first" : "second")}");
                if (index != front)
                {
                    PrivitixUpdaterModule mod = modulesToUpdate[index];
                    modulesToUpdate[index] = modulesToUpdate[front];
                    modulesToUpdate[front] = mod;
                }
                front++;
            }
            else if (modulesToUpdate[index].IsPFC)
            {
                if (index != back)
                {
                    PrivitixLogger.Debug("Updater Module", $"PFC module ({modulesToUpdate[index].HardwareRevision} SSN {modulesToUpdate[index].SiliconSerialNum}) will be updated last.");

                    PrivitixUpdaterModule mod = modulesToUpdate[index];
                    modulesToUpdate[index] = modulesToUpdate[back];
                    modulesToUpdate[back] = mod;
                }
                back--;
            }
        }

        // Only the slots between the two pointers are searched, so the USB, controller and PFC
        // placements stay fixed. A bootstrapped module is swapped into the front slot, which then
        // advances.
        for (int index = front; index <= back; index++)
        {
            // Check to see if the module has been bootstrapped and bring it to the front
            if (SystemConnect.ModuleInBootstrap(modulesToUpdate[index].ModuleId) && index != front)
            {
                PrivitixLogger.Debug("Updater Module", $"Moving bootstrapped module ({modulesToUpdate[index].HardwareRevision} SSN {modulesToUpdate[index].SiliconSerialNum}) to the front of the list");
                PrivitixUpdaterModule mod = modulesToUpdate[front];
                modulesToUpdate[front] = modulesToUpdate[index];
                modulesToUpdate[index] = mod;
                front++;
            }
        }
        for (int index = 0; index <= (modulesToUpdate.Length - 1); index++)
        {
            PrivitixLogger.Debug("Updater Module", $"Module ({modulesToUpdate[index].HardwareRevision} SSN {modulesToUpdate[index].SiliconSerialNum}) to be updated to {modulesToUpdate[index].ConfigRecord.SfPage.SwVersion}");
        }

        return true;
    }

    /// <summary>
    /// Builds a fixed-width text block per module: name and model number, a bootstrap banner when
    /// it applies, serial numbers, revision and software version, then boot, main and parameter
    /// versions each with its checksum. When the connection is down it returns a single explanatory
    /// line.
    /// </summary>
    private List<string> GetModuleReportInfo()
    {
        // Null, empty, whitespace or all-question-mark text counts as masked; ???? is masked,
        // while 1.?? is not.
        static bool MainVersionLooksMasked(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return true;

            // All question marks indicates masked/unknown text from module.
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] != '?')
                    return false;
            }

            return true;
        }

        PrivitixLogger.Debug("ModuleUpdaterModel.GetModuleReportInfo");

        var reportLines = new List<string>();
        string lineSep = "===============================================================";
        string sectionSep = "---------------------------------------------------------------";
        string modNameSep = "    ";
        string inBootMsg = "****    MODULE IS IN BOOTSTRAP MODE    ****";

        // The three arrays are parallel: index 0 is boot code, 1 is main code and 2 is the
        // parameter table.
        string[] firmwareTypeLabel = ["Boot Code Version:          ", "Main Code Version:          ", "Parameter Table Version:    "];
        string[] firmwareCheckSumLabel = ["Boot Code Checksum:         ", "Main Code Checksum:         ", "Parameter Table Checksum:   "];
        string[] firmwareOnModule = new string[firmwareTypeLabel.Length];
        ArcLink.Attributes.Module[] firmwareCheckSumAttribute = { ArcLink.Attributes.Module.BootCodeChecksum, ArcLink.Attributes.Module.MainCodeChecksum, ArcLink.Attributes.Module.ParameterChecksum };

        if (!SystemConnect.LEALConnected)
        {
            reportLines.Add("System not connected.  Unable to generate module list.");
            return reportLines;
        }

        foreach (var module in systemModuleList)
        {
            reportLines.Add(lineSep);
            reportLines.Add(module.ModuleModelName + modNameSep + module.ModuleModelNumber);
            if (SystemConnect.ModuleInBootstrap(module.ModuleId))
            {
                reportLines.Add(inBootMsg);
            }
            reportLines.Add(sectionSep);
            reportLines.Add("Silicon Serial number:     " + module.SiliconSerialNum);
            reportLines.Add("Board Serial number:        " + module.BoardSerialNumber);
            SystemConnect.ReadStringAttribute(module.ModuleId, ArcLink.Attributes.General.ModuleRevision, out string retStr);
            reportLines.Add("Hardware Revision:          " + retStr);
            SystemConnect.ReadStringAttribute(module.ModuleId, ArcLink.Attributes.General.SoftwareVersion, out retStr);
            reportLines.Add("Software Version:           " + retStr);
            reportLines.Add(sectionSep);

            firmwareOnModule[0] = module.BootCodeVersion;
            firmwareOnModule[1] = module.MainCodeVersion;
            firmwareOnModule[2] = module.ParameterVersion;

            // A masked main code version is replaced by the module's general software version, if
            // that read succeeds and returns text.
            if (MainVersionLooksMasked(firmwareOnModule[1]) &&
                SystemConnect.ReadStringAttribute(module.ModuleId, ArcLink.Attributes.General.SoftwareVersion, out string swVersionFromGeneral) &&
                !string.IsNullOrWhiteSpace(swVersionFromGeneral))
            {
                firmwareOnModule[1] = swVersionFromGeneral;
            }

            for (int i = 0; i < firmwareTypeLabel.Length; i++)
            {
                if (!string.IsNullOrEmpty(firmwareOnModule[i]))
                {
                    reportLines.Add(firmwareTypeLabel[i] + firmwareOnModule[i]);
                }
                string checksumStr;
                // UInt32.MaxValue is shown as not reported and any other value as upper-case hex,
                // so 48879 prints as BEEF. A failed read prints failed to read.
                if (SystemConnect.ReadLongAttribute(module.ModuleId, firmwareCheckSumAttribute[i], out uint checksum))
                {
                    checksumStr = checksum == UInt32.MaxValue ? "not reported" : checksum.ToString("X");
                }
                else
                {
                    checksumStr = "failed to read";
                }
                reportLines.Add(firmwareCheckSumLabel[i] + checksumStr);
            }
        }

        return reportLines;
    }

    /// <summary>
    /// Passing null makes SetConfigAndActionForModules read the modules again after Initialize has
    /// cleared them.
    /// </summary>
    public void Restart()
    {
        Initialize();
        PrivitixLogger.InitReporting("");
        SetConfigAndActionForModules(null);
    }

    /// <summary>
    /// Each of these setters stores one UI callback. PrepareUSBDrive needs all of its prompts set,
    /// and MoveUSBDriveToUI silently skips a missing one.
    /// </summary>
    public void SetPopupReminderMessage(PopupMessage popupMessage)
    {
        PopupReminderMessage = popupMessage;
    }

    public void SetPromptUserYesNoConfirmation(GetUserConfirmation promptUserConfirmation)
    {
        PromptUserYesNoConfirmation = promptUserConfirmation;
    }

    public void SetPromptUserOkCancelConfirmation(GetUserConfirmation promptUserConfirmation)
    {
        PromptUserOkCancelConfirmation = promptUserConfirmation;
    }

    public void SetPromptUSBToUIDialog(UserPromptUSBToUI userPrompt)
    {
        PromptUSBToUI = userPrompt;
    }

    public void SetPromptUserDriveSelect(GetUserDriveSelect promptUserDriveSelect)
    {
        PromptUserDriveSelect = promptUserDriveSelect;
    }

    public void SetPromptUserDialog(DialogPromptForUSBDrive promptUSB)
    {
        PromptForUSBDrive = promptUSB;
    }

    /// <summary>
    /// Returns an empty collection rather than throwing when the configuration folder or the
    /// connection is missing. It re-reads the modules and reapplies the configuration first, so
    /// calling it also resets each module's action.
    /// </summary>
    public ObservableCollection<PrivitixWeldReleaseNote> GetReleaseNoteFile()
    {
        ObservableCollection<PrivitixWeldReleaseNote> ReleaseNotes = new ObservableCollection<PrivitixWeldReleaseNote>();

        if (SystemConfig is null || SystemConnect is null ||
            string.IsNullOrEmpty(SystemConfig.ConfigDirectory) || !Directory.Exists(SystemConfig.ConfigDirectory))
        {
            return ReleaseNotes;
        }

        // if we fail don't throw any exceptions, just ignore release notes
        if (SystemConnect is null || !SystemConnect.LEALConnected)
            return ReleaseNotes;

        SetConfigAndActionForModules(null);

        if (systemModuleList is null || systemModuleList.Count == 0)
            return ReleaseNotes;

        foreach (var module in systemModuleList)
        {
            if (module?.ConfigRecord?.SfPage is not null)
            {
                string swVer = module.ConfigRecord.SfPage.SwVersion;
                // The pattern takes five characters starting at index 1 of the version, so V12345X
                // gives *12345*.doc. A version shorter than six characters makes Substring throw.
                string docPathFile = "*" + swVer.Substring(1, 5) + "*.doc";
                string[] files = Directory.GetFiles(SystemConfig.ConfigDirectory, docPathFile);
                // One note per product and version pair; the first matching file in the directory
                // listing is used.
                if (files.Length > 0 &&
                    !ReleaseNotes.Any(rn => rn.Product == module.ModuleModelName && rn.Software == swVer))
                    ReleaseNotes.Add(new PrivitixWeldReleaseNote { Product = module.ModuleModelName, Software = swVer, ConfigFile = files[0] });
            }
        }

        return ReleaseNotes;
    }

    /// <summary>
    /// Uses the cached being-updated list when present, and otherwise builds it, with the side
    /// effects that has. Only the first controller module in that list is checked.
    /// </summary>
    public bool HasCustomWeldSetInConfig()
    {
        var mods = BeingUpdatedModuleList == null ? CollectBeingUpdatedModules() : BeingUpdatedModuleList.ToArray();
        if (mods == null || mods.Length == 0)
            return false;

        var controllerMod = mods.FirstOrDefault(mod => mod.IsController);

        if (controllerMod?.ConfigRecord?.SfPage?.Firmwares == null || controllerMod.ConfigRecord.SfPage.Firmwares.Length == 0)
            return false;

        return controllerMod.ConfigRecord.SfPage.Firmwares.Any(fw => fw.FirmwareFileType == ArcLink.FirmwareFileType.ControllerUserWeldSet);
    }

    public PrivitixUpdaterModuleInfo GetUpdaterModuleInfo(PrivitixUpdaterModule module)
    {
        return module?.GetUpdaterModuleInfo();
    }

    /// <summary>
    /// With OrderMatters, the rows follow configuration record order and modules without a record
    /// are left out; otherwise every non-null module appears in bus order. A module that is
    /// currently updating also gets its firmware table refreshed, and
    /// SelectedUpdaterModuleInfoChanged is raised.
    /// </summary>
    public void BuildModuleInfos()
    {
        PrivitixLogger.Debug("BuildModuleInfos", $"Rebuilding ModuleInfos!");
        // A fresh collection is assigned before the early return, so an empty module list still
        // yields an empty, non-null ModuleInfos.
        ModuleInfos = [];
        if (systemModuleList == null || systemModuleList.Count == 0) return;
        PrivitixUpdaterModule updatingMod = currentModule?.Module;
        if (SystemConfig?.FileConfig?.ConfigSetup?.OrderMatters.ToUpper().Equals("TRUE") == true)
        {
            foreach (var record in SystemConfig.FileConfig.ConfigRecordList)
            {
                foreach (var mod in systemModuleList)
                {
                    if (mod is not null && mod.ConfigRecord is not null && record.IniFileName.Equals(mod.ConfigRecord.IniFileName) && record.IniIndex == mod.ConfigRecord.IniIndex)
                    {
                        var moduleInfo = GetUpdaterModuleInfo(mod);
                        if (moduleInfo is not null)
                        {
                            moduleInfo.PropertyChanged += OnUpdaterModuleInfoPropertyChanged;
                            ModuleInfos.Add(moduleInfo);
                        }
                    }
                }
            }
        }
        else
        {
            foreach (var mod in systemModuleList)
            {
                if (mod is not null)
                {
                    var moduleInfo = GetUpdaterModuleInfo(mod);
                    if (moduleInfo is not null)
                    {
                        moduleInfo.PropertyChanged += OnUpdaterModuleInfoPropertyChanged;
                        ModuleInfos.Add(moduleInfo);
                    }
                }
            }
        }
        if (updatingMod is not null) // just in case modules have been re-mapped, refresh the firmware info
        {
            BuildModuleFirmwareInfos(updatingMod);
            SelectedUpdaterModuleInfoChanged?.Invoke(this, EventArgs.Empty);
        }

        PrivitixLogger.Debug("BuildModuleInfos", "ModuleInfos changed");
        ModuleInfosChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The index counts rows in ModuleInfos, not modules in systemModuleList, because the two can
    /// be ordered differently; the row's silicon serial number finds the module. The module is
    /// re-evaluated with its override, and then the rows and firmware selections are rebuilt.
    /// </summary>
    public void SetModuleOverrideVersion(int index, string swver)
    {
        var module = systemModuleList.Find(m => m.SiliconSerialNum == ModuleInfos[index].SiliconSerialNum);
        if (module == null)
            return;

        module.OverrideVersion = swver;

        SetModuleConfigAndAction(module);
        BuildModuleInfos();
        InitializeFirmwareSelectionLists();
    }

    /// <summary>
    /// Any property change on a row rebuilds all rows, replacing the sender itself. A SkipUpdate
    /// change is copied to the module first: true sets its default action to Action_SKIP, and false
    /// recomputes its record and action from the configuration.
    /// </summary>
    private void OnUpdaterModuleInfoPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        var moduleInfo = (PrivitixUpdaterModuleInfo)sender;

        var module = systemModuleList.Find(m => m.SiliconSerialNum == moduleInfo.SiliconSerialNum);
        if (module == null)
            return;

        if (e.PropertyName == nameof(PrivitixUpdaterModuleInfo.SkipUpdate))
        {
            module.SkipUpdate = moduleInfo.SkipUpdate;

            if (moduleInfo.SkipUpdate)
            {
                module.SetDefaultActionEnum(UpdaterActionEnum.Action_SKIP);
            }
            else
            {
                SetModuleConfigAndAction(module);
            }
        }

        this.BuildModuleInfos();
    }

    /// <summary>
    /// A null argument, or any argument at ProductionTest access or below, is replaced by the
    /// current module. The result is cached in firmwareInfos, but the FirmwareInfos property
    /// returns it only while no module is current.
    /// </summary>
    public void BuildModuleFirmwareInfos(PrivitixUpdaterModule module = null)
    {
        if (module == null || UpdateAccess <= TorreNixAccess.ProductionTest)
        {
            module = currentModule?.Module;
        }
        if (module?.ConfigRecord?.SfPage?.Firmwares is not null && module.ConfigRecord.SfPage.Firmwares.Length > 0)
        {
            firmwareInfos = SystemConfigModel.BuildSFPageFwInfos(module.ConfigRecord.SfPage.Firmwares);
        }
        else
        {
            this.firmwareInfos = [];
        }

        FirmwareInfosChanged?.Invoke(this, EventArgs.Empty);  // notify UI
    }

    /// <summary>
    /// Returns a new collection on each call without touching the cached firmwareInfos. A module
    /// without a page or files gives an empty one.
    /// </summary>
    public ObservableCollection<PrivitixFirmwareInfo> GetModuleFirmwareInfos(PrivitixUpdaterModule module = null)
    {
        ObservableCollection<PrivitixFirmwareInfo> moduleFirmwareInfos = [];
        if (module?.ConfigRecord?.SfPage?.Firmwares is not null && module.ConfigRecord.SfPage.Firmwares.Length > 0)
        {
            moduleFirmwareInfos = SystemConfigModel.BuildSFPageFwInfos(module.ConfigRecord.SfPage.Firmwares);
        }
        return moduleFirmwareInfos;
    }

    /// <summary>
    /// Only possible from NotApplicable, so after any run or failed preparation the status must be
    /// reset; SetConfigAndActionForModules does that.
    /// </summary>
    public bool StartUpdateCanExecute()
    {
        return SystemConnect != null && HasModuleForUpdate() && updateStatus == SystemUpdateStatus.NotApplicable;
    }

    /// <summary>
    /// Unlike CollectBeingUpdatedModules, this ignores rows marked to skip, so it can report true
    /// when every candidate has been bypassed.
    /// </summary>
    public bool HasModuleForUpdate()
    {
        if (systemModuleList is null || systemModuleList.Count == 0)
            return false;

        foreach (var module in systemModuleList)
        {
            if (module.WillBeUpdated())
                return true;
        }

        return false;
    }

    /// <summary>
    /// One pair per configuration record that has a page: the software version first, the INI file
    /// name second.
    /// </summary>
    public ObservableCollection<Tuple<string, string>> GetSoftwareFileTuples()
    {
        ObservableCollection<Tuple<string, string>> fileList = [];

        List<PrivitixConfigRecord> configRecords = SystemConfig == null ? [] : SystemConfig.FileConfig.ConfigRecordList;
        if (configRecords is null || configRecords.Count == 0)
            return fileList;

        foreach (var record in configRecords)
        {
            if (record.SfPage != null)
                fileList.Add(new Tuple<string, string>(record.SfPage.SwVersion, record.IniFileName));
        }

        return fileList;
    }

    /// <summary>
    /// Both the module id and the version and INI pair must resolve, otherwise nothing changes. The
    /// record is assigned as found, without the deep copy or Referenced marking that
    /// SetModuleConfigAndAction applies. The default action comes from comparing the module's
    /// current version with the page version.
    /// </summary>
    public void UpdateModuleSelectedConfig(int moduleId, string selectedSwName, string selectedIniName)
    {
        var module = systemModuleList.FirstOrDefault(mod => mod.ModuleId == moduleId);
        var config = SystemConfig.FileConfig.FindConfigRecord(selectedSwName, selectedIniName);
        if (module is not null && config is not null)
        {
            module.ConfigRecord = config;
            module.SetDefaultActionEnum(config.SfPage.CheckSwAction(module.SoftwareVersion, config.SfPage.SwVersion));
            BuildModuleInfos();
        }
    }

    /// <summary>
    /// The toggled action is copied onto the matching row before the rebuild, and the rebuild only
    /// happens when such a row exists.
    /// </summary>
    public void ToggleModuleUpdaterAction(int modId)
    {
        var toggleMod = systemModuleList.Find(mod => mod.ModuleId == modId);
        if (toggleMod != null)
        {
            toggleMod.ToggleActionEnum();

            var modInfo = ModuleInfos.FirstOrDefault(info => info.SiliconSerialNum == toggleMod.SiliconSerialNum);
            if (modInfo is not null)
            {
                modInfo.UpdaterAction = toggleMod.ActionEnum;
                BuildModuleInfos();
            }
        }
    }

    /// <summary>
    /// Reduces the per-module statuses to one system status and also stores it in UpdateStatus. The
    /// first UiAbort, UpdateAborted, SystemFault or Timeout wins immediately. Running wins over
    /// Successful. Among Skipped and running, whichever appears last wins. An empty array gives
    /// NotApplicable.
    /// </summary>
    public SystemUpdateStatus SummarizeUpdateStatus(PrivitixUpdaterModule[] beingUpdatedModules)
    {
        // Writing through UpdateStatus also logs and notifies when the value changes.
        if (beingUpdatedModules.Length == 0)
            return UpdateStatus = SystemUpdateStatus.NotApplicable;

        var summaryStatus = SystemUpdateStatus.NotApplicable;

        foreach (var module in beingUpdatedModules)
        {
            if (SystemUpdateStatus.UiAbort == module.UpdateProcessStatus ||
                SystemUpdateStatus.UpdateAborted == module.UpdateProcessStatus ||
                SystemUpdateStatus.SystemFault == module.UpdateProcessStatus ||
                SystemUpdateStatus.Timeout == module.UpdateProcessStatus)
                return UpdateStatus = module.UpdateProcessStatus;

            // Successful only sets the summary while it is still NotApplicable or Successful. With
            // [Successful, Skipped, Successful], the summary becomes Successful and then Skipped,
            // and the third entry changes nothing, so the result is Skipped.
            if (module.UpdateProcessStatus == SystemUpdateStatus.Successful)
            {
                if (summaryStatus == SystemUpdateStatus.Successful || summaryStatus == SystemUpdateStatus.NotApplicable)
                {
                    summaryStatus = SystemUpdateStatus.Successful;
                    continue;
                }
            }

            if (module.UpdateProcessStatus == SystemUpdateStatus.UpdatingModules ||
                module.UpdateProcessStatus == SystemUpdateStatus.SwUpdateRunning)
            {
                summaryStatus = SystemUpdateStatus.SwUpdateRunning;
            }
            else if (module.UpdateProcessStatus == SystemUpdateStatus.Skipped)
            {
                summaryStatus = SystemUpdateStatus.Skipped;
            }
        }

        return UpdateStatus = summaryStatus;
    }

    /// <summary>
    /// Acts only while connected, and goes over systemModuleList, which after a failed re-read
    /// still holds the objects from before.
    /// </summary>
    public void SetAllHeartBeats(bool enabled)
    {
        if (SystemConnect.LEALConnected)
        {
            foreach (var module in systemModuleList)
            {
                SystemConnect.SetModuleHeartBeatEnabled(module.ModuleId, enabled);
            }
        }
    }

    /// <summary>
    /// A null or empty argument triggers a fresh read. Without a ready, validated configuration,
    /// every module is reset to Action_NO and nothing else happens. Otherwise each module is
    /// matched, the status returns to NotApplicable, which re-enables StartUpdateCanExecute, and
    /// the rows are rebuilt.
    /// </summary>
    public void SetConfigAndActionForModules(List<PrivitixUpdaterModule> modules)
    {
        if (modules == null || modules.Count == 0)
        {
            modules = CollectSystemModuleList();
            if (modules == null || modules.Count == 0) return;
        }

        if (SystemConfig?.FileConfig is null || !SystemConfig.ConfigReady || !SystemConfig.ConfigValidated)
        {
            foreach (PrivitixUpdaterModule module in modules)
            {
                module.Reset(UpdaterActionEnum.Action_NO);
            }
            return;
        }

        // Called once before the per-module pass, not once per module.
        SystemConfig.FileConfig.ResetRecordList();

        foreach (PrivitixUpdaterModule module in modules)
        {
            SetModuleConfigAndAction(module);
        }

        UpdateStatus = SystemUpdateStatus.NotApplicable;
        BuildModuleInfos();
    }

    /// <summary>
    /// Goes through SystemModuleList, so it may trigger the lazy read. Dictionary.Add throws on a
    /// repeated key, so two modules reporting the same silicon serial number would stop the build.
    /// </summary>
    public void InitializeFirmwareSelectionLists()
    {
        ModulesSelectedFirmwareList = [];
        if (SystemModuleList is null) return;

        foreach (PrivitixUpdaterModule module in SystemModuleList)
        {
            if (module is not null)
            {
                ModulesSelectedFirmwareList.Add(module.SiliconSerialNum, GetModuleFirmwareInfos(module));
            }
        }
    }

    /// <summary>
    /// Finds the record and proposed action for the module under the current access. Under
    /// ModuleSelect access, the module also gets the choice list None plus every record's SwVer,
    /// and hardware override is allowed. The record is kept only for actions in the
    /// upgrade-to-change range or with hardware override, and the switch turns an action into
    /// Invalid when its permission is false.
    /// </summary>
    private void SetModuleConfigAndAction(PrivitixUpdaterModule module)
    {
        var record = SystemConfig.FindConfigRecord(module, UpdateAccess, out UpdaterActionEnum action);
        if ((SystemConfig.FileConfig.Access & SystemConfigAccess.ModuleSelect) == SystemConfigAccess.ModuleSelect)
        {
            var allowedSwVersions = new List<string> { "None" };
            var configVersions = SystemConfig?.FileConfig?.ConfigRecordList?
                .Select(c => c.SfPage.SwVer)
                .ToList();
            if (configVersions != null)
                allowedSwVersions.AddRange(configVersions);
            module.OverrideSNumbers = allowedSwVersions;            
        }

        // Without a record, the module keeps only the proposed action, and the bypass flag below
        // is not set.
        if (record == null)
        {
            module.ConfigRecord = null;
            module.SetDefaultActionEnum(action);
            PrivitixLogger.Debug("ModuleUpdateModel",
                $"Module {module.HardwareRevision} (SSN {module.SiliconSerialNum}) has no configuration record");
            return;
        }
       
        if ((SystemConfig?.FileConfig?.Access & SystemConfigAccess.ModuleSelect) == SystemConfigAccess.ModuleSelect)
        {
                module.HardwareOverrideAllowed = true;
                PrivitixLogger.Debug("ModuleUpdateModel", "Module " + module.HardwareRevision + " hardware override is allowed.");
        }
        
        // A record already held by another module is deep-copied, because UpdateModule replaces a
        // record's Firmwares array for each module and a shared record would carry one module's
        // filtered list to the other.
        if (record.Referenced)
        {
            PrivitixConfigRecord recordCopy = record.DeepCopy();
            if (recordCopy is null)
            {
                // When the copy fails, the method returns before any action is set, so the module
                // keeps its previous default action.
                PrivitixLogger.Warn("ModuleUpdateModel", $"Module ({module.SiliconSerialNum}) failed top make a config copy as a second module");
                return;
            }
            record = recordCopy; // this makes a copy so a module has all unique copy if needed 
        }

        // The range test depends on where Action_UPGRADE and Action_CHANGE sit in the declaration
        // order of UpdaterActionEnum.
        if ((action >= UpdaterActionEnum.Action_UPGRADE && action <= UpdaterActionEnum.Action_CHANGE) || module.HardwareOverrideAllowed)
        {
            module.ConfigRecord = record;
            record.Referenced = true;
        }

        // Example: Action_MAJORDOWNGRADE under AdvancedTech with main.lego loaded gives Invalid,
        // because MajorDowngradeAllowed needs access above AdvancedTech or a .ini file. Actions
        // without a case pass through unchanged.
        switch (action)
        {
            case UpdaterActionEnum.Action_SAMEVERSION:
                module.SetDefaultActionEnum(SameSwAllowed ? action : UpdaterActionEnum.Invalid);
                break;
            case UpdaterActionEnum.Action_MAJORUPGRADE:
                module.SetDefaultActionEnum(MajorUpgradeAllowed ? action : UpdaterActionEnum.Invalid);
                break;
            case UpdaterActionEnum.Action_MINORUPGRADE:
                module.SetDefaultActionEnum(MinorUpgradeAllowed ? action : UpdaterActionEnum.Invalid);
                break;
            case UpdaterActionEnum.Action_MAJORDOWNGRADE:
                module.SetDefaultActionEnum(MajorDowngradeAllowed ? action : UpdaterActionEnum.Invalid);
                break;
            case UpdaterActionEnum.Action_MINORDOWNGRADE:
                module.SetDefaultActionEnum(MinorDowngradeAllowed ? action : UpdaterActionEnum.Invalid);
                break;
            case UpdaterActionEnum.Action_CHANGE:
                module.SetDefaultActionEnum(ChangeSwAllowed || module.HardwareOverrideAllowed ? action : UpdaterActionEnum.Invalid);
                break;
            default:
                module.SetDefaultActionEnum(action);
                break;
        }

        // Like HardwareOverrideAllowed, this flag is only ever set to true in this class and is
        // not cleared on a later pass.
        if ((SystemConfig?.FileConfig?.Access & SystemConfigAccess.ModuleBypass) == SystemConfigAccess.ModuleBypass)
        {
            module.BypassUpdateAllowed = true;
            PrivitixLogger.Debug("ModuleUpdateModel", "Module update can be bypassed.");
        }

        PrivitixLogger.Debug("ModuleUpdateModel", $"Module {module.HardwareRevision} ({module.SiliconSerialNum}) is configured in {record.IniFileName} and the default action is {module.DefaultActionEnum}");
    }

    /// <summary>
    /// Keeps a file unless the module already has the same version and the same content. Content is
    /// compared by BinHash when the file has one, and otherwise by checksum. For example, a
    /// MainCode file at version 1.2 with no BinHash and checksum 0x1234 is dropped when the module
    /// reports main code 1.2 with checksum 0x1234; file types without a rule below are always kept.
    /// </summary>
    public PrivitixFirmware[] GetChangedFirmwareList(PrivitixUpdaterModule module)
    {
        // Initialize the result array and input array to the same size as the firmwares
        var firmwares = module.ConfigRecord.SfPage.Firmwares;
        // Sized for every file; skipped files leave null slots that are removed after the loop.
        PrivitixFirmware[] firmwaresToUpdate = new PrivitixFirmware[firmwares.Length];

        int index = 0;
        foreach (PrivitixFirmware fw in firmwares)
        {
            if (fw.FirmwareFileType == ArcLink.FirmwareFileType.BootCode &&
                fw.FirmwareVersion == module.BootCodeVersion &&
                ((fw.BinHash != null && fw.BinHash == module.BootCodeBinHash) ||
                 (fw.BinHash == null && fw.Checksum == module.BootCodeChecksum)))
                continue;

            if (fw.FirmwareFileType == ArcLink.FirmwareFileType.MainCode &&
                fw.FirmwareVersion == module.MainCodeVersion &&
                ((fw.BinHash != null && fw.BinHash == module.MainCodeBinHash) ||
                 (fw.BinHash == null && fw.Checksum == module.MainCodeChecksum)))
                continue;

            // DSP files match on version alone, with no checksum or hash.
            if (fw.FirmwareFileType == ArcLink.FirmwareFileType.DSPApplication &&
                fw.FirmwareVersion == module.DSPYNumber)
                continue;

            if (fw.FirmwareFileType == ArcLink.FirmwareFileType.FPGAApplication &&
                fw.FirmwareVersion == module.FPGAVersion &&
                fw.Checksum == module.FPGAChecksum)
                continue;

            if (fw.FirmwareFileType == ArcLink.FirmwareFileType.AD5641FunctionGenerator &&
                fw.FirmwareVersion == module.FGENVersion &&
                ((fw.BinHash != null && fw.BinHash == module.CPU2MainCodeBinHash) ||
                 (fw.BinHash == null && fw.Checksum == module.FGENChecksum)))
                continue;

            if (fw.FirmwareFileType == ArcLink.FirmwareFileType.ParameterTable &&
                fw.FirmwareVersion == module.ParameterVersion &&
                fw.Checksum == module.ParameterChecksum)
                continue;

            if (fw.FirmwareFileType == ArcLink.FirmwareFileType.ControllerSystemWeldSet1)
            {
                if (IsEVCharger)
                {
                    if (fw.FirmwareVersion == module.WeldSet1Name &&
                        fw.Checksum == module.WeldSet1Checksum)
                        continue;
                }
                else
                {
                    if (fw.FirmwareVersion == module.WeldSet1Name &&
                        fw.Checksum == module.WeldSet1Checksum)
                        continue;
                }
            }

            if (fw.FirmwareFileType == ArcLink.FirmwareFileType.ControllerSystemWeldSet2 &&
                fw.FirmwareVersion == module.WeldSet2Name &&
                fw.Checksum == module.WeldSet2Checksum)
                continue;

            if (fw.FirmwareFileType == ArcLink.FirmwareFileType.ControllerUserWeldSet &&
                fw.FirmwareVersion == module.UserWeldSetName &&
                fw.Checksum == module.UserWeldSetChecksum)
                continue;

            if (fw.FirmwareFileType == ArcLink.FirmwareFileType.ExtendedSpotFunction)
            {
                if (IsEVCharger)
                {
                    if (fw.FirmwareVersion == module.WeldSet2Name &&
                        fw.Checksum == module.WeldSet2Checksum)
                        continue;
                }
            }

            // EV coordinator, power and PFC modules compare content only, against the CPU2 boot
            // hash or the FGEN or FPGA checksum. Other modules compare the file version with the
            // module's software version.
            if (fw.FirmwareFileType == ArcLink.FirmwareFileType.ModuleProprietary)
            {
                if (module.IsEVCoordinator || module.IsEVPowerModule || module.IsEVPFC)
                {
                    if ((fw.BinHash != null && fw.BinHash == module.CPU2BootCodeBinHash) ||
                        (fw.BinHash == null && (fw.Checksum == module.FGENChecksum ||
                                                fw.Checksum == module.FPGAChecksum)))
                    {
                        // a zero checksum is never treated as matching
                        if (fw.Checksum != 0)
                            continue;
                    }
                }
                else
                {
                    if (fw.FirmwareVersion == module.SoftwareVersion)
                        continue;
                }
            }

            firmwaresToUpdate[index++] = fw;
        }
        firmwaresToUpdate = firmwaresToUpdate.Where(f => f != null).ToArray();
        // Subtracts the number of dropped files: 5 configured files with 2 kept lowers
        // TotalFilesToSend by 3.
        this.TotalFilesToSend -= firmwares.Length - firmwaresToUpdate.Length;
        return firmwaresToUpdate;
    }

    /// <summary>
    /// Drops only files whose row in ModulesSelectedFirmwareList is marked not to install; files
    /// with no matching row are kept. The map must hold an entry for the module's silicon serial
    /// number, or the indexer throws KeyNotFoundException.
    /// </summary>
    public PrivitixFirmware[] GetSelectedFirmwareList(PrivitixUpdaterModule module)
    {
        var firmwares = module.ConfigRecord.SfPage.Firmwares;
        PrivitixFirmware[] firmwaresToUpdate = new PrivitixFirmware[firmwares.Length];

        int index = 0;
        foreach (var fw in firmwares)
        {
            if (ModulesSelectedFirmwareList[module.SiliconSerialNum].Any(fi => fi.FileName == fw.FirmwareInfo.FileName && !fi.InstallFile))
            {
                // not selected so do not install
                continue;
            }
            firmwaresToUpdate[index++] = fw;
        }

        firmwaresToUpdate = firmwaresToUpdate.Where(f => f != null).ToArray();
        this.TotalFilesToSend -= firmwares.Length - firmwaresToUpdate.Length;
        return firmwaresToUpdate;
    }

    /// <summary>
    /// Steps in order: reset the counters, check the configuration and module list, pick the
    /// modules, confirm every file exists, fix the order, take the report snapshot, load the time
    /// limits, set UpdatingModules, then prepare the weld sets. Each early failure logs, sets
    /// SystemFault or UpdateAborted and returns false, and those statuses block
    /// StartUpdateCanExecute until reset.
    /// </summary>
    public bool PrepareSystemForUpdate(bool startedFromMachineUSB = false)
    {
        PrivitixLogger.Debug("ModuleUpdaterModel.PrepareSystemForUpdate");
        LastFailureReason = string.Empty;
        currentModule = null;
        numModulesUpdated = 0;
        numModulesToUpdate = 0;
        TotalFilesSent = 0;
        startedFromUSB = startedFromMachineUSB;

        if (SystemConfig == null || string.IsNullOrEmpty(SystemConfig.ConfigFileName) || !SystemConfig.ConfigReady || !SystemConfig.ConfigValidated)
        {
            PrivitixLogger.ErrorNotify("Updater Module", "System is not configured or the configuration is not ready, update cannot start");
            UpdateStatus = SystemUpdateStatus.SystemFault;
            return false;
        }

        if (systemModuleList is null || systemModuleList.Count == 0)
        {
            PrivitixLogger.ErrorNotify("Updater Module", "The system module list is null or empty, update cannot start");
            UpdateStatus = SystemUpdateStatus.SystemFault;
            return false;
        }

        // Also resets TotalFilesToSend and sets Action_NO on every module left out.
        ModulesToUpdate = CollectBeingUpdatedModules();

        if (ModulesToUpdate is null || ModulesToUpdate.Length == 0)
        {
            PrivitixLogger.ErrorNotify("Updater Module", "PrepareSystemForUpdate could not find any module to update, update cannot start");
            UpdateStatus = SystemUpdateStatus.SystemFault;
            return false;
        }

        // The full list of missing names becomes LastFailureReason, one name per line.
        if (!VerifyAllFilesExist(out var missingFiles))
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(@"The following files are missing in the folder: " + Environment.NewLine + Environment.NewLine);
            foreach (var fileName in missingFiles)
                sb.AppendLine(fileName);

            SetLastFailureReason(sb.ToString());

            PrivitixLogger.ErrorNotify("Updater Module", sb.ToString());
            UpdateStatus = SystemUpdateStatus.SystemFault;
            return false;
        }

        if (!ArrangeUpdatingModules(ref ModulesToUpdate))
        {
            PrivitixLogger.ErrorNotify("Updater Module", "PrepareSystemForUpdate failed to arrange the orders for the update, update cannot start");
            UpdateStatus = SystemUpdateStatus.UpdateAborted;
            return false;
        }

        // Captured before bootstrap, while the modules still report their normal versions.
        InitialModuleInfo = GetModuleReportInfo();
        _initialModuleCount = this.systemModuleList.Count;

        // Needs systemModuleList, which was confirmed non-empty above.
        SetTimeLimits();

        UpdateStatus = SystemUpdateStatus.UpdatingModules;

        // Only the event is raised; the returned id list is not used here.
        if (!AutoRun && SystemConnect.AnyModulesInBoot(systemModuleList, out List<int> ids))
        {
            ModuleInBoot?.Invoke(this, EventArgs.Empty);
        }

        // The weld sets are read before SetControllerModuleWeldDevFormat copies the controller's
        // WeldDevFormat onto the modules.
        if (SystemConnect.SystemControllerId >= 0)
            SystemConnect.SystemWeldController?.ReadWeldSets(SystemConnect);

        SetControllerModuleWeldDevFormat();

        // The backup runs only outside ProductionTest, outside AutoRun and without the skip flag;
        // a failed backup aborts preparation.
        if (UpdateAccess != TorreNixAccess.ProductionTest)
        {
            if (!AutoRun && !SkipUserWeldsetBackup && !BackupUserWeldSet())
            {
                PrivitixLogger.ErrorNotify("Updater Module", "PrepareSystemForUpdate failed to backup user weld set.");
                UpdateStatus = SystemUpdateStatus.UpdateAborted;
                return false;
            }
        }

        PrivitixLogger.Debug("ModuleUpdaterModel.PrepareSystemForUpdate", "PrepareSystemForUpdate completed successfully");
        return true;
    }

    /// <summary>
    /// EV chargers skip all of this and report success, and zero modules reported means failure.
    /// The modules that need the bootstrap are listed, and the burst is sent only when some system
    /// modules are not on that list. The result is whether the modules re-mapped.
    /// </summary>
    public bool PutModulesIntoBootstrap()
    {
        PrivitixLogger.Debug("ModuleUpdaterModel.PutModulesIntoBootstrap");

        IsEVCharger = SystemConnect.IsEVCharger();

        if (IsEVCharger)
        {
            PrivitixLogger.Debug("EV Charger: Skip bootstrap burst.");
            return true;
        }

        int numModules = SystemConnect.GetNumberOfModules();

        if (numModules == 0)
            return false;

        List<int> bootStrapList = [];
        bool sendBurst = false;
        bool completed = false;

        // get all relevant controller boards (update mode, etc).

        foreach (var module in ModulesToUpdate)
        {
            // A module is listed without its embedded objects being checked if any of its files
            // cannot be updated in boot, or is aimed at the controller, power or CPU2 target.
            if (module.ConfigRecord.SfPage.Firmwares.Any(f => !f.UpdateInBoot) ||  // hw/sw revision update?
                module.ConfigRecord.SfPage.Firmwares.Any(f => f.Target == ControllerTarget) ||   // Controller update?
                module.ConfigRecord.SfPage.Firmwares.Any(f => f.Target == PowerTarget || f.Target == Cpu2Target)) // PFC-ACC boot update?
            {
                bootStrapList.Add(module.ModuleId);
                continue;
            }
            // ModulesToUpdate is replaced below while this foreach runs. A foreach over an array
            // keeps iterating the array it started with, so every module in the starting list is
            // still visited once.
            foreach (var lealObject in module.EmbeddedObjects)
            {
                bool availableForBootstrap = false;
                if (SystemConnect.AttributeExists(lealObject.ObjectId, AvailableForBootstrapAttribute))
                    SystemConnect.ReadBooleanAttribute(lealObject.ObjectId, AvailableForBootstrapAttribute, out availableForBootstrap);

                if (availableForBootstrap)
                {
                    bootStrapList.Add(module.ModuleId);
                    // Move the module to the back as much as possible so rest of modules can be mapped with same id based on the
                    // initialization in the module itself.
                    var modules = ModulesToUpdate.ToList();
                    // Example: with [A, B, C] and A available, A is removed and appended, giving
                    // [B, C, A].
                    if (modules.Last() != module)
                    {
                        modules.Remove(module);
                        modules.Add(module);
                    }
                    ModulesToUpdate = modules.ToArray();
                    break;
                }
            }
        }

        // Example: 3 system modules with 1 listed sends the burst, while 2 modules with both
        // listed returns true without one.
        if (systemModuleList.Count > bootStrapList.Count)
        {
            sendBurst = true;
        }

        if (!sendBurst) return true;

        // next start the bootstrap process

        SystemConnect.LEALConnection.PauseKeepAlive = true;

        // Keep-alive stays paused from just before this call until after the remap wait, and it is
        // resumed whatever the remap result.
        SystemConnect.SetModuleHeartBeatEnabled(0, false);

        SystemConnect.SendBootstrapBurst(true, bootStrapList);

        // The waits run in sequence with the limits 10, 60 and 60 passed: the disconnect, then
        // reconnection with bus availability, then the re-mapping of the starting module count.
        SystemConnect.WaitForSystemToDisconnect(10);

        // change modules to disconnected mode
        SystemConnect.WaitForSystemConnectedAndBusAvailable(60, false);

        SystemConnect.WaitForModulesToRemap(numModules, out completed, 60);

        SystemConnect.LEALConnection.PauseKeepAlive = false;

        return completed;
    }

    /// <summary>
    /// For each controller module in the run, the first ControllerUserWeldSet file triggers a weld
    /// set read and, if a custom set exists, a backup; a failed read or backup returns false. A
    /// controller already in bootstrap is skipped with a warning, because weld sets cannot be read
    /// from it.
    /// </summary>
    private bool BackupUserWeldSet()
    {
        PrivitixLogger.Debug(nameof(BackupUserWeldSet));
        foreach (var module in ModulesToUpdate)
        {
            if (module.IsController)
            {
                foreach (var fw in module.ConfigRecord.SfPage.Firmwares)
                {
                    if (fw.FirmwareFileType is ArcLink.FirmwareFileType.ControllerUserWeldSet)
                    {
                        // Cannot read weld sets from bootstrap module.
                        if (!SystemConnect.ModuleInBootstrap(module.ModuleId))
                        {
                            BackupRestoreModel backupModel = new BackupRestoreModel(SystemConnect);

                            if (!backupModel.ReadWeldSets())
                            {
                                PrivitixLogger.Error("Updating Module", "Failed to read the weldsets for " + module.SiliconSerialNum);
                                return false;
                            }
                            if (backupModel.CanBackupWeldSetUser)
                            {
                                bool result = backupModel.BackupCustomWeldSet();
                                PrivitixLogger.Debug("Updating Module", "Backing up a custom weld set (" + backupModel.WeldSetUser.FileName + ") is " + (result ? "successful" : "failed"));
                                if (!result)
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                PrivitixLogger.Debug("Updating Module", "There is no custom weld set to be backed up ");
                            }
                        }
                        else
                        {
                            PrivitixLogger.Warn("Updating Module", "Module " + module.SiliconSerialNum + " is in bootstrap, cannot determine if it needs backing up user weld set, continue since it asked user before");
                        }
                        break;
                    }
                }
            }
        }
        return true;
    }

    private void SetControllerModuleWeldDevFormat()
    {
        PrivitixLogger.Debug("ModuleUpdaterModel.SetControllerModuleWeldDevFormat");
        foreach (var module in systemModuleList)
        {
            // Applies to modules that have an LCP object or an object whose class value is 0xFFFF;
            // they take the weld device format read from the system controller.
            if (module.EmbeddedObjects.Any(o => o.ClassEnum == ArcLink.ObjectClass.LCP || (int)o.ClassEnum == 0xFFFF)) // DE4 controller may read as UNDEFINED
                module.WeldDevFormat = SystemConnect.SystemWeldController.WeldDevFormat;
        }
    }

    /// <summary>
    /// The token is also handed to SystemConnect so that its waits can observe a cancel. Task.Run
    /// unwraps Update's Task&lt;bool&gt;, and the token only stops the task from starting when it
    /// is already cancelled; that case surfaces as OperationCanceledException and leaves
    /// UpdateStatus unchanged. Any other exception sets UpdateAborted, and Update's bool result is
    /// not read.
    /// </summary>
    public async Task PerformSoftwareUpdateAsync()
    {
        PrivitixLogger.Debug("ModuleUpdaterModel.PerformSoftwareUpdateAsync");

        try
        {
            cancelUpdateTokenSource = new System.Threading.CancellationTokenSource();
            cancelUpdateToken = cancelUpdateTokenSource.Token;
            SystemConnect.CancelUpdateToken = this.cancelUpdateToken;

            moduleUpdateTask = Task.Run(Update, cancelUpdateToken);

            await moduleUpdateTask;
        }
        catch (OperationCanceledException ex)
        {
            PrivitixLogger.Exception("Updater Module", "OperationCanceledException was thrown with message: ", ex);
        }
        catch (Exception ex)
        {
            PrivitixLogger.Exception("Updater Module", ex.GetType().Name + " was thrown with message: ", ex);
            UpdateStatus = SystemUpdateStatus.UpdateAborted;
        }
        finally
        {
            // Disposing and nulling the source here makes CancelSoftwareUpdate fall back to
            // TerminateSoftwareUpdate once the run is over.
            cancelUpdateTokenSource.Dispose();
            cancelUpdateTokenSource = null;
            ModuleUpdateStopped?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Runs on a worker thread. It initialises pre-bootstrap attributes, bootstraps the modules,
    /// updates each one in order, then takes every module out of bootstrap. It finally rebuilds and
    /// reports the module list. The method returns false only on the early bootstrap failures or a
    /// cancel before bootstrap; other failures are reported through UpdateStatus.
    /// </summary>
    public async Task<bool> Update()
    {
        PrivitixLogger.Debug("ModuleUpdaterModel.Update");
        numModulesToUpdate = ModulesToUpdate.Length;

        PrivitixLogger.Debug("Updater Module", $"Update() called with {numModulesToUpdate} modules to update");

        // An empty run is marked SystemFault, yet the method returns true.
        if (numModulesToUpdate == 0)
        {
            PrivitixLogger.Info("Updater Module", "No modules to update.");
            UpdateStatus = SystemUpdateStatus.SystemFault;
            return true;
        }

        PrivitixLogger.Report(string.Empty);
        PrivitixLogger.Report("************************************************");
        PrivitixLogger.Report("***************  Modules Updated ***************");
        PrivitixLogger.Report(string.Empty);

        UpdateStatus = SystemUpdateStatus.SwUpdateRunning;

        // A separate UpdatingModule per module sets attributes while the modules are still in
        // normal mode; a failure aborts the run before any bootstrap.
        if (!await InitPreEEAttributesBeforeBootstrapAsync())
        {
            PrivitixLogger.ErrorNotify("Updater Module", "Failed to initialize pre-update attributes before bootstrap.");
            SetLastFailureReason("Lost communication while preparing module attributes before bootstrap. Verify connection and retry.");
            UpdateStatus = SystemUpdateStatus.UpdateAborted;
            return false;
        }

        // A UI abort raised during the pre-bootstrap pass stops the run here, before any module is
        // bootstrapped.
        if (UpdateStatus == SystemUpdateStatus.UiAbort)
            return false;

        if (!PutModulesIntoBootstrap())
        {
            PrivitixLogger.ErrorNotify("Updater Module", "Failed to put modules into bootstrap.");
            SetLastFailureReason("Failed to put one or more modules into bootstrap mode.");
            UpdateStatus = SystemUpdateStatus.UpdateAborted;
            return false;
        }

        PrivitixLogger.Info("Updater Module", $"Start update: {ModulesToUpdate.Length} module(s)");
        PrivitixLogger.Info("Updater Module", $"Send File Retries: {SendRetries}");

        foreach (var module in ModulesToUpdate)
        {
            // Modules switched to a non-update action after preparation are skipped and not
            // counted as failures.
            if (module is null || !module.WillBeUpdated())
            {
                PrivitixLogger.Warn("Updater Module", "Skipping module " + module?.ModuleInfoShortString);
                continue;
            }

            await this.UpdateModule(module);

            // Any abort-class status, whether left by UpdateModule or copied up from the module,
            // stops the loop; Skipped and Successful continue.
            if (UpdateStatus == SystemUpdateStatus.UiAbort || UpdateStatus == SystemUpdateStatus.SystemFault ||
                UpdateStatus == SystemUpdateStatus.Timeout || UpdateStatus == SystemUpdateStatus.UpdateAborted) break;
        }

        // in new 38xx machines, some modules and other device modules may not come back to disconnect mode after updating 
        // so we need to make sure all are in disconnect mode
        PrivitixLogger.Info("Update Status", $"Update status = {updateStatus}.  Take all modules out of bootstrap.");

        if (IsEVCharger)
        {
            SystemConnect.WaitForSystemConnectedAndBusAvailable(60, false);

            SystemConnect.SendBootstrapBurst(false);
        }
        else
        {
            // A single-module system skips the reconnect wait. Any result other than Successful or
            // Skipped restarts all modules without the controller serial; a multi-module success
            // restarts them with it, and a single-module success skips the restart.
            bool singleModule = _initialModuleCount <= 1;

            if (!singleModule)
                SystemConnect.WaitForSystemConnectedAndBusAvailable(60, false);

            if (UpdateStatus != SystemUpdateStatus.Successful && UpdateStatus != SystemUpdateStatus.Skipped)
                SystemConnect.RestartAllModules(2, null, _initialModuleCount);
            else if (singleModule)
                PrivitixLogger.Info("Update Status", $"Skipping final RestartAllModules for single-module successful update; module already remapped/out of bootstrap.", controller_board_serial);
            else
                SystemConnect.RestartAllModules(300, controller_board_serial, _initialModuleCount);
        }

        PrivitixLogger.Debug("Update Status", $"RestartAllModules done", controller_board_serial);

        BuildModuleFirmwareInfos();

        StringBuilder progressMessage = new StringBuilder("System update ");

        // The final status comes from the counts: UiAbort and SystemFault are kept, full success
        // sets Successful, and a shortfall beyond the skipped modules sets UpdateAborted with a
        // reason. For example, 4 modules with 2 updated and 1 skipped gives 4 > 3, so the run is
        // aborted.
        if (updateStatus == SystemUpdateStatus.UiAbort || updateStatus == SystemUpdateStatus.SystemFault)
        {
            progressMessage.Append(updateStatus.ToString() + " with " + numModulesUpdated + " out of " + numModulesToUpdate + " modules updated");
        }
        else if (numModulesUpdated == numModulesToUpdate)
        {
            progressMessage.Append(numModulesUpdated == 1 ? "successfully updated module" : $"successfully updated all {numModulesToUpdate} modules");
            UpdateStatus = SystemUpdateStatus.Successful;
        }
        else
        {
            progressMessage.Append($"updated {numModulesUpdated} out of {numModulesToUpdate} modules");

            int skippedCount = ModulesToUpdate.Count(m => m.UpdateProcessStatus == SystemUpdateStatus.Skipped);
            if (skippedCount > 0)
            {
                progressMessage.Append($" and skipped {skippedCount} {(skippedCount == 1 ? "module" : "modules")}");
            }

            if (numModulesToUpdate > numModulesUpdated + skippedCount)
            {
                if (string.IsNullOrEmpty(LastFailureReason))
                {
                    var failedModule = ModulesToUpdate?.FirstOrDefault(m => m.UpdateProcessStatus == SystemUpdateStatus.UpdateAborted);
                    if (failedModule is not null)
                        SetLastFailureReason($"Module {failedModule.ModuleInfoShortString} failed at step {failedModule.UpdateStep}.");
                    else
                        SetLastFailureReason("One or more modules failed to update.");
                }

                UpdateStatus = SystemUpdateStatus.UpdateAborted;
            }
        }

        PrivitixLogger.Info("Updater Module", progressMessage.ToString(), controller_board_serial);
        PrivitixLogger.Report(string.Empty);
        PrivitixLogger.Report($"*** {progressMessage} ***");
        PrivitixLogger.Report(string.Empty);

        // Done with updating modules
        // Reload module information, when all user inputs are done (after success message prompt which may still pend other thing after we return)
        CurrentModule = null;
        // Clearing CurrentModule first makes FirmwareInfos and the progress values fall back to
        // their idle values. SummarizeUpdateStatus then recomputes UpdateStatus from the module
        // statuses, which can replace the value set just above.
        SummarizeUpdateStatus(ModulesToUpdate);

        // AutoRun returns here, so the module list is not re-read and heartbeats are not
        // re-enabled.
        if (AutoRun)
        {
            PrivitixLogger.Debug("ModuleUpdaterModel.Update", "Update complete (automatic mode)");
            return true;
        }

        // Initialize machine module information
        for (int i = 0; i < 5; ++i)
        {
            // Polls up to five times, one second apart, until the bus reports the starting module
            // count. A mismatch that persists is only logged, and the re-read goes ahead.
            int numModules = SystemConnect.GetNumberOfModules(false);
            if (numModules == _initialModuleCount)
                break;

            Thread.Sleep(1000);
            PrivitixLogger.Debug(nameof(ModuleUpdaterModel), $"Before/After modules doesn't match. Retry. current={numModules}, expected={_initialModuleCount}");
        }

        // Up to three reads, with one and then two seconds between them.
        var tempSystemModuleList = this.CollectSystemModuleList();
        if (tempSystemModuleList is null || tempSystemModuleList.Count == 0)
        {
            Thread.Sleep(1000);
            tempSystemModuleList = this.CollectSystemModuleList();
            if (tempSystemModuleList is null || tempSystemModuleList.Count == 0)
            {
                Thread.Sleep(2000);
                tempSystemModuleList = this.CollectSystemModuleList();
            }
        }
        bool collectSystemModuleListFailed = tempSystemModuleList is null || tempSystemModuleList.Count == 0;

        // Heartbeats are re-enabled even when the re-read failed, on whatever systemModuleList
        // holds; after a failed read that is the list from before the update.
        SetAllHeartBeats(true);

        if (collectSystemModuleListFailed || systemModuleList is null || systemModuleList.Count == 0)
        {
            PrivitixLogger.Report("None of the original modules is re-mapped after the system update");
            PrivitixLogger.Warn("Updater Module", "None of the original modules is re-mapped after the system update", controller_board_serial);

            PrivitixLogger.Report(string.Empty);
            PrivitixLogger.Report("**************************************");
            PrivitixLogger.Report("Module(s) in the system before update:");
            PrivitixLogger.Report(string.Empty);
            PrivitixLogger.Report(InitialModuleInfo);
            UpdateStatus = SystemUpdateStatus.UpdateAborted;
        }
        else
        {
            // CHECK if there is difference between before and after
            if (tempSystemModuleList is not null && tempSystemModuleList.Count > 0 && tempSystemModuleList.Count != _initialModuleCount)
            {
                PrivitixLogger.Report("Note: The number of modules after updating the system is different from the initial number.");
                if (UpdateStatus != SystemUpdateStatus.UiAbort)
                {
                    // Fewer modules than before aborts and more counts as success, but a UI abort
                    // is never overwritten. systemModuleList equals the fresh list here, because
                    // the re-read succeeded.
                    UpdateStatus = (systemModuleList.Count < _initialModuleCount) ? SystemUpdateStatus.UpdateAborted : SystemUpdateStatus.Successful;
                }
                PrivitixLogger.Report(string.Empty);
                PrivitixLogger.Warn("Updater Module", $"The number of modules after the system update ({systemModuleList.Count}) are different from the original ({_initialModuleCount})", controller_board_serial);
            }

            PrivitixLogger.Report("**************************************");
            PrivitixLogger.Report("Module(s) in the system before update:");
            PrivitixLogger.Report(string.Empty);
            PrivitixLogger.Report(InitialModuleInfo);
            PrivitixLogger.Report(string.Empty);

            PrivitixLogger.Report("**************************************");
            PrivitixLogger.Report("Module(s) in the system after update:");
            PrivitixLogger.Report(string.Empty);
            PrivitixLogger.Report(GetModuleReportInfo());
        }

        PrivitixLogger.Debug("ModuleUpdaterModel.Update", "Update complete");
        return true;
    }

    /// <summary>
    /// Runs the same count polling as Update on a pool thread, then re-reads the module list.
    /// </summary>
    private Task<List<PrivitixUpdaterModule>> CollectSystemModuleListAsync()
    {
        return Task.Run<List<PrivitixUpdaterModule>>(() =>
        {
            // patch fix to check the number of modules
            for (int i = 0; i < 5; ++i)
            {
                int numModules = SystemConnect.GetNumberOfModules(false);
                if (numModules == _initialModuleCount)
                    break;

                Thread.Sleep(1000);
                PrivitixLogger.Debug(nameof(ModuleUpdaterModel), "Before/After modules doesn't match. Retry.");
            }

            // update machine module information since we are connected back
            return CollectSystemModuleList();
        });
    }

    /// <summary>
    /// Runs before bootstrap for each module that will be updated; the first failure stops the pass
    /// and fails the run. PreInitAttributesApplied is reset first, so the pass runs whatever an
    /// earlier run left.
    /// </summary>
    private async Task<bool> InitPreEEAttributesBeforeBootstrapAsync()
    {
        if (ModulesToUpdate == null || ModulesToUpdate.Length == 0)
            return true;

        foreach (var module in ModulesToUpdate)
        {
            if (module == null || !module.WillBeUpdated())
                continue;

            // Temporary pre-bootstrap pass. UpdateModule() will do the authoritative pass after controller update.
            module.PreInitAttributesApplied = false;

            UpdatingModule updatingModule = new UpdatingModule(module, this, _repairMachineFirmware, startedFromUSB);
            if (!await updatingModule.TryInitPreEEAttributesAsync())
            {
                PrivitixLogger.Error("Updater Module", "Pre-initialize attributes failed before bootstrap for module " + module.ModuleInfoShortString);
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Does nothing once an abort-class status is set. Otherwise, unless UpdateAllFirmware is on,
    /// it narrows the module's file list: under FileBypass access it uses the user's selection,
    /// keeping the full list when no selections exist, and otherwise it sends only changed files.
    /// It then runs a new UpdatingModule, records the outcome and restores the full file list.
    /// </summary>
    private async Task UpdateModule(PrivitixUpdaterModule module)
    {
        PrivitixLogger.Debug("ModuleUpdaterModel.UpdateModule");

        if (cancelUpdateToken.IsCancellationRequested) UpdateStatus = SystemUpdateStatus.UiAbort;

        if (UpdateStatus != SystemUpdateStatus.UpdateAborted && UpdateStatus != SystemUpdateStatus.SystemFault && UpdateStatus != SystemUpdateStatus.UiAbort)
        {
            string targetSwVersion = module.ConfigRecord?.SfPage == null || string.IsNullOrEmpty(module.ConfigRecord.SfPage.SwVersion) ? "unknown" : module.ConfigRecord.SfPage.SwVersion;
            PrivitixLogger.Report("Module: " + module.ModuleModelName);
            PrivitixLogger.Report("Updating from " + module.SoftwareVersion + " to " + targetSwVersion);

            // The full array is kept so it can be restored after the update, because the record's
            // Firmwares array is replaced in place.
            var allFirmwares = module.ConfigRecord?.SfPage?.Firmwares;
            if (!UpdateAllFirmware)
            {
                if (module.ConfigRecord?.SfPage is not null)
                {
                    if ((SystemConfig.FileConfig.Access & SystemConfigAccess.FileBypass) == SystemConfigAccess.FileBypass)
                    {
                        if (ModulesSelectedFirmwareList?.Count > 0)
                        {
                            // This is a modification to allow customers to specify not to install specific firmwares.
                            // We use an entire SWU config list and follow through subscribing the large selection.
                            module.ConfigRecord.SfPage.Firmwares = GetSelectedFirmwareList(module);
                        }
                    }
                    else
                    {
                        // This is the standard operation of determining the firmware to update by comparing
                        // module on machine firmware to desired version (minor upgrade).
                        module.ConfigRecord.SfPage.Firmwares = GetChangedFirmwareList(module);
                    }
                }
            }

            CurrentModule = new UpdatingModule(module, this, _repairMachineFirmware, startedFromUSB);
            if (currentModule is null)
            {
                PrivitixLogger.ErrorNotify("Updater Module", "Failed at creating the updating module for ssn: " + module.SiliconSerialNum);
                UpdateStatus = SystemUpdateStatus.UpdateAborted;
                return;
            }

            // Builds the firmware table from the filtered list before the new module starts.
            BuildModuleFirmwareInfos(module);

            // The new module's progress, step-completed and firmware-list events drive the status
            // text, TotalFilesSent and the firmware table.
            currentModule.PropertyChanged += HandleUpdatingModulePropertyChanged;
            currentModule.UpdateStepCompleted += OnCurrentModuleUpdateStepCompleted;
            currentModule.FirmwareListChanged += OnCurrentModuleFirmwareListChanged;

            bool result = await CurrentModule.Update(maxRetries, maxRebootWaitSeconds, maxFileTransferPageMiliSeconds);

            // A module with nothing left to send that still finishes as Successful marks the run
            // Skipped, as happens when every configured file already matched the module.
            if (module.ConfigRecord?.SfPage?.Firmwares.Length == 0 && currentModule.UpdateProgressStatus == SystemUpdateStatus.Successful)
                UpdateStatus = SystemUpdateStatus.Skipped;

            if (currentModule.UpdateProgressStatus != SystemUpdateStatus.Successful)
            {
                PrivitixLogger.Info("Module Status", $"{currentModule.UpdateProgressStatus} at {UpdateStep}", controller_board_serial);
            }

            // Only a true result together with a Successful status counts as updated.
            if (result && currentModule.UpdateProgressStatus == SystemUpdateStatus.Successful)
            {
                numModulesUpdated++;
                PrivitixLogger.Report("Status: Success");

                if (UpdateAccess == TorreNixAccess.ProductionTest)
                {
                    string labelToPrint = module.ConfigRecord?.SfPage == null || string.IsNullOrEmpty(module.ConfigRecord.SfPage.SwVersion) ? string.Empty : module.ConfigRecord.SfPage.PrintLabel;
                    if (!string.IsNullOrEmpty(labelToPrint))
                    {
                        try
                        {
                            this.PrintLabel?.Invoke(labelToPrint);
                        }
                        catch (Exception x)
                        {
                            PrivitixLogger.Info("Module Update", $"Print failed {x}");
                        }
                    }
                }
            }
            else if (currentModule.UpdateProgressStatus == SystemUpdateStatus.UiAbort ||
                    currentModule.UpdateProgressStatus == SystemUpdateStatus.SystemFault)
            {
                UpdateStatus = currentModule.UpdateProgressStatus;
                PrivitixLogger.Report($"Status: {currentModule.UpdateProgressStatus}");
            }
            else if (currentModule.UpdateProgressStatus == SystemUpdateStatus.Skipped)
            {
                PrivitixLogger.Report("Status: Skipped");
            }
            else if (currentModule.UpdateProgressStatus == SystemUpdateStatus.Timeout)
            {
                PrivitixLogger.Report("Status: Timed Out");
            }
            else
            {
                PrivitixLogger.Report($"Status: Failed at step {currentModule.UpdateStep}");
            }

            PrivitixLogger.Report(string.Empty);
            ModuleInfosChanged?.Invoke(this, EventArgs.Empty);

            // put it back for later use when we are busy choosing alternative firmware files.
            if (module.ConfigRecord?.SfPage != null && !UpdateAllFirmware)
                module.ConfigRecord.SfPage.Firmwares = allFirmwares;

            // UiAbort and SystemFault end the handling of this module at once.
            if (updateStatus == SystemUpdateStatus.UiAbort || updateStatus == SystemUpdateStatus.SystemFault)
                return;

            if (updateStatus == SystemUpdateStatus.UpdateAborted && module.IsController)
            {
                UpdateStatus = SystemUpdateStatus.UpdateAborted;
                return;
            }
        }
    }

    private void OnCurrentModuleFirmwareListChanged(object sender, EventArgs e)
    {
        RaisePropertyChanged(nameof(FirmwareInfos));
    }

    /// <summary>
    /// TotalFilesSent rises once per finished transfer step, regular or boot code, and that count
    /// feeds GetTotalProgressPercent.
    /// </summary>
    private void OnCurrentModuleUpdateStepCompleted(object sender, UpdateStepEnum updateStepEnum)
    {
        // here is the right time to keep track of number of firmware file has been received!
        if (updateStepEnum == PostTransferring || updateStepEnum == PostTransferringBootCode)
        {
            TotalFilesSent++;
        }

        ModuleFileStatusText = string.Empty;

        BuildModuleInfos();
    }

    /// <summary>
    /// Tells the running module first, then signals the token; without a token source, meaning no
    /// run is active, it calls TerminateSoftwareUpdate(UiAbort). Trace with a current module and no
    /// token: Terminate sets UiAbort and calls back here, this method calls Terminate again, and
    /// that call finds the status already equal and returns. Exceptions are swallowed and the
    /// result is always true.
    /// </summary>
    public bool CancelSoftwareUpdate(SystemUpdateStatus status)
    {
        PrivitixLogger.Debug("ModuleUpdaterModel.CancelSoftwareUpdate", $"Cancel reason: {status}");

        try
        {
            if (currentModule?.Module is not null)
                currentModule.CancelUpdateProcess(status);

            if (cancelUpdateTokenSource is not null)
            {
                PrivitixLogger.Debug("ModuleUpdaterModel.CancelSoftwareUpdate", $"Invoking cancellation token");
                cancelUpdateTokenSource.Cancel();
            }
            else
            {
                PrivitixLogger.Debug("ModuleUpdaterModel.CancelSoftwareUpdate", $"No cancellation token available, terminating update");
                TerminateSoftwareUpdate(SystemUpdateStatus.UiAbort);
            }
        }
        catch (Exception)
        {
        }
        return true;
    }

    /// <summary>
    /// Sets the terminate status once. Repeating the call with the same status does nothing. The
    /// first condition holds for every status except Timeout. With a module running, every status
    /// other than Timeout also routes through cancellation. Timeout, or having no current module,
    /// only raises ModuleUpdateStopped; a run then stops before bootstrap or skips its modules.
    /// </summary>
    public bool TerminateSoftwareUpdate(SystemUpdateStatus terminateReasonStatus)
    {
        PrivitixLogger.Debug("ModuleUpdaterModel.TerminateSoftwareUpdate", "Terminate reason: " + terminateReasonStatus.ToString());

        // Repeating the current status returns at once, which also ends the call cycle with
        // CancelSoftwareUpdate.
        if (updateStatus != terminateReasonStatus)
        {
            if (terminateReasonStatus == SystemUpdateStatus.UiAbort || terminateReasonStatus == SystemUpdateStatus.SystemFault || terminateReasonStatus != SystemUpdateStatus.Timeout)
            {
                if (currentModule is not null)
                {
                    UpdateStatus = terminateReasonStatus;
                    _ = CancelSoftwareUpdate(updateStatus);
                }
                else
                {
                    UpdateStatus = terminateReasonStatus;
                    ModuleUpdateStopped?.Invoke(this, EventArgs.Empty);
                }
            }
            else
            {
                UpdateStatus = terminateReasonStatus;
                ModuleUpdateStopped?.Invoke(this, EventArgs.Empty);
            }
        }
        return true;
    }

    /// <summary>
    /// Sums the current Firmwares arrays; a module's array is narrowed only while UpdateModule is
    /// handling it. BeingUpdatedModuleList must already be built, or the foreach throws.
    /// </summary>
    public int GetTotalFilesAllModules()
    {
        int total = 0;
        foreach (PrivitixUpdaterModule eachMod in BeingUpdatedModuleList)
        {
            total += eachMod.ConfigRecord.SfPage.Firmwares.Length;
        }
        return total;
    }

    ///<summary> GetFileStatusText
    /// while we are updating ...
    /// </summary>
    private string GetFileStatusText()
    {
        string statusTxt = string.Empty;
        if (CurrentModule == null)
            return string.Empty;

        // FTP and HTTP transfers report a phase text from the TCP update state, and only while the
        // run is SwUpdateRunning. A negative percent means failure, 0 or 1 gives a starting text,
        // and higher values give an ongoing text.
        if (CurrentModule.CurrentFile is not null && (CurrentModule.CurrentFile.FTPTransfer || CurrentModule.CurrentFile.HTTPTransfer))
        {
            if (updateStatus != SystemUpdateStatus.SwUpdateRunning)
                return string.Empty;

            var downloadState = CurrentModule.GetTCPUpdateState();
            if (CurrentModule.UpdateProgressPercentage < 0)
                statusTxt = "Update Failed.  Please wait...";
            else if (CurrentModule.UpdateProgressPercentage <= 1)
            {
                switch (downloadState)
                {
                    case TCPUpdateState.ReceivingFiles:
                        if (CurrentModule.CurrentFile.HTTPTransfer)
                            statusTxt = "Installing Update. Please wait... ";
                        else
                            statusTxt = "Starting file upload";
                        break;

                    case TCPUpdateState.InstallingUpdate:
                        statusTxt = "Starting File Installation.  Please wait...";
                        break;

                    case TCPUpdateState.SwitchingToUpdate:
                        statusTxt = "Applying Update.  Please wait...";
                        break;
                }
            }
            else
            {
                switch (downloadState)
                {
                    case TCPUpdateState.ReceivingFiles:
                        if (CurrentModule.CurrentFile.HTTPTransfer)
                            statusTxt = $"Uploading/Installing ... ";
                        else
                            statusTxt = $"Uploading file ... ";
                        break;

                    case TCPUpdateState.InstallingUpdate:
                        statusTxt = $"Installing update ... ";
                        break;

                    case TCPUpdateState.SwitchingToUpdate:
                        statusTxt = $"Applying update ... ";
                        break;
                }
            }
        }
        else
        {
            // Other transfers show a file counter during transfer steps only. For example, 4 files
            // with 1 transferred at 37 percent gives File 2 of 4: 37% Complete, and Math.Min holds
            // the counter at 4 of 4 once all are transferred.
            if (CurrentModule.UpdateProgressPercentage == 0)
                return string.Empty;

            var totalFilesToDownload = CurrentModule.TotalFilesToDownload;
            var currentFileNumber = Math.Min(totalFilesToDownload, CurrentModule.FilesTransferred() + 1);
            if (totalFilesToDownload == 0 || (CurrentModule.UpdateStep != Transferring && CurrentModule.UpdateStep != TransferringBootCode))
                return string.Empty;

            statusTxt = $"File {currentFileNumber} of " + $"{totalFilesToDownload}: ";
            if (CurrentModule.UpdateStep == Transferring || CurrentModule.UpdateStep == TransferringBootCode)
            {
                statusTxt += ($"{CurrentModule.UpdateProgressPercentage}% Complete");
            }
        }
        return statusTxt;
    }

    private int GetTotalProgressPercent()
    {
        if (CurrentModule == null)
        {
            PrivitixLogger.Error(nameof(ModuleUpdaterModel), "CurrentModule is null");
            return 0;
        }

        // Weights finished files against all files and adds the current module's percentage
        // divided by the file total. For example, 3 of 10 files sent with the module at 50 gives
        // 30 + 5 = 35; with no files to send, the module percentage is returned unchanged.
        int singleModuleProgress = CurrentModule.UpdateProgressPercentage;

        if (TotalFilesSent >= 0 && TotalFilesToSend >= 1)
        {
            return (int)(((double)TotalFilesSent / (double)TotalFilesToSend) * 100 + singleModuleProgress * (1.0 / TotalFilesToSend));
        }

        return singleModuleProgress;
    }

    #region Validate Content

    /// <summary>
    /// True while the current module is paused waiting for a step press, and false when no module
    /// is current.
    /// </summary>
    public bool WaitOnStep { get { return currentModule?.WaitOnStep ?? false; } }
    public bool StepMode { get; set; }

    /// <summary>
    /// Requires a current module, whose pending step it releases.
    /// </summary>
    public void SingleStepPressed()
    {
        currentModule.ProceedWithStep();
    }

    /// <summary>
    /// Compares each configured module's attributes, EEINIT values, DSP, FPGA and FGEN against the
    /// configuration and logs PASS or FAIL. DSP, FPGA and FGEN are compared with the version and
    /// checksum (for FGEN its bin hash, where its name gives one) of the firmware file the page
    /// names for them; a page without such a file throws,
    /// which the empty catch skips silently. Ignored EEINIT entries, given as "class:attribute", are
    /// removed from the record's own set, not from a copy. Not connected, it returns false.
    /// </summary>
    public bool Validate(List<string> ignoredEEInit = null)
    {
        bool result = true;

        // Re-reads the modules and reapplies the configuration first, so every module's record and
        // action reflect the current configuration before comparison.
        SetConfigAndActionForModules(null);

        if (systemModuleList is null)
            return false;

        if (systemModuleList.Count > 0)
        {
            foreach (PrivitixUpdaterModule eachModule in SystemModuleList)
            {
                // CurrentModule is reassigned for each module and is left pointing at the last one
                // when the method returns.
                CurrentModule = new UpdatingModule(eachModule, this, _repairMachineFirmware, startedFromUSB);

                if (CurrentModule.Module.ConfigRecord is null)
                    continue;

                PrivitixLogger.Info(string.Empty);
                PrivitixLogger.Info("Module: " + CurrentModule.Module.ModuleInfoShortString);
                PrivitixLogger.Info(new string('-', CurrentModule.Module.ModuleInfoShortString.Length + 8));
                PrivitixLogger.Info(string.Empty);

                PrivitixLogger.Info("Attributes:");
                // The asynchronous check is waited on through Result, which blocks the calling
                // thread for each module.
                if (!CurrentModule.ValidateUpdate(CurrentModule.Module.ConfigRecord.Validate?.ConfigSet ?? new(), true).Result)
                    result = false;

                // remove ignored eeinit items in current module
                var configSet = CurrentModule.Module.ConfigRecord.EEInitFactory?.ConfigSet ?? new();
                if (ignoredEEInit != null)
                {
                    foreach (var classAttr in ignoredEEInit)
                    {
                        // Example: ignoring 12:34 removes every entry whose value starts with
                        // 12,34, from the record's set.
                        var removed = configSet.Where(kvp => kvp.Value.StartsWith(classAttr.Replace(':', ',') + ",")).ToList();
                        foreach (var kvp in removed)
                        {
                            configSet.Remove(kvp.Key);
                        }
                    }
                }

                PrivitixLogger.Info(string.Empty);
                PrivitixLogger.Info("EEINITFACTORY:");
                if (!CurrentModule.ValidateUpdate(configSet, true).Result)
                    result = false;

                PrivitixLogger.Info(string.Empty);
                try
                {
                    // First throws when the page has no DspCode file, and the empty catch then
                    // skips the DSP checks for this module. Versions compare as text and checksums
                    // as upper-case hex strings.
                    var values = CurrentModule.Module.ConfigRecord.SfPage.Firmwares.Where(f => f.FirmwareFileType == ArcLink.FirmwareFileType.DspCode).Select(f => new[] { f.FirmwareVersion, f.Checksum.ToString("X") }).First();
                    SystemConnect.ReadLongAttribute(CurrentModule.Module.ModuleId, DspChecksumAttribute, out uint uiActValue);

                    PrivitixLogger.Info("DSP Firmware:");
                    if (values[0] != CurrentModule.Module.DSPYNumber)
                    {
                        PrivitixLogger.Error(string.Empty, "FAIL: Version, 28706, Expected=" + values[0] + "  Actual=" + CurrentModule.Module.DSPYNumber);
                        result = false;
                    }
                    else
                        PrivitixLogger.Info("PASS: Version, 28706, " + CurrentModule.Module.DSPYNumber);

                    if (values[1] != uiActValue.ToString("X"))
                    {
                        PrivitixLogger.Error(string.Empty, $"FAIL: Checksum, 28755, Expected={values[1]}  Actual={uiActValue:X}");
                        result = false;
                    }
                    else
                        PrivitixLogger.Info($"PASS: Checksum, 28755, {uiActValue:X}");
                }
                catch
                {
                }
                try
                {
                    // Same pattern for the ArtixFPGA file, compared with the module's FPGA version
                    // and checksum.
                    var values = CurrentModule.Module.ConfigRecord.SfPage.Firmwares.Where(f => f.FirmwareFileType == ArcLink.FirmwareFileType.ArtixFPGA).Select(f => new[] { f.FirmwareVersion, f.Checksum.ToString("X") }).First();
                    PrivitixLogger.Info("\nFPGA Firmware:");
                    if (values[0] != CurrentModule.Module.FPGAVersion)
                    {
                        PrivitixLogger.Error(string.Empty, $"FAIL: Version, 28697, Expected={values[0]}  Actual={CurrentModule.Module.FPGAVersion}");
                        result = false;
                    }
                    else
                        PrivitixLogger.Info($"PASS: Version, 28697, " + CurrentModule.Module.FPGAVersion);

                    if (values[1] != CurrentModule.Module.FPGAChecksum.ToString("X"))
                    {
                        PrivitixLogger.Error(string.Empty, $"FAIL: Checksum, 28701, Expected={values[1]}  Actual={CurrentModule.Module.FPGAChecksum:X}");
                        result = false;
                    }
                    else
                        PrivitixLogger.Info($"PASS: Checksum, 28701, {CurrentModule.Module.FPGAChecksum:X}");
                }
                catch
                {
                }
                try
                {
                    // For the ArtixFunctionGen file, the expected value is its BinHash when
                    // present and otherwise its checksum in hex.
                    var values = CurrentModule.Module.ConfigRecord.SfPage.Firmwares.Where(f => f.FirmwareFileType == ArcLink.FirmwareFileType.ArtixFunctionGen).Select(f => new[] { f.FirmwareVersion, f.BinHash ?? f.Checksum.ToString("X") }).First();
                    PrivitixLogger.Info("\nFGEN Firmware:");
                    if (values[0] != CurrentModule.Module.FGENVersion)
                    {
                        PrivitixLogger.Error(string.Empty, $"FAIL: Version, 28744, Expected={values[0]}  Actual={CurrentModule.Module.FGENVersion}");
                        result = false;
                    }
                    else
                        PrivitixLogger.Info($"PASS: Version, 28744, " + CurrentModule.Module.FGENVersion);

                    if (!string.IsNullOrEmpty(CurrentModule.Module.CPU2MainCodeBinHash))
                    {
                        // The module's hash only needs to begin with the expected value, so a
                        // shorter expected string is accepted against a longer reported hash.
                        if (!CurrentModule.Module.CPU2MainCodeBinHash.StartsWith(values[1]))
                        {
                            PrivitixLogger.Error(string.Empty, $"FAIL: Main Bin Hash, 29786, Expected={values[1]}  Actual={CurrentModule.Module.CPU2MainCodeBinHash}");
                            result = false;
                        }
                        else
                            PrivitixLogger.Info("PASS: Main Bin Hash, 29786, " + values[1]);
                    }
                    else if (values[1] != CurrentModule.Module.FGENChecksum.ToString("X"))
                    {
                        PrivitixLogger.Error(string.Empty, $"FAIL: Checksum, 28743, Expected={values[1]}  Actual={CurrentModule.Module.FGENChecksum:X}");
                        result = false;
                    }
                    else
                        PrivitixLogger.Info($"PASS: Checksum, 28743, {CurrentModule.Module.FGENChecksum:X}");
                }
                catch
                {
                }
            }
        }
        return result;
    }
    #endregion
    #endregion
}
