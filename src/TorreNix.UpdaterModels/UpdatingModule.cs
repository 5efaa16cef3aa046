/*
 * Drives the firmware update of one module as a step state machine. Update loops:
 * FindNextUpdateStep advances UpdateStep, and HandleUpdateStepAsync carries out that step's work,
 * with retries and a user prompt when retries run out. Preparing orders the firmware list, picks
 * the transport (ArcLink, USB copy, FTP or HTTP) and resolves flash addresses. The transfer steps
 * send each file whose CheckFlag is set and clear the flag on success; the closing steps wait for
 * the module to remap, write EE attributes, set license attributes and validate values.
 * actionTaken, failedRetries, CurrentFile and the cancel source are shared state among these
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.Input;

using LEAL;
using LEAL.ArcLink;
using LEAL.LEALObjects;

using SydeRen;

using DraveTec;
using DraveTec.BaseClasses;

namespace TorreNix.UpdaterModels
{
    /// <summary>
    /// UpdateStep and UpdateProgressStatus are read from and written to the wrapped Module rather
    /// than kept here; retry counts, transport flags, the current file and the cancellation source
    /// are fields of this class.
    /// </summary>
    public class UpdatingModule : ModelBase
    {
        /// <summary>
        /// Limit of consecutive failures of one step before the user is asked to retry or the
        /// module fails; Update loads it from moduleUpdater.SendRetries, and
        /// WaitForModuleBackOnline forces failedRetries up to it when a wait times out.
        /// </summary>
        private int maxRetries;
        /// <summary>
        /// Reboot wait in milliseconds, set by Update from maxRebootSeconds after the 600-second
        /// cap; WaitForModuleBackOnline uses it, with a 60000 ms floor, when the current file has
        /// no TimeOut of its own.
        /// </summary>
        private long maxRebootWaitMiliSeconds;
        /// <summary>
        /// Milliseconds allowed per 252-byte page; transfer timeouts are the file length times this
        /// value divided by 252, then converted to seconds.
        /// </summary>
        private long maxFileTransferPageMilliSeconds;
        /// <summary>
        /// True once the one-time action of the current step has run, so a retry of the same step
        /// skips ExecutePreTransfer, ExecutePostTransfer, FinishFirmwareTransfer or
        /// InitEEAttributes and does not fail merely because the module is offline.
        /// HandleUpdateStepAsync sets it from actionComplete, and Update clears it on every step
        /// change.
        /// </summary>
        private bool actionTaken;
        /// <summary>
        /// When true, the factory attribute sets are skipped in InitPreEEAttributes and
        /// InitEEAttributes even under factory access.
        /// </summary>
        private bool repairCustomerUnit;
        /// <summary>
        /// When true, PrepareModuleForUpdate does not divert a USB update into
        /// PrepareUSBDriveForUpdate.
        /// </summary>
        private bool startedFromUSB;
        /// <summary>
        /// Backing field of WaitOnStep; while it is true, HandleUpdateStepAsync holds before
        /// running the step.
        /// </summary>
        private bool waitOnStep;
        /// <summary>
        /// Set by DetermineWeldSetUpgradeability when the weld set format changes;
        /// ExecutePostTransfer then gives a controller a full system reset after a file that
        /// requires a reset.
        /// </summary>
        private bool _weldSetChanged;
        /// <summary>
        /// Transport flags computed in PrepareFirmwares from per-file options; any single file with
        /// an option sets the flag for the whole update, and the flags pick the transfer path, the
        /// step sequence and whether bootstrap exits can be deferred.
        /// </summary>
        private bool usesFTP;
        /// <summary>
        /// A USB update goes from Preparing straight to Validating, and a user retry at Validating
        /// restarts from Preparing.
        /// </summary>
        private bool usesUSB;
        /// <summary>
        /// Together with the transfer manager's BypassRestart, an HTTP update ends as Succeeded
        /// right after Transferring.
        /// </summary>
        private bool usesHTTP;

        /// <summary>
        /// Filled anew on each read of FirmwareInfos.
        /// </summary>
        private ObservableCollection<PrivitixFirmwareInfo> firmwareInfos;

        #region Raise Event
        /// <summary>
        /// Raised with the finished step after the pre-transfer, post-transfer, EEInitializing and
        /// Validating steps succeed.
        /// </summary>
        public event EventHandler<UpdateStepEnum> UpdateStepCompleted;
        /// <summary>
        /// Raised after ArrangeFirmwareFileSequence reorders the list and at the end of
        /// PrepareFirmwares.
        /// </summary>
        public event EventHandler FirmwareListChanged;
        #endregion

        #region Class Defines

        // Master control to cancel out of the update process
        CancellationTokenSource cancelProcessTokenSource = null;
        /// <summary>
        /// Owner of the connection, user prompts and update options; most device I/O in this class
        /// goes through its SystemConnect.
        /// </summary>
        ModuleUpdaterModel moduleUpdater = null;
        /// <summary>
        /// Restarted when Update enters its loop and stopped when the loop ends without an
        /// exception.
        /// </summary>
        Stopwatch moduleUpdateTimer = null;
        /// <summary>
        /// Created in PrepareModuleForUpdate as an FTPManager or HTTPManager when a file asks for
        /// that transport; it stays null for ArcLink and USB updates, and the usesFTP and usesHTTP
        /// checks keep those paths from using it.
        /// </summary>
        TCPManagerBase fileTransferManager = null;
        #endregion

        #region Class Properties
        /// <summary>
        /// Consecutive failures of the current step; Update resets it to 0 after a successful
        /// handler result and adds one otherwise.
        /// </summary>
        private int failedRetries { get; set; }
        /// <summary>
        /// Module being updated; its UpdateStep and UpdateProcessStatus hold this object's step and
        /// status.
        /// </summary>
        public PrivitixUpdaterModule Module { get; }

        /// <summary>
        /// Reads fall back to NotStarted when there is no module; a write without a module is
        /// ignored, and a change notification is raised only when the value differs.
        /// </summary>
        public SystemUpdateStatus UpdateProgressStatus
        {
            get
            {
                return Module?.UpdateProcessStatus ?? SystemUpdateStatus.NotStarted;
            }

            set
            {
                if ((Module != null) && (Module.UpdateProcessStatus != value))
                {
                    Module.UpdateProcessStatus = value;
                    RaisePropertyChanged("UpdateProgressStatus");
                }
            }
        }

        /// <summary>
        /// Maps the step to 0–100: 0 before a transfer, the live DownloadedPercentage during one,
        /// 100 once its post-transfer step or DoneTransferring is reached, and 0 for every other
        /// step.
        /// </summary>
        public int UpdateProgressPercentage
        {
            get
            {
                // Stopped or Cancelled reads as 0 whatever step had been reached.
                if ((Module.UpdateProcessStatus == SystemUpdateStatus.Stopped) || (Module.UpdateProcessStatus == SystemUpdateStatus.Cancelled))
                {
                    return 0;    // No Progress was ever made
                }

                // based on UpdateStep to determine the download percentage
                if ((UpdateStep == UpdateStepEnum.PreTransferring) || (UpdateStep == UpdateStepEnum.PreTransferringBootCode))
                {
                    return 0;
                }
                else if ((UpdateStep == UpdateStepEnum.PostTransferring) ||
                         (UpdateStep == UpdateStepEnum.PostTransferringBootCode) ||
                         (UpdateStep == UpdateStepEnum.DoneTransferring))
                {
                    return 100;
                }
                else if ((UpdateStep == UpdateStepEnum.Transferring) || (UpdateStep == UpdateStepEnum.TransferringBootCode))
                {
                    return DownloadedPercentage;
                }
                else
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Reads fall back to None without a module; writes go to the module and notify only on
        /// change.
        /// </summary>
        public UpdateStepEnum UpdateStep
        {
            get
            {
                return Module?.UpdateStep ?? UpdateStepEnum.None;
            }
            set
            {
                if ((Module != null) && (Module.UpdateStep != value))
                {
                    Module.UpdateStep = value;
                    RaisePropertyChanged("UpdateStep");
                }
            }
        }

        private int _downloadedPercentage = 0;

        /// <summary>
        /// Percentage of the current file, published by SendFileProgressHandler and set to 100 by
        /// PrepareUSBDriveForUpdate after the drive copy.
        /// </summary>
        public int DownloadedPercentage
        {
            get => _downloadedPercentage;
            private set
            {
                // Notifies only on change, so repeated progress callbacks with the same percent
                // raise nothing.
                if (_downloadedPercentage != value)
                {
                    _downloadedPercentage = value;
                    RaisePropertyChanged("DownloadedPercentage");
                }
            }
        }

        private int _waitingProgress = 0;
        /// <summary>
        /// Ticks shown while the updater waits; set through UpdateWaitingProgress, which wraps
        /// values above 100 to 0, and reset to 0 by FindNextUpdateStep at every transition.
        /// </summary>
        public int WaitingProgress
        {
            get => _waitingProgress;
            private set
            {
                if (_waitingProgress != value)
                {
                    _waitingProgress = value;
                    RaisePropertyChanged("WaitingProgress");
                }
            }
        }


        /// <summary>
        /// Files of the current update in transfer order; starts empty and is filled by
        /// ArrangeFirmwareFileSequence from the module's configuration record.
        /// </summary>
        PrivitixFirmware[] FirmwareList { get; set; }
        /// <summary>
        /// Builds a new collection from FirmwareList on each read, so a caller holds a snapshot
        /// that does not follow later changes of the list.
        /// </summary>
        public ObservableCollection<PrivitixFirmwareInfo> FirmwareInfos
        {
            get
            {
                firmwareInfos = new ObservableCollection<PrivitixFirmwareInfo>();
                if ( (firmwareInfos != null) && (0 <= firmwareInfos.Count) )
                {
                    foreach (PrivitixFirmware f in FirmwareList)
                    {
                        firmwareInfos.Add(f.FirmwareInfo);
                    }
                }
                return firmwareInfos;
            }
        }
        /// <summary>
        /// File being prepared or sent; ExecutePreTransfer picks the first file whose CheckFlag is
        /// set, and the post-transfer steps set it back to null.
        /// </summary>
        public PrivitixFirmware CurrentFile { get; private set; }

        #endregion
        /// <summary>
        /// Last FTP or HTTP error text, refreshed by FTPorHTTPTransferFailed and appended to the
        /// retry prompt when not empty.
        /// </summary>
        System.String tcpError = String.Empty;

        /// <summary>
        /// Constructor for UpdatingModule
        /// </summary>
        public UpdatingModule(PrivitixUpdaterModule mod, ModuleUpdaterModel moduleUpdater, bool repairCustomerUnit = false, bool startedFromUSB = false)
        {
            failedRetries = 0;
            WaitingProgress = 0;
            actionTaken = false;
            _weldSetChanged = false;
            this.repairCustomerUnit = repairCustomerUnit;
            this.startedFromUSB = startedFromUSB;

            CurrentFile = null;

            Module = mod;
            this.moduleUpdater = moduleUpdater;
            // An empty array rather than null, so FirmwareInfos, TotalFilesToDownload and
            // MoreFileToTransfer work before Preparing runs.
            FirmwareList = Array.Empty<PrivitixFirmware>();

            moduleUpdateTimer = new Stopwatch();                // Clock the update
            // This source is replaced at the start of every transfer by
            // TransferToTargetModuleWithTimeOutAsync.
            cancelProcessTokenSource = new CancellationTokenSource();
        }
        #region Control functions - private

        /// <summary>
        /// Reports wait progress and doubles as a cancellation point: a Cancelled, Stopped or
        /// Timeout status throws the matching updater exception, which unwinds whatever waiting
        /// loop called it. Values above 100 wrap to 0, so a wait counted once per second restarts
        /// the bar after 100 ticks.
        /// </summary>
        private void UpdateWaitingProgress(int val)
        {
            if (UpdateProgressStatus == SystemUpdateStatus.Cancelled)
            {
                throw new ModuleUpdaterUserCancelException();
            }
            if (UpdateProgressStatus == SystemUpdateStatus.Stopped)
            {
                throw new ModuleUpdaterSystemStopException();
            }
            if (UpdateProgressStatus == SystemUpdateStatus.Timeout)
            {
                throw new ModuleUpdaterFileTransferTimeoutException();
            }

            WaitingProgress = (100 < val) ? 0 : val;
        }

        /// <summary>
        /// Check if stop updating process
        /// </summary>
        /// <returns>true to stop progress otherwise false</returns>
        private bool UpdateProgressStopped()
        {
            // Terminal statuses; Update leaves its loop as soon as any of them is set.
            return (UpdateProgressStatus == SystemUpdateStatus.Updated) ||
                    (UpdateProgressStatus == SystemUpdateStatus.Cancelled) ||
                    (UpdateProgressStatus == SystemUpdateStatus.Stopped) ||
                    (UpdateProgressStatus == SystemUpdateStatus.Failed) ||
                    (UpdateProgressStatus == SystemUpdateStatus.Timeout);
        }

        /// <summary>
        /// The boot code steps are used only for non-USB updates whose first list entry is a boot
        /// code file; ArrangeFirmwareFileSequence and PrepareFirmwares are what bring boot code to
        /// index 0.
        /// </summary>
        private bool BootCodeUpdateRequired()
        {
            return !usesUSB && (FirmwareList != null) && (FirmwareList[0].FirmwareFileType == FirmwareFileType.BOOTCODE);
        }

        /// <summary>
        /// Change the module's action to newaction
        /// </summary>
        /// <param name="newAction">the action controlling system update</param>
        private void SetModuleAction(UpdaterActionEnum newAction)
        {
            // Writes only on change and does nothing without a module.
            if ((Module != null) && (Module.ActionEnum != newAction))
            {
                Module.ActionEnum = newAction;
            }
        }

        // At least one file in this process must be updated
        private bool MoreFileToTransfer() => ((FirmwareList != null) && (FirmwareList.Where(fw => fw.CheckFlag == true).Any()));

        /// <summary>
        /// Takes the firmware array of the configuration record and, unless AdvancedFileLoad keeps
        /// the package order, moves boot code to the front and the parameter file to the back.
        /// Listeners are told through FirmwareListChanged only when that reordering ran.
        /// </summary>
        private void ArrangeFirmwareFileSequence()
        {
            if (Module == null)
            {
                // Without a module there is nothing to send.
                FirmwareList = Array.Empty<PrivitixFirmware>();
                return;
            }

            // An absent or empty array leaves an empty list, and the update then has no file to
            // transfer.
            if ((Module.ConfigRecord?.SfPage?.Firmwares != null) && (0 < Module.ConfigRecord.SfPage.Firmwares.Length))
            {
                FirmwareList = Module.ConfigRecord.SfPage.Firmwares;
            }
            else
            {
                FirmwareList = Array.Empty<PrivitixFirmware>();
            }

            // At this stage, firmwarelist should be discovered already
            if ((FirmwareList == null) || (FirmwareList.Length == 0))
            {
                return;
            }

            // Use original SAV file files sequence
            if (Module.ConfigRecord?.SfPage?.AdvancedFileLoad == true)
            {
                // The package order is used unchanged on this path, and no list-changed event is
                // raised.
                return;
            }

            // Place BootCode update always first and the parameter file last in the update process
            for (int i = 0; i < FirmwareList.Length; i++)
            {
                // The parameter file is swapped to the back and bootcode to the front; a file the
                // parameter swap brings to this slot is checked for bootcode too. For example,
                // [MAIN, PARAMETER, BOOTCODE] becomes [BOOTCODE, MAIN, PARAMETER]. The other files
                // keep no guaranteed order.
                if ((FirmwareList[i].FirmwareFileType == FirmwareFileType.PARAMETER) && ((FirmwareList.Length - 1) != i) )
                {
                    PrivitixFirmware f = FirmwareList[i];
                    FirmwareList[i] = FirmwareList[FirmwareList.Length - 1];
                    FirmwareList[FirmwareList.Length - 1] = f;
                }
                if ((FirmwareList[i].FirmwareFileType == FirmwareFileType.BOOTCODE) && (i != 0))
                {
                    PrivitixFirmware f = FirmwareList[i];
                    FirmwareList[i] = FirmwareList[0];
                    FirmwareList[0] = f;
                }
            }

            FirmwareListChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Advances UpdateStep by one transition and returns false for a step it cannot follow,
        /// which Update turns into Error. An ArcLink update with boot code runs Preparing, the
        /// three boot code steps, then PreTransferring, Transferring and PostTransferring once per
        /// remaining flagged file, then DoneTransferring, EEInitializing, optionally Validating,
        /// Finishing and Succeeded. A USB update goes Preparing, Validating, Finishing. Update
        /// calls this only after the previous handler succeeded.
        /// </summary>
        private bool FindNextUpdateStep()
        {
            // Each new step starts its wait bar at 0.
            WaitingProgress = 0;

            // A cancel becomes the Canceled step instead of a transition.
            if (UpdateProgressStatus == SystemUpdateStatus.Cancelled)
            {
                UpdateStep = UpdateStepEnum.Canceled;
                return false;
            }

            switch (UpdateStep)
            {
                case UpdateStepEnum.Starting:
                    // Starting is only a marker: the first pass of Update moves it to Preparing
                    // before any step work is done.
                    UpdateStep = UpdateStepEnum.Preparing;
                    break;
                case UpdateStepEnum.Preparing:
                    // USB files are copied to a drive during Preparing, so no transfer steps
                    // follow.
                    if (usesUSB)
                    {
                        UpdateStep = UpdateStepEnum.Validating;
                    }
                    else 
                    {
                        UpdateStep = BootCodeUpdateRequired() ? UpdateStepEnum.PreTransferringBootCode : UpdateStepEnum.PreTransferring;
                    }
                    break;
                case UpdateStepEnum.PreTransferringBootCode:
                    UpdateStep = UpdateStepEnum.TransferringBootCode;
                    break;
                case UpdateStepEnum.TransferringBootCode:
                    UpdateStep = UpdateStepEnum.PostTransferringBootCode;
                    break;
                case UpdateStepEnum.PostTransferringBootCode:
                    // Loops back to PreTransferring while any file still has CheckFlag set; a file
                    // that failed stays flagged, but Update retries the failed step itself before
                    // it gets here.
                    UpdateStep = MoreFileToTransfer() ? UpdateStepEnum.PreTransferring : UpdateStepEnum.DoneTransferring;
                    break;
                case UpdateStepEnum.PreTransferring:
                    UpdateStep = UpdateStepEnum.Transferring;
                    break;
                case UpdateStepEnum.Transferring:
                    // An HTTP transfer whose manager reports BypassRestart skips the
                    // post-transfer, initialization and validation steps.
                    if (usesHTTP && fileTransferManager.BypassRestart)
                    {
                        UpdateStep = UpdateStepEnum.Succeeded;
                    }
                    else
                    {
                        UpdateStep = UpdateStepEnum.PostTransferring;
                    }
                    break;
                case UpdateStepEnum.PostTransferring:
                    UpdateStep = MoreFileToTransfer() ? UpdateStepEnum.PreTransferring : UpdateStepEnum.DoneTransferring;
                    break;
                case UpdateStepEnum.DoneTransferring:
                    UpdateStep = UpdateStepEnum.EEInitializing;
                    break;
                case UpdateStepEnum.EEInitializing:
                    // Validation runs only when the system configuration has the FileBypass access
                    // bit set; otherwise EEInitializing goes straight to Finishing.
                    if ((moduleUpdater.SystemConfig.FileConfig.Access & SystemConfigAccess.FileBypass) == SystemConfigAccess.FileBypass)
                    {
                        UpdateStep = UpdateStepEnum.Validating;
                    }
                    else
                        UpdateStep = UpdateStepEnum.Finishing;
                    break;
                case UpdateStepEnum.Validating:
                    UpdateStep = UpdateStepEnum.Finishing;
                    break;
                case UpdateStepEnum.Finishing:
                    // Finishing records the success action before the terminal step.
                    SetModuleAction(UpdaterActionEnum.Action_SUCCESS);
                    UpdateStep = UpdateStepEnum.Succeeded;
                    break;
                default:
                    // Succeeded, Failed, Error and any other step not listed above land here.
                    PrivitixLogger.Info("Updating Module", "System update could not handle step: " + UpdateStep.ToString() + " for module " + Module.SiliconSerialNum.ToString());
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Decides whether a boot code file differs from what the module runs. Any other file type
        /// counts as unchanged; a file without an "LE" header or with a zero checksum counts as
        /// changed because there is nothing to compare. Otherwise the module's boot code checksum
        /// and then its version string are read; a read that succeeds with a different value means
        /// changed, while a failed read is no evidence of change.
        /// </summary>
        private bool BootCodeChanged(PrivitixFirmware fw)
        {
            if (fw.FirmwareFileType != FirmwareFileType.BOOTCODE)
            {
                return false;
            }
            if ((fw.FirmwareHeaderType != "LE") ||  (fw.Checksum == 0))
            {
                return true;
            }

            uint embeddedChecksum;

            // A failed checksum read falls through to the version check rather than deciding
            // anything.
            if (moduleUpdater.SystemConnect.ReadLongAttribute(Module.ModuleId, Attributes.Module.BootCodeChecksum, out embeddedChecksum) && (embeddedChecksum != fw.Checksum))
            {
                return true;
            }

            string embeddedBootVersion;

            if (moduleUpdater.SystemConnect.ReadStringAttribute(Module.ModuleId, Attributes.Module.BootCodeVersion, out embeddedBootVersion) && (embeddedBootVersion != fw.FirmwareVersion))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Moves one entry and shifts the ones in between by one place, keeping their order: from 3
        /// to 0 turns [A, B, C, D] into [D, A, B, C], and from 0 to 2 turns it into [B, C, A, D].
        /// Negative or equal indexes and a null list return false without change.
        /// </summary>
        private bool MoveFirmwareInList(int from, int to)
        {
            if ((0 > from) || (0 > to) || (to == from) || (FirmwareList == null) || ((from + 1) > FirmwareList.Length && (to + 1) > FirmwareList.Length))
            {
                return false;
            }

            PrivitixFirmware fw = FirmwareList[from];
            if (from > to)
            {
                for (int i = from; i > to; i--)
                {
                    FirmwareList[i] = FirmwareList[i - 1];
                }

                FirmwareList[to] = fw;
            }
            else if (from < to)
            {
                for (int i = from; i < to; i++)
                {
                    FirmwareList[i] = FirmwareList[i + 1];
                }

                FirmwareList[to] = fw;
            }

            return true;
        }

        /// <summary>
        /// Chooses the transport, selects the files to install and adjusts boot code handling. Each
        /// file's CheckFlag is set from InstallFile except a custom weld set the user chose to
        /// skip, and the last weld set and boot code indexes are kept. A changed boot code is moved
        /// to the front; a weld set format change may stop the whole update or force the boot code
        /// to load in bootstrap with a reset.
        /// </summary>
        public void PrepareFirmwares()
        {
            if (moduleUpdater == null)
                return;

            // -1 means no such file; when several weld set files appear, the last index is the one
            // kept.
            int bootCodeFileIndex = -1;
            int weldSetFileIndex = -1;

            usesUSB = FirmwareList.Any(f => f.USBTransfer);
            usesFTP = FirmwareList.Where(f => f.FTPTransfer == true).FirstOrDefault() != null;
            usesHTTP = FirmwareList.Any(f => f.HTTPTransfer || f.Target == 4);

            PrivitixLogger.Info("Updater Module", "File transfer method: " + (usesUSB ? "USB" : usesFTP ? "FTP" : usesHTTP ? "HTTP" : "ArcLink"));

            if (FirmwareList == null || FirmwareList.Length == 0)
                FirmwareList = Module.ConfigRecord.SfPage.Firmwares;

            for (int i = 0; i < FirmwareList.Length; i++)
            {
                PrivitixLogger.Info("Updater Module: Firmware file", Path.GetFileName(FirmwareList[i].FileName));
                PrivitixFirmware fw = FirmwareList[i];

                // A skipped custom weld set keeps CheckFlag false and is not recorded as the weld
                // set index.
                if ((fw.FirmwareFileType == FirmwareFileType.WELD_SET_CUSTOM) && moduleUpdater.SkipCustomWeldSet)
                {
                    PrivitixLogger.Info("Updater Module", "custom weld set is skipped in this update due to user selection");
                    fw.CheckFlag = false;
                    continue;
                }
                if ((fw.FirmwareFileType == FirmwareFileType.WELD_SET) ||
                    (fw.FirmwareFileType == FirmwareFileType.WELD_SET2) ||
                    (fw.FirmwareFileType == FirmwareFileType.WELD_SET_CUSTOM))
                {
                    weldSetFileIndex = i;
                }
                else if (fw.FirmwareFileType == FirmwareFileType.BOOTCODE)
                {
                    bootCodeFileIndex = i;
                }

                // CheckFlag is the per-file pending mark that the transfer steps clear; only files
                // marked InstallFile start pending.
                fw.CheckFlag = fw.InstallFile;
            }


            // Index 0 is excluded: boot code already first needs no move, and -1 means there is
            // none. With AdvancedFileLoad the move is not made and UpdateInBoot is left as it was.
            if ((bootCodeFileIndex > 0) && BootCodeChanged(FirmwareList[bootCodeFileIndex]))
            {
                if ((Module.ConfigRecord?.SfPage?.AdvancedFileLoad == false) && MoveFirmwareInList(bootCodeFileIndex, 0))
                {
                    bootCodeFileIndex = 0;
                    // boot code has changed
                    FirmwareList[bootCodeFileIndex].UpdateInBoot = Module.IsWIFI ? false : true;
                }
            }

            // A weld set file triggers a format check against the controller; a false result means
            // the user said No or the check could not decide.
            if (weldSetFileIndex >= 0)
            {
                try
                {
                    if (!DetermineWeldSetUpgradeability(moduleUpdater.PromptUserYesNoConfirmation))
                    {
                        // With a prompt delegate present, any false result stops the update.
                        if (moduleUpdater.PromptUserYesNoConfirmation != null)
                        {
                            PrivitixLogger.Info("Updater Module", "User chose to stop the update due to the weldset mismatch. STOP the whole update");
                            // The Stopped status is terminal, so Update leaves its loop on its
                            // next check.
                            UpdateProgressStatus = SystemUpdateStatus.Stopped;
                            moduleUpdater.TerminateSoftwareUpdate(SystemUpdateStatus.Stopped);
                        }
                        else if (bootCodeFileIndex < 0)
                        {
                            // The warning is the only effect here; the update goes on.
                            PrivitixLogger.Warn("Updater Module", "Weldset mismatch between the system and update package, but there is no boot code in the package!");
                        }
                        else if ((Module.ConfigRecord?.SfPage?.AdvancedFileLoad == false) && (bootCodeFileIndex == 0 || MoveFirmwareInList(bootCodeFileIndex, 0)))
                        {
                            // Without a prompt and with boot code, the boot code is put first and
                            // marked to load in bootstrap (not on WIFI modules) and to reset
                            // afterwards, which lets ExecutePostTransfer run the weld set reset.
                            bootCodeFileIndex = 0;
                            PrivitixFirmware boot = FirmwareList[bootCodeFileIndex];
                            boot.UpdateInBoot = Module.IsWIFI ? false : true;
                            boot.RequireReset = true;
                        }
                    }
                }
                catch (OperationCanceledException ex)
                {
                    // A cancellation during the check fails the module instead of propagating.
                    PrivitixLogger.Exception("Updater Module", "StartModuleUpdate caused an exception: ", ex);
                    UpdateProgressStatus = SystemUpdateStatus.Failed;
                }
            }

            FirmwareListChanged?.Invoke(this, EventArgs.Empty);
        }

        // Recommended Exception handling with CancellationToken Source
        public void CancelUpdateProcess(SystemUpdateStatus updaterStatus)
        {
            PrivitixLogger.Debug("UpdatingModule.CancelUpdateProcess", "Updater status: " + updaterStatus.ToString());
            if (cancelProcessTokenSource != null)
            {
                PrivitixLogger.Info("Updater Module", "CancelUpdateProcess due to " + updaterStatus.ToString());
                // Cancelling the shared source stops a transfer watching its token, and the next
                // Update iteration then sets Cancelled, or keeps Timeout when that status was
                // already recorded. The updaterStatus argument is only logged here.
                cancelProcessTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Compares the package's weld set format with the controller's and asks for confirmation
        /// when tables would be overwritten. Formats up to 9 form one group and above 9 another:
        /// crossing groups or an unknown controller format asks (unless AutoRun), a different
        /// format above 9 changes without asking, and a same-group or equal format means no change.
        /// Package 11 on controller 9 shows the upgrade prompt. Returns false on No, on a missing
        /// prompt outside AutoRun, or without a weld set.
        /// </summary>
        private bool DetermineWeldSetUpgradeability(GetUserConfirmation promptUserConfirmation)
        {
            bool bRet = true;

            if (moduleUpdater == null)
                return false;

            if (Module.ConfigRecord?.SfPage == null)
                return false;

            int sysCtrlFormat;

            if (Module.IsController)
            {
                sysCtrlFormat = Module.WeldDevFormat;
            }
            else if (Module.HardwareRevision.StartsWith("G11514"))  // SiliconRelic::BLDC_G11514_MKII
            {
                sysCtrlFormat = 11;  // Force new format for BLDC-MKII
            }
            else
            {
                // -1 marks an unknown controller format and leads to the generic confirmation
                // below.
                sysCtrlFormat = -1;
            }

            PrivitixWeldSet weldSet;

            // The user weld set takes precedence, then WeldSet, then WeldSet2; with none of them
            // the method returns false.
            if (Module.ConfigRecord.SfPage.WeldSetUser != null)
            {
                weldSet = Module.ConfigRecord.SfPage.WeldSetUser;
            }
            else if (Module.ConfigRecord.SfPage.WeldSet != null)
            {
                weldSet = Module.ConfigRecord.SfPage.WeldSet;
            }
            else if (Module.ConfigRecord.SfPage.WeldSet2 != null)
            {
                weldSet = Module.ConfigRecord.SfPage.WeldSet2;
            }
            else
            {
                return false;
            }

            int updateSetFormat = weldSet.WeldSetDevFormat;
            string weldChangeMsg = "The weldset format could not be determined due to no controller module. This could be a one-way update that will overwrite all previous weldset tables. \n" +
                         "Do you wish to continue? Yes for UPDATE, No for CANCEL";

            string upgradeMsg = "This is an upgrade to the weldset format, all previous weldset tables will be lost. \n" +
                         "Do you wish to continue?  Yes for UPGRADE, No for CANCEL";

            string downgradeMsg = "This is a downgrade to the weldset format, all previous weldset tables will be lost. " +
                         "Do you wish to continue? Yes for DOWNGRADE, No for CANCEL";

            if (updateSetFormat <= 9)
            {
                if (sysCtrlFormat < 0)
                {
                    // AutoRun updates accept the change without asking; outside AutoRun a missing
                    // prompt delegate counts as No.
                    if (!moduleUpdater.AutoRun)
                    {
                        if ((promptUserConfirmation == null) || (!promptUserConfirmation("Confirm", weldChangeMsg)))
                            return false;
                    }
                    _weldSetChanged = true;
                }
                else if (sysCtrlFormat <= 9)
                {
                    // Both formats in the lower group: no change and no prompt.
                    _weldSetChanged = false;
                }
                else  // user downgrade from abl4 to abl3
                {
                    if (!moduleUpdater.AutoRun)
                    {
                        if ((promptUserConfirmation == null) || (!promptUserConfirmation("Confirm", downgradeMsg)))
                            return false;
                    }
                    _weldSetChanged = true;
                }
            }
            else
            {
                if (sysCtrlFormat < 0)
                {
                    if (!moduleUpdater.AutoRun)
                    {
                        if ((promptUserConfirmation == null) || (!promptUserConfirmation("Confirm", weldChangeMsg)))
                            return false;
                    }
                    _weldSetChanged = true;
                }
                else if (sysCtrlFormat <= 9)
                {
                    if (!moduleUpdater.AutoRun)
                    {
                        if ((promptUserConfirmation == null) || (!promptUserConfirmation("Confirm", upgradeMsg)))
                            return false;
                    }
                    _weldSetChanged = true;
                }
                else if (sysCtrlFormat != updateSetFormat)
                {
                    // Both formats above 9 but different: treated as a change without a prompt.
                    _weldSetChanged = true;
                }
                else
                {
                    _weldSetChanged = false;
                }
            }
            return bRet;
        }

        /// <summary>
        /// Runs the step loop until the module succeeds, fails, is cancelled or stops. Each pass
        /// checks the cancel token, updates failedRetries from the last handler result, handles
        /// retry exhaustion or a plain retry, and otherwise advances with FindNextUpdateStep and
        /// runs HandleUpdateStepAsync for the new step. It returns false only for non-positive
        /// timeouts or when the user gives up after a lost connection; every other outcome,
        /// failures and exceptions included, returns true and is reported through
        /// UpdateProgressStatus.
        /// </summary>
        public async Task<bool> Update(int maxUpdateRetries, int maxRebootSeconds, int maxFileTransferMS)
        {
            if ((maxRebootSeconds <= 0) || (maxFileTransferMS <= 0))
            {
                return false;
            }

            maxRetries = moduleUpdater.SendRetries;

            // Reboot waits are capped: 900 seconds becomes 600, giving 600000 ms below.
            if (maxRebootSeconds > 600)
            {
                maxRebootSeconds = 600;
            }

            // Seconds to milliseconds: 90 becomes 90000.
            maxRebootWaitMiliSeconds = maxRebootSeconds * 1000;
            maxFileTransferPageMilliSeconds = maxFileTransferMS;

            try
            {
                string errMsg = String.Empty;
                bool handleSucceeded = true;

                // A module cancelled before its turn ends at once with the Canceled step.
                if (UpdateProgressStatus == SystemUpdateStatus.Cancelled)
                {
                    UpdateStep = UpdateStepEnum.Canceled;
                    return true;
                }

                moduleUpdateTimer.Restart();

                PrivitixLogger.Info("Module Update",
                                String.Format($"Update module {Module.HardwareRevision} (SSN:{Module.SiliconSerialNum}) ") +
                                $"from {Module.SoftwareVersion} to {Module.ConfigRecord.SfPage.SwVersion}", moduleUpdater.controller_board_serial);

                // Without firmware files the loop starts at PostTransferring; the first
                // FindNextUpdateStep finds nothing flagged and goes to DoneTransferring, so only
                // the remap, initialization and validation steps run.
                if (Module.ConfigRecord?.SfPage?.Firmwares.Length > 0)
                {
                    UpdateStep = UpdateStepEnum.Starting;
                }
                else
                {
                    UpdateStep = UpdateStepEnum.PostTransferring;
                }

                UpdateProgressStatus = SystemUpdateStatus.InProcess;

                while (true)
                {
                    // previousStep and currentStep start equal; currentStep only changes to
                    // Canceled or Failed, which the check further down treats as the signal to
                    // leave the loop.
                    UpdateStepEnum previousStep = UpdateStep;
                    UpdateStepEnum currentStep = UpdateStep;

                    if (cancelProcessTokenSource != null)
                    {
                        // A Timeout already recorded by the transfer is kept instead of being
                        // replaced by Cancelled.
                        if (cancelProcessTokenSource.Token.IsCancellationRequested)
                        {
                            if (UpdateProgressStatus != SystemUpdateStatus.Timeout)
                                UpdateProgressStatus = SystemUpdateStatus.Cancelled;
                        }
                    }

                    // handleSucceeded holds the last HandleUpdateStepAsync result and is true on
                    // the first pass.
                    failedRetries = handleSucceeded ? 0 : failedRetries + 1;

                    if (UpdateProgressStatus == SystemUpdateStatus.Cancelled)
                    {
                        errMsg = string.Format($"Module (SSN:{Module.SiliconSerialNum}) was canceled by the user at step {UpdateStep}. STOP current update");
                        currentStep = UpdateStepEnum.Canceled;
                    }
                    else if ((failedRetries >= maxRetries) || FTPorHTTPTransferFailed())
                    {
                        // Retries are exhausted, or an FTP or HTTP file failed once and gets no
                        // silent retry. On a Yes the count is reset, the status returns to
                        // InProcess, a USB update failing at Validating restarts from Preparing,
                        // and the same step runs again without advancing; otherwise the module is
                        // marked Failed.
                        string promptMessage = GetUserPromptErrorDescription();
                        if (!string.IsNullOrEmpty(tcpError))
                        {
                            promptMessage += "\n\n" + tcpError;
                        }
                        promptMessage += "\n\nDo you wish to retry?";
                        // Only an interactive session with a prompt delegate can retry here; CLI
                        // and AutoRun fail at once.
                        if ((moduleUpdater.PromptUserYesNoConfirmation != null) && (!moduleUpdater.CLIMode) && (!moduleUpdater.AutoRun) && moduleUpdater.PromptUserYesNoConfirmation("Module Update", promptMessage))
                        {
                            errMsg = string.Format(@"Module ({0}) has failed {1} times at step {2}. User decided to try again",
                                                Module.ModuleInfoShortString, failedRetries, UpdateStep);
                            failedRetries = 0;
                            Thread.Sleep(1000);
                            UpdateProgressStatus = SystemUpdateStatus.InProcess;
                            if( (usesUSB) && (UpdateStep == UpdateStepEnum.Validating))
                                UpdateStep = UpdateStepEnum.Preparing;
                            handleSucceeded = await HandleUpdateStepAsync();
                            continue;
                        }
                        else
                        {
                            errMsg = string.Format(@"Module ({0}) has failed {1} times at step {2}. Stop!",
                                                Module.ModuleInfoShortString, failedRetries, UpdateStep);

                            // Setting currentStep makes the transition check below leave the loop
                            // with Action_FAILED.
                            currentStep = UpdateStepEnum.Failed;
                            UpdateProgressStatus = SystemUpdateStatus.Failed;
                        }
                    }
                    else if (failedRetries > 0)
                    {
                        // A plain retry: when the link is down, CLI and AutoRun retry silently,
                        // while an interactive update asks from the second consecutive failure on
                        // and returns false with Failed on No.
                        if (!moduleUpdater.SystemConnect.LEALConnection.Connected)
                        {
                            if (moduleUpdater.AutoRun || moduleUpdater.CLIMode)
                            {
                                PrivitixLogger.Info("Module Status", "Disconnected.  Retry update step.");
                            }
                            else if ((failedRetries > 1) && (moduleUpdater.PromptUserYesNoConfirmation != null)
                                      && !moduleUpdater.PromptUserYesNoConfirmation("Connection Lost", "Unable to connect to machine.  Do you wish to retry?"))
                            {
                                PrivitixLogger.Info("Module Status", "Update cancelled by user due to connection issue.");
                                UpdateProgressStatus = SystemUpdateStatus.Failed;
                                return false;
                            }
                        }

                        // A timeout recorded by the transfer ends the loop instead of retrying.
                        if (UpdateProgressStatus == SystemUpdateStatus.Timeout)
                        {
                            PrivitixLogger.Info("Module Status", "TIMED OUT", moduleUpdater.controller_board_serial);

                            UpdateWaitingProgress(0);
                            break;
                        }

                        PrivitixLogger.Info("Module Update", String.Format(@"Update of module ({0}) has failed at step {1}", Module.ModuleInfoShortString, UpdateStep));
                        // Pause one second, restore InProcess and rerun the same step without
                        // advancing.
                        Thread.Sleep(1000);
                        UpdateProgressStatus = SystemUpdateStatus.InProcess;
                        handleSucceeded = await HandleUpdateStepAsync();
                        continue;
                    }

                    // Leaves the loop on Canceled or Failed set above or on any terminal status,
                    // recording the module action from whether the status is Updated.
                    if (currentStep != previousStep || UpdateProgressStopped())
                    {
                        SetModuleAction(UpdateProgressStatus == SystemUpdateStatus.Updated ? UpdaterActionEnum.Action_SUCCESS : UpdaterActionEnum.Action_FAILED);
                        PrivitixLogger.Info("Module Update", errMsg);
                        UpdateWaitingProgress(0);
                        break;
                    }

                    // Steps advance only here, after the last handler succeeded; a step with no
                    // transition becomes Error.
                    if (FindNextUpdateStep() == false)
                    {
                        PrivitixLogger.ErrorNotify("Updating Module", "Unable to continue updating " + Module.ModuleInfoShortString);
                        UpdateStep = UpdateStepEnum.Error;
                    }

                    // Succeeded is final: the action and the Updated status are recorded and the
                    // loop ends without running a handler.
                    if (UpdateStep == UpdateStepEnum.Succeeded)
                    {
                        SetModuleAction(UpdaterActionEnum.Action_SUCCESS);
                        UpdateProgressStatus = SystemUpdateStatus.Updated;
                        PrivitixLogger.Info("Updating Module", "Successfully updated module " + Module.ModuleInfoShortString);
                        break;
                    }
                    else if (UpdateStep == UpdateStepEnum.Error)
                    {
                        errMsg = string.Format("Error at step {0}, {1}. Check log for details.", UpdateStep, Module.ModuleInfoShortString);
                        SetModuleAction(UpdaterActionEnum.Action_FAILED);
                        UpdateProgressStatus = SystemUpdateStatus.Failed;
                        PrivitixLogger.ErrorNotify("Updating Module", errMsg);
                        break;
                    }
                    else if ((UpdateStep > UpdateStepEnum.NotStarted) && (UpdateStep <= UpdateStepEnum.Validating))
                    {
                        // The range test above relies on the declaration order of UpdateStepEnum;
                        // a step outside it runs no handler and is advanced on the next pass. On
                        // entering a new step the one-time action guard and the wait bar are
                        // reset.
                        if (UpdateStep != previousStep)
                        {
                            PrivitixLogger.Info("Updating Module", string.Format("Module {0} transition from {1} to {2}",
                                        Module.ModuleInfoShortString, previousStep, UpdateStep));
                            actionTaken = false;
                            UpdateWaitingProgress(0);
                        }
                        // Start or Resume the HandleUpdateStepAsync() that has the most time consuming activities
                        handleSucceeded = await HandleUpdateStepAsync();
                    }

                }
                PrivitixLogger.Info("Updating Module", $"Update {UpdateProgressStatus} on module {Module.ModuleInfoString}");
                moduleUpdateTimer.Stop();
            } catch (Exception ex)
            {
                // Exceptions, including the updater exceptions thrown by UpdateWaitingProgress,
                // end the loop here with only a log entry, and the method still returns true.
                PrivitixLogger.Error("Updating Module", ex.StackTrace);
                Console.WriteLine(ex);
            }

            return true;
        }

        /// <summary>
        /// Besides answering, refreshes tcpError for the prompt. True when the current file goes
        /// over FTP or HTTP and the step has failed at least once, so such files go straight to the
        /// user prompt.
        /// </summary>
        private bool FTPorHTTPTransferFailed()
        {
            tcpError = GetTCPErrorDetails();
            if (CurrentFile != null)
            {
                if (CurrentFile.FTPTransfer || CurrentFile.HTTPTransfer)
                    return failedRetries > 0;
            }

            return false;
        }

        /// <summary>
        /// Provides a user friendly error string if module update has failed.
        /// </summary>
        private string GetUserPromptErrorDescription()
        {
            string errorString;

            // All transfer-related steps share one message naming the current file, which is blank
            // when CurrentFile is null.
            switch (UpdateStep)
            {
                case UpdateStepEnum.PreTransferringBootCode:
                case UpdateStepEnum.TransferringBootCode:
                case UpdateStepEnum.PostTransferringBootCode:
                case UpdateStepEnum.PreTransferring:
                case UpdateStepEnum.Transferring:
                case UpdateStepEnum.PostTransferring:
                case UpdateStepEnum.DoneTransferring:
                    errorString = "Programming " + Module.ModuleModelName + " " + CurrentFile?.FirmwareInfo?.FileName + " failed.";
                    break;
                case UpdateStepEnum.EEInitializing:
                case UpdateStepEnum.EEFactoryInitializing:
                    errorString = "Initializing " + Module.ModuleModelName + " failed.";
                    break;
                case UpdateStepEnum.Validating:
                    errorString = Module.ModuleModelName + " validation failed.";
                    if (usesUSB)
                    {
                        errorString += "  This may have failed if Cancel was selected from the " + Module.ModuleModelName + ".";
                    }
                    break;
                default:
                    errorString = $"Module {Module.ModuleModelName} failed at step {UpdateStep}.";
                    break;
            }

            return errorString;
        }

        /// <summary>
        /// Provides internal FTP or HTTP error message.
        /// </summary>
        /// <returns>The detail FTP or HTTP error message, empty if there is no current file.</returns>
        private string GetTCPErrorDetails()
        {
            string tcpErrorDetails = string.Empty;

            if (CurrentFile != null)
            {
                // Nothing is read without a current file; with a file but no transfer manager the
                // result is null, which the prompt code treats as empty.
                tcpErrorDetails = fileTransferManager?.LastErrorDescription;
            }

            return tcpErrorDetails;
        }

        // For logging purposes
        public int FilesTransferred()
        {
            if (FirmwareList == null)
                return 0;

            // Counts files whose CheckFlag is false, which covers both files already sent and
            // files never selected for install.
            return FirmwareList.Where(fw => fw.CheckFlag == false).Count();
        }
        #endregion

        #region USB and FTP Functions - public and private

        /// <summary>
        /// Unknown until PrepareModuleForUpdate creates an FTP or HTTP manager.
        /// </summary>
        public TCPUpdateState GetTCPUpdateState()
        {
            if (fileTransferManager != null)
            {
                return fileTransferManager.GetCurrentUpdateState();
            }
            return TCPUpdateState.Unknown;
        }
        #endregion

        #region Validation Functions

        /// <summary>
        /// True only when both HF license attributes exist on the object; any exception from the
        /// lookup is swallowed and reads as false.
        /// </summary>
        public bool CheckForHF(int contObjId)
        {
            bool bKnown = false;
            try
            {
                bKnown = moduleUpdater.SystemConnect.AttributeExists(contObjId, ALTCPDefs.ACT_WC_HF_AUTHORIZED_ATTR)
                    && moduleUpdater.SystemConnect.AttributeExists(contObjId, ALTCPDefs.ACT_WC_HF_LIC_DATE_ATTR);
            }
            catch
            {
            }
            return bKnown;
        }

        /// <summary>
        /// The result is whether the boolean attribute could be read, not its value, which is
        /// discarded; an exception also gives false.
        /// </summary>
        public bool CheckForHDT(int contObjId)
        {
            bool bKnown = false;
            try
            {
                bool bTest;
                bKnown = moduleUpdater.SystemConnect.ReadBooleanAttribute(contObjId, ALTCPDefs.ACT_WC_HDT_AUTHORIZED_ATTR, out bTest);
            }
            catch
            {
            }

            return bKnown;
        }

        /// <summary>
        /// Packs the license request into the 16-byte layout of ACT_WC_SET_LICEXP_RQ and sends it
        /// as an action on the controller object: licID at offset 0, flags at 2, then current date,
        /// current time and expiration date at 4, 8 and 12. Each value passes through conv_endian
        /// before BitConverter turns it into bytes. Errors from the action are not caught here; the
        /// license setters catch the ArcLinkError codes.
        /// </summary>
        public void SetLicense(int contObjId, ushort licID, uint currentDate, uint currentTime, uint expDate, ushort flags = 0)
        {
            byte[] buffer = new byte[2 /*sizeof(ushort)*/  * 2  /*ushorts*/  + 4 * 3 /*sizeof(uint)*/ ];

            // License ID
            Array.Copy(BitConverter.GetBytes( LEAL.Functions.conv_endian( licID)), 0, buffer, 0, 2);
            // flags
            Array.Copy(BitConverter.GetBytes( LEAL.Functions.conv_endian(flags)), 0, buffer, 2, 2);
            // current date in MMDDYY format
            Array.Copy(BitConverter.GetBytes( LEAL.Functions.conv_endian( currentDate)), 0, buffer, 4, 4);
            // current time in HHMMSS format
            Array.Copy(BitConverter.GetBytes( LEAL.Functions.conv_endian( currentTime)), 0, buffer, 8, 4);
            // Expiration date in MMDDYY format
            Array.Copy(BitConverter.GetBytes( LEAL.Functions.conv_endian( expDate)), 0, buffer, 12, 4);

            moduleUpdater.SystemConnect.LEALConnection.Action(contObjId, ALTCPDefs.ACT_WC_SET_LICEXP_ID, buffer);
        }


        //       Some versions of weld controllers require the date to be set if it has been
        //       prevented (DEMO expiration or corrupt RTC).
        public void SetDateTime(int wcObj)
        {

            try
            {
                // Looks for an Ethernet object under the given object and writes the present date
                // and time to it; -1 means none was found and nothing is written. Every error,
                // including a failed write, is swallowed.
                int timeObj = moduleUpdater.SystemConnect.LEALConnection.SearchForObject(wcObj, ObjectClass.Ethernet);
                if (timeObj == -1)
                {
                    return;
                }

                DateTime now = DateTime.Now;       // local time
                DateTime utc = DateTime.UtcNow;

                int dateVal = 0;
                int timeVal = 0;


                bool isEthernet = false;
                try
                {
                    // A failed read leaves isEthernet false, so local time is used.
                    isEthernet = moduleUpdater.SystemConnect.LEALConnection.ReadBooleanAttribute(timeObj, Attributes.Ethernet.Enabled);
                }
                catch( Exception ex)
                {

                }

                // Local time without Ethernet, UTC with it. The date packs as month*10000 +
                // day*100 + two-digit year and the time as hour*10000 + minute*100 + second, so
                // 14:07:09 becomes 140709.
                if (!isEthernet)
                {
                    dateVal += now.Month * 10000;
                    dateVal += now.Day * 100;
                    dateVal += now.Year % 100;

                    timeVal += now.Hour * 10000;
                    timeVal += now.Minute * 100;
                    timeVal += now.Second;
                }
                else
                {
                    dateVal += utc.Month * 10000;
                    dateVal += utc.Day * 100;
                    dateVal += utc.Year % 100;

                    timeVal += utc.Hour * 10000;
                    timeVal += utc.Minute * 100;
                    timeVal += utc.Second;
                }

                // Both values are written as long attributes of the Ethernet object found above.
                moduleUpdater.SystemConnect.LEALConnection.WriteLongAttribute(timeObj, Attributes.Module.PresentDate, (uint)dateVal);
                moduleUpdater.SystemConnect.LEALConnection.WriteLongAttribute(timeObj, Attributes.Module.PresentTime, (uint)timeVal);

            }
            catch (Exception ex)
            {

            }
        }

        #region TCP definitions to upload weld controller license code

        /// <summary>
        /// Defines from Weld controller product source file: TCP_DEFS.h
        /// </summary>
        private static class ALTCPDefs
        {
            public const int ACT_RECOG_ID = 0;
            public const int ACT_ASSIGN_NADDR_ID = 1;
            public const int ACT_ADD_GADDR_ID = 5;
            public const int ACT_REMOVE_GADDR_ID = 6;
            public const int ACT_GET_STATE_DEFAULTS_ID = 7;
            public const int ACT_ATTR_SEARCH_ID = 8;
            public const int ACT_XREF_ID = 9;
            public const int ACT_CONFIG_SEARCH_ID = 10;
            public const int ACT_CREATE_EVENT_ID = 11;
            public const int ACT_CREATE_BLKEVENT_ID = 12;
            public const int ACT_REMOVE_EVENT_ID = 13;
            public const int ACT_REMOVE_BLKEVENT_ID = 14;
            public const int ACT_GET_NEXT_GADDR_ID = 15;
            public const int ACT_GET_NEXT_BLOCKID_ID = 16;
            public const int ACT_NOOP_ID = 19;
            public const int ACT_CREATE_BLOCK_ID = 20;
            public const int ACT_READ_ENUM_STR_ID = 22;
            public const int ACT_FILE_OPEN_ID = 24;
            public const int ACT_FILE_DATA_ID = 25;
            public const int ACT_FILE_CLOSE_ID = 26;
            public const int ACT_RDMEM_ID = 27;
            public const int ACT_WTMEM_ID = 28;
            public const int ACT_SWITCH_SEQCONT_ID = 29;
            public const int ACT_SWITCH_EXTCONT_ID = 30;
            public const int ACT_REMOVE_BLOCK_ID = 31;
            public const int ACT_GET_CONTROLS_ID = 32;
            public const int ACT_OBJXREF_ID = 33;
            public const int ACT_GET_ATTRIB_SI_ID = 34;
            public const int ACT_READ_UNITS_STR_ID = 35;
            public const int ACT_READ_LOG_ID = 38;
            public const int ACT_DIAGNOSTICS_ID = 40;
            public const int ACT_LOCK_OBJ_SEMA = 41;
            public const int ACT_UNLOCK_OBJ_SEMA = 42;
            public const int ACT_GET_MODULE_ADDRS_ID = 44;
            public const int ACT_SAVE_ATTRIBUTES_TO_FLASH_ID = 54;
            public const int ACT_SET_CONTROLS_ID = 200;

            public const int ACT_WC_WTBL_SEARCH_ID = 512;
            public const int ACT_WC_READ_PROCEDURE_DATA_ID = 513;
            public const int ACT_WC_READ_MODE_DATA_ID = 514;
            public const int ACT_WC_READ_TRIM_INFO_ID = 515;
            public const int ACT_WC_GET_TRIM_SCALED_ID = 516;
            public const int ACT_WC_GET_TRIMS_UNSCALED_ID = 517;
            public const int ACT_GET_WP_REL_SEQ_LIMS_ID = 519;
            public const int ACT_WC_SET_CONTROL_VARIABLES_ID = 520;
            public const int ACT_WC_CALCULATE_SYNWFS = 521;
            public const int ACT_WC_SEND_MODE0_TO_FGEN_ID = 522;
            public const int ACT_WC_UPDATE_MODE_0_VARIABLES_ID = 523;
            public const int ACT_WC_GET_INDUCTANCE_TABLE = 527;
            public const int ACT_WC_GET_FLASH_ATTRS_ID = 530;
            public const int ACT_WC_GET_FLASH_ATTRS_FORMAT_ID = 531;
            public const int ACT_WC_READ_SYN_DATA_ID = 532;
            public const int ACT_WC_READ_END_CYCLE_DATA_ID = 533;
            public const int ACT_WC_SLAVE_ID = 534;
            public const int ACT_WC_READ_SYS_INTRFCE_ITEMS_ID = 535;
            public const int ACT_WC_GET_EDS_DATA = 536;    // backwards compatibility
            public const int ACT_WC_EDS_DATA_ID = 536;    // backwards compatibility
            public const int ACT_WC_OUTPUT_DISABLE_ID = 537;
            public const int ACT_WC_GET_AMPS_FOR_WP_ID = 538;
            public const int ACT_WC_GET_CATEGORY_NAME_ID = 541;
            public const int ACT_WC_GET_SYSTEM_TYPE_NAME_ID = 542;
            public const int ACT_WC_GET_MODES_IN_SYS_TYPE_ID = 543;
            public const int ACT_WC_GET_AUTO_VALUES = 544;
            public const int ACT_WC_SET_AUTO_ENABLE_ID = 545;
            public const int ACT_WC_SET_TOUCH_RETRACT_ID = 546;
            public const int ACT_WC_SET_LFP_DATA_ID = 547;
            public const int ACT_WC_GET_TOUCH_RETRACT_ID = 548;
            public const int ACT_WC_GET_LFP_DATA_ID = 549;
            public const int ACT_WC_READ_PROCEDURE_DATA_EXT_ID = 550;
            public const int ACT_WC_READ_PROC_DATA_SHORT_ID = 551;
            public const int ACT_WC_GET_WIRE_TYPE_STR = 552;
            public const int ACT_WC_AUTO_DATA_ID = 553;
            public const int ACT_WC_GET_RAMPING_DATA_ID = 554;
            public const int ACT_WC_SET_RAMPING_DATA_ID = 555;
            public const int ACT_WC_GET_MODE_SPECIFIERS_ID = 556;  // added 1.65
            public const int ACT_WC_WTBL_SEARCH_EXT_ID = 557;     // added 1.67 used to search tables wp > 16K
            public const int ACT_WC_SET_LICEXP_ID = 600;  // added 1.18

            public const int ACT_WS_WRITE_VALUES_ID = 512;
            public const int ACT_WS_READ_VALUES_ID = 513;

            #region  WELD_CONTROLLER::Set_LIC definitions
            /// product code added 1.18
            ///request Structure
            // attributes
            public const int ACT_WC_SET_LICEXP_RQ_SZ = 16;
            public const int ACT_WC_SET_LICEXP_MAXRS_SZ = 0;	//no response
            public const int ACT_WC_SET_LICEXP_RS_SZ = 0;	//no response
            //responce error codes
            /// if the upgrades are locked
            public const short ACT_WC_SET_LICEXP_BAD_ID = 128;
            /// if the upgrade time limit was exceeded
            public const short ACT_WC_SET_LICEXP_TIME_LIM = 129;
            /// if the current RTC is later thank or equal to the date provided.
            public const short ACT_WC_SET_LICEXP_EXP_DATE = 130;

            /// <summary>
            /// Packed with no padding, the five fields take 2+2+4+4+4 = 16 bytes, matching
            /// ACT_WC_SET_LICEXP_RQ_SZ and the buffer SetLicense builds by hand.
            /// </summary>
            [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
            public struct ACT_WC_SET_LICEXP_RQ
            {
                /// UINT16->unsigned short
                public ushort licID;

                /// UINT16->unsigned short
                public ushort flags;

                /// UINT32->unsigned int
                public uint currentDate;

                /// UINT32->unsigned int
                public uint currentTime;

                /// UINT32->unsigned int
                public uint expDate;
            }
            #endregion

            #region Weld_controller::Write_HF kind
            /// <summary>
            /// License Type as defined in tcp_defs.h - added V1.18.009 at the same time as Set_LIC act.
            /// </summary>
            public enum LicenseType
            {
                HyperFill = 0,
                HDT = 1
            }
            /// <summary>
            /// WC::Set_LIC time difinitions
            /// V1.42.003
            /// </summary>
            public enum LicensePeriod
            {
                Disable = 0,
                Demo = 1,
                Annual = 2,
                Production = 3,
                Unlimited = 4
            }

            /// <summary>
            /// Constants defined in weld controller file tcp_defs.h
            /// </summary>
            public const ushort ACT_WC_HF_AUTHORIZED_ATTR = 32256;

            /// <summary>
            /// CheckForHF tests both HF ids and CheckForHDT reads the HDT authorized one; the
            /// LIC_DATE ids hold the day counts read by TryInitializeLicenseKey and are also passed
            /// as the license id to SetLicense.
            /// </summary>
            public const ushort ACT_WC_HF_LIC_DATE_ATTR = 32258;

            public const ushort ACT_WC_HDT_AUTHORIZED_ATTR = 32259;

            public const ushort ACT_WC_HDT_LIC_DATE_ATTR = 32260;

            /// <summary>
            /// Normal license option
            /// </summary>
            public const ushort LICEXP_FLAGS_NORMAL_B = 0x0000;
            /// <summary>
            /// Distromat version locks normal, production and unlimited
            /// </summary>
            public const ushort LICEXP_FLAGS_DISTMR_B = 0x0001;
            /// <summary>
            /// Resets the real time clock so expired demo days or dates can function again.
            /// </summary>
            public const ushort LICEXP_FLAGS_RESETRTC_B = 0x0002;
            /// <summary>
            /// Ignors the real time clock, mostly used for factory internal testing.
            /// => dangerous to use in the field!
            /// </summary>
            public const ushort LICEXP_FLAGS_IGNORRTC_B = 0x0004;
            /// <summary>
            /// Turns the upgrade into a permenant upgrade for the product, never expires or locks ups.
            /// </summary>
            public const ushort LICEXP_FLAGS_FOREVER_B = 0x0008;
            /// <summary>
            /// Mask for all the above because valid
            /// </summary>
            public const ushort LICEXP_FLAGS_ALL_B = 0x0007;
            #endregion

        }
        #endregion
        /// <summary>
        /// Sets the HyperFill license on the controller object, only for the Production period;
        /// other periods return false. A NotFound error is logged and counted as success. A
        /// time-limit or expiration rejection triggers SetDateTime, a try with the RTC reset flag
        /// and a final normal try whose failure returns false. Other errors are logged and the
        /// method still returns true; an exception outside the inner handlers is logged and gives
        /// false.
        /// </summary>
        private bool SetHFLicense(int contObjId, ALTCPDefs.LicensePeriod LicensePeriod, int expDate = 93021)
        {
            bool bRet = false;
            // Following is for Code to set the HyperFlow License.

            try
            {
                // A negative object id means no controller and returns false before any pause.
                if (contObjId < 0)
                {
                    return false;
                }

                // The lock is taken on this instance, so SetHFLicense and SetHDTLicense calls on
                // the same object run one at a time.
                Thread.Sleep(100); // Wait for pass through command to complete
                lock (this)
                {
                    DateTime today = DateTime.Now;
                    if (LicensePeriod == ALTCPDefs.LicensePeriod.Production)
                    {
                        // Month and day are zero-padded to two digits, the year is reduced by 2000
                        // without padding, and the string is parsed as an integer, so a month
                        // below 10 loses its leading zero in the number.
                        string temp = today.Month.ToString("00") +
                            today.Day.ToString("00") +
                            (today.Year - 2000).ToString();
                        int nowDate = Convert.ToInt32(temp);
                        // HHmmss parsed as an integer: 09:15:00 becomes 91500.
                        temp = today.ToString("HHmmss");
                        int nowTime = Convert.ToInt32(temp);

                        PrivitixLogger.Info("Updating Module", "SetHFLicense: PRODUCTION trying to set the time to " + temp + " with expiration date: " + expDate.ToString());
                        // Try to set the time of day, will complain if 
                        // last set time needs correcting
                        string traceMsg;
                        try
                        {
                            SetLicense(contObjId, ALTCPDefs.ACT_WC_HF_LIC_DATE_ATTR, (uint)nowDate, (uint)nowTime, (uint)expDate, (ushort)ALTCPDefs.LICEXP_FLAGS_NORMAL_B);
                            bRet = true;
                        }
                        catch (ArcLinkError ex)
                        {
                            if (ex.error == ErrorCode.NotFound)   // time isn't set yet..so disregard
                            {
                                PrivitixLogger.Error("Updating Module", "SetHFLicense: Action not found. Failed to set the date to " + temp + " with exception code " + ((int)ex.error).ToString());
                                bRet = true;
                            }
                            else if (((int)ex.error == ALTCPDefs.ACT_WC_SET_LICEXP_TIME_LIM) || ((int)ex.error == ALTCPDefs.ACT_WC_SET_LICEXP_EXP_DATE))
                            {
                                traceMsg = "SetHFLicense: being rejected for setting the date to " + temp;
                                PrivitixLogger.Error("Updating Module", traceMsg);
                                // The controller clock is rewritten first; the RTC-reset attempt
                                // that follows may fail with only a log entry, and the final
                                // normal attempt decides the result.
                                SetDateTime(contObjId);
                                // If that didn't fix it, force by using flags to reset the RTC
                                try
                                {
                                    SetLicense(contObjId, ALTCPDefs.ACT_WC_HF_LIC_DATE_ATTR,
                                        (uint)nowDate, (uint)nowTime, (uint)expDate, ALTCPDefs.LICEXP_FLAGS_RESETRTC_B);
                                    PrivitixLogger.Info("Updating Module", "SetHFLicense: Set LICEXP_FLAGS_RESETRTC_B success!");
                                }
                                catch (Exception exx)
                                {
                                    PrivitixLogger.Error("Updating Module", "SetHFLicense: set LICEXP_FLAGS_RESETRTC_B Failed>" + exx.Message);
                                }

                                PrivitixLogger.Info("Updating Module", "SetHFLicense: PRODUCTION trying AGAIN to set the date to " + temp + " with expiration: " + expDate.ToString());

                                try
                                {
                                    SetLicense(contObjId, ALTCPDefs.ACT_WC_HF_LIC_DATE_ATTR,
                                        (uint)nowDate, (uint)nowTime, (uint)expDate, ALTCPDefs.LICEXP_FLAGS_NORMAL_B);
                                    PrivitixLogger.Info("Updating Module", "SetHFLicense: Issue Resolved!");
                                }
                                catch (Exception exxx)
                                {
                                    PrivitixLogger.Error("Updating Module", "SetHFLicense: TimeFixFailed>" + exxx.Message);
                                    return false;
                                }
                            }
                            else
                            {
                                PrivitixLogger.Error("Updating Module", "SetHFLicense: failed to set the date to " + temp + " with exception code " + ((int)ex.error).ToString());
                            }
                        }
                        // Reached after every handled ArcLink error except a failed final retry,
                        // so those paths report success.
                        bRet = true;
                    }
                    else
                    {
                        return false; // No other dates yet
                    }
                }
                // Settling pause after the locked section; the early returns above skip it.
                Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                PrivitixLogger.Error("Updating Module", "SetHFLicense caused an exception: " + ex.Message);
            }
            return bRet;
        }

        /// <summary>
        /// Same sequence as SetHFLicense, sent with the HDT license date attribute as the license
        /// id; see there for the date format and the handling of rejections.
        /// </summary>
        private bool SetHDTLicense(int contObjId, ALTCPDefs.LicensePeriod LicensePeriod, int expDate = 93021)
        {
            bool bRet = false;
            // Following is for Code to set the HDT License.

            try
            {
                if (contObjId < 0)
                {
                    return false;
                }

                Thread.Sleep(100); // Wait for pass through command to complete
                lock (this)
                {
                    DateTime today = DateTime.Now;
                    if (LicensePeriod == ALTCPDefs.LicensePeriod.Production)
                    {
                        string temp = today.Month.ToString("00") +
                            today.Day.ToString("00") +
                            (today.Year - 2000).ToString();
                        int nowDate = Convert.ToInt32(temp);
                        temp = today.ToString("HHmmss");
                        int nowTime = Convert.ToInt32(temp);

                        PrivitixLogger.Info("Updating Module", "SetHDTLicense: PRODUCTION trying to set the time to " + temp + " with expiration date: " + expDate.ToString());
                        // Try to set the time of day, will complain if 
                        // last set time needs correcting
                        string traceMsg;
                        try
                        {
                            SetLicense(contObjId, ALTCPDefs.ACT_WC_HDT_LIC_DATE_ATTR, (uint)nowDate, (uint)nowTime, (uint)expDate, (ushort)ALTCPDefs.LICEXP_FLAGS_NORMAL_B);
                            bRet = true;
                        }
                        catch (ArcLinkError ex)
                        {
                            if (ex.error == ErrorCode.NotFound)   // time isn't set yet..so disregard
                            {
                                PrivitixLogger.Error("Updating Module", "SetHDTLicense: Action not found. Failed to set the date to " + temp + " with exception code " + ((int)ex.error).ToString());
                                bRet = true;
                            }
                            else if (((int)ex.error == ALTCPDefs.ACT_WC_SET_LICEXP_TIME_LIM) || ((int)ex.error == ALTCPDefs.ACT_WC_SET_LICEXP_EXP_DATE))
                            {
                                traceMsg = "SetHDTLicense: being rejected for setting the date to " + temp;
                                PrivitixLogger.Error("Updating Module", traceMsg);
                                SetDateTime(contObjId);
                                // If that didn't fix it, force by using flags to reset the RTC
                                try
                                {
                                    SetLicense(contObjId, ALTCPDefs.ACT_WC_HDT_LIC_DATE_ATTR,
                                        (uint)nowDate, (uint)nowTime, (uint)expDate, ALTCPDefs.LICEXP_FLAGS_RESETRTC_B);
                                    PrivitixLogger.Info("Updating Module", "SetHDTLicense: Set LICEXP_FLAGS_RESETRTC_B success!");
                                }
                                catch (Exception exx)
                                {
                                    PrivitixLogger.Error("Updating Module", "SetHDTLicense: set LICEXP_FLAGS_RESETRTC_B Failed>" + exx.Message);
                                }

                                PrivitixLogger.Info("Updating Module", "SetHDTLicense: PRODUCTION trying AGAIN to set the date to " + temp + " with expiration: " + expDate.ToString());

                                try
                                {
                                    SetLicense(contObjId, ALTCPDefs.ACT_WC_HDT_LIC_DATE_ATTR,
                                        (uint)nowDate, (uint)nowTime, (uint)expDate, ALTCPDefs.LICEXP_FLAGS_NORMAL_B);
                                    PrivitixLogger.Info("Updating Module", "SetHDTLicense: Issue Resolved!");
                                }
                                catch (Exception exxx)
                                {
                                    PrivitixLogger.Error("Updating Module", "SetHDTLicense: TimeFixFailed>" + exxx.Message);
                                    return false;
                                }
                            }
                            else
                            {
                                PrivitixLogger.Error("Updating Module", "SetHFLicense: failed to set the date to " + temp + " with exception code " + ((int)ex.error).ToString());
                            }
                        }
                        bRet = true;
                    }
                    else
                    {
                        return false; // No other dates yet
                    }
                }
                Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                PrivitixLogger.Error("Updating Module", "SetHDTLicense caused an exception: " + ex.Message);
            }
            return bRet;
        }

        /// <summary>
        /// Only for controllers outside bootstrap; anything else returns true. Finds the weld
        /// controller object, refreshing the object list up to five times with five-second pauses.
        /// While the fixed expiration date lies ahead, it sets the HyperFill license when the
        /// stored day count is not above the days remaining and the HDT license when supported,
        /// then resets the system if either was set. A missing object or a failed set or read-back
        /// returns false.
        /// </summary>
        public bool TryInitializeLicenseKey()
        {
            LEALObject controllerObj = null;

            PrivitixLogger.Debug("Updating Module", "TryInitializeLicenseKey");

            if (!Module.IsController || moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                return true;

            PrivitixLogger.Debug("Updating Module", "TryInitializeLicenseKey start checking and initializing");

            // Bounded wait: at most 5 times * 5 sec
            for (int j = 0; j < 5 /*times */; j++)
            {
                controllerObj = Module.EmbeddedObjects.FirstOrDefault(e => e.ClassEnum == ObjectClass.WeldController);

                if (controllerObj != null)
                {
                    PrivitixLogger.Debug("Updating Module", "TryInitializeLicenseKey found weld controller object");
                    break;
                }

                // The list is refreshed only after a miss, so a found object ends the loop without
                // waiting.
                Thread.Sleep(5000);
                moduleUpdater.SystemConnect.UpdateSSNObjectList(Module);
            }

            if (controllerObj == null)
            {
                PrivitixLogger.Error("Updating Module", "TryInitializeLicenseKey could not find a weld controller object");
                return false;
            }

            // The set act that initializes the license attribute gets rejected if the
            // attribute is set "too far into the past", e.g. after a daylight saving
            // time change in the weld controller causing an hour shift.
            // Fixed expiration date: Sept 30, 2021
            DateTime today;

            try
            {
                bool DemoDaysUpdated = false;
                DateTime FixedExpirationDate = new DateTime(2021, 09, 30);
                int firstDemoDate = 93021;
                today = DateTime.Now;
                // Past the date nothing can be set; the method returns true, so the step still
                // passes.
                if (today.Date > FixedExpirationDate.Date)
                {
                    PrivitixLogger.Error("Updating Module", "TryInitializeLicenseKey Expiration Date is in the past, cannot set license!");
                    return true;
                }
                // Days from today to the expiration date counting both ends: a date ten days ahead
                // gives 11.
                int daysToExp = (FixedExpirationDate.Date - DateTime.Now.Date).Days + 1;  // difference in days inclusive

                // Check HyperFlow license value, must be an API 2.0 or later system
                ushort wc_exists;
                // The stored HF day count is read only when both HF attributes exist; a count
                // above daysToExp means nothing is sent.
                if (CheckForHF(controllerObj.ObjectId) && moduleUpdater.SystemConnect.ReadShortAttribute(controllerObj.ObjectId, ALTCPDefs.ACT_WC_HF_LIC_DATE_ATTR, out wc_exists))
                {
                    if (wc_exists > daysToExp)
                    {
                        PrivitixLogger.Info("Updating Module", "SetHFLicense already licensed for " + wc_exists.ToString() + " days against " + daysToExp.ToString());
                    }
                    else
                    {
                        if (SetHFLicense(controllerObj.ObjectId, ALTCPDefs.LicensePeriod.Production, firstDemoDate))
                        {
                            DemoDaysUpdated = true;
                            ushort wc_days;
                            // The day count is read back only for the log; a failed read-back
                            // fails the method.
                            if (moduleUpdater.SystemConnect.ReadShortAttribute(controllerObj.ObjectId, ALTCPDefs.ACT_WC_HF_LIC_DATE_ATTR, out wc_days))
                            {
                                PrivitixLogger.Info("Updating Module", "SetHFLicense succeeded in setting the days to " + wc_days.ToString() + " against " + daysToExp.ToString());
                            }
                            else
                            {
                                PrivitixLogger.Info("Updating Module", "SetHFLicense failed at reading the HF days");
                                return false;
                            }
                        }
                        else
                        {
                            PrivitixLogger.Info("Updating Module", "SetHFLicense failed");
                            return false;
                        }
                    }
                }

                // see if this is an API 2.2.x
                // if so, need to set the HDT license, just as above
                PrivitixLogger.Info("Updating Module", "TryInitializeLicenseKey trying to update HDT");

                // Unlike the HF branch, HDT is set first and its day count read back afterwards; a
                // read-back above daysToExp returns true at once, and a failed read-back falls
                // through.
                if (CheckForHDT(controllerObj.ObjectId))
                {
                    if (SetHDTLicense(controllerObj.ObjectId, ALTCPDefs.LicensePeriod.Production, firstDemoDate))
                    {
                        ushort wc_hdt_exists;
                        if (!moduleUpdater.SystemConnect.ReadShortAttribute(controllerObj.ObjectId, ALTCPDefs.ACT_WC_HDT_LIC_DATE_ATTR, out wc_hdt_exists))
                        {
                            // do nothing, fall through
                        }
                        else if (wc_hdt_exists > daysToExp)
                        {
                            PrivitixLogger.Info("Updating Module", "SetHDTLicense already licensed for " + wc_hdt_exists.ToString() + " days against " + daysToExp.ToString());
                            return true;
                        }
                        else
                        {
                            DemoDaysUpdated = true;
                            ushort wc_days;
                            if (moduleUpdater.SystemConnect.ReadShortAttribute(controllerObj.ObjectId, ALTCPDefs.ACT_WC_HDT_LIC_DATE_ATTR, out wc_days))
                            {
                                PrivitixLogger.Info("Updating Module", "SetHDTLicense succeeded in setting the days to " + wc_days.ToString() + " against " + daysToExp.ToString());
                            }
                            else
                            {
                                PrivitixLogger.Info("Updating Module", "SetHDTLicense failed at reading the HDT days");
                                return false;
                            }
                        }
                    }
                    else
                    {
                        PrivitixLogger.Info("Updating Module", "SetHDTLicense failed");
                        return false;
                    }
                }

                // A reset follows any update of the demo days; an ArcLink error from the reset
                // returns false.
                if (DemoDaysUpdated)
                {
                    // Reset the weld controller, to set initial values
                    try
                    {
                        PrivitixLogger.Info("Updating Module", "Resetting the System");
                        moduleUpdater.SystemConnect.LEALConnection.ResetSystem(15);
                    }
                    catch (ArcLinkError ex)
                    {
                        return false;
                    }
                    // Pause after the reset before the step goes on to wait for the module.
                    Thread.Sleep(5000);
                }
            }
            catch (Exception ex)
            {
                PrivitixLogger.Info("Updating Module", "SetHDTLicense caused an exception: " + ex.Message);

                return false;
            }

            return true;
        }
        #endregion

        #region Update Functions

        /// <summary>
        /// Download firmware to an ArcLink module
        /// </summary>
        /// <param name="fw"></param>
        /// <returns></returns>
        private async Task<bool> TransferToTargetModuleAsync(PrivitixFirmware fw)
        {
            // Sets CurrentFile first, so progress callbacks and the timeout log refer to this
            // file. A file without a resolved address fails at once. The timeout estimate, a reset
            // of the kept progress count and the transfer itself follow; cancel, stop and any
            // other exception turn into a false result.
            CurrentFile = fw;
            if (PrivitixFirmware.NonExistAddressAndSize == fw.Address)
            {
                PrivitixLogger.Error("Updating Module", $"Downloading file {fw.FileName} has an invalid address, failed its transfer");
                return false;
            }

            if (fw.FTPTransfer)
            {
                PrivitixLogger.Info("Updating Module", $"Downloading file {fw.FileName} to FTP Server");
            }
            else if (fw.HTTPTransfer)
            {
                PrivitixLogger.Info("Updating Module", $"Downloading file {fw.FileName} to HTTP Server");
            }
            else
            {
                PrivitixLogger.Info("Updating Module", string.Format("Downloading file {0} to address {1:X}", fw.FileName, fw.Address));
            }

            FileInfo fileInfo = new FileInfo(fw.FileName);

            bool transferStatus;

            // TimeoutInSeconds is estimated from the file's size in 252-byte pages, at least 1 second
            int TimeoutInSeconds = Math.Max((((int)(fileInfo.Length * maxFileTransferPageMilliSeconds / 252L)) / 1000), 1);

            // The kept count holds the last published percent; zeroing it starts this file's
            // progress bar from 0.
            CurrentFile.KeepCount = 0;
            CurrentFile.FirmwareInfo.SetKeepCount(0);
            DownloadedPercentage = 0;

            try
            {
                // With 50 ms per page, a 252000-byte file gets 50 seconds here, and
                // TransferToTargetModuleWithTimeOutAsync adds 60 for ArcLink, giving 110.
                transferStatus = await TransferToTargetModuleWithTimeOutAsync(fw, TimeoutInSeconds);
            }
            catch (ModuleUpdaterUserCancelException)
            {
                transferStatus = false;
            }
            catch (ModuleUpdaterSystemStopException)
            {
                transferStatus = false;
            }
            catch (Exception ex)
            {
                // Any other exception is logged and reported as a failed transfer, which Update
                // retries.
                PrivitixLogger.Exception("Updating Module", $"Downloading file {fw.FileName} failed once due to exception: ", ex);
                transferStatus = false;
            }
            return transferStatus;
        }

        /// <summary>
        /// Runs one transfer under a timeout. It replaces the shared cancel source, starts
        /// TimeoutToCancel and sends: FTP and HTTP hand the whole firmware set of the configuration
        /// record to the transfer manager, while ArcLink downloads just this file. Afterwards a
        /// still-running timeout is cancelled; success clears the file's CheckFlag, a completed
        /// timeout sets status Timeout and a cancellation sets Cancelled.
        /// </summary>
        private async Task<bool> TransferToTargetModuleWithTimeOutAsync(PrivitixFirmware fw, int timeoutInSeconds)
        {
            CancellationTokenSource timeoutTokenSource = null;
            Task timeoutTask;
            bool bTransfer;

            try
            {
                timeoutTokenSource = new CancellationTokenSource();

                // Make new token source
                cancelProcessTokenSource?.Dispose();
                // A new source per transfer; CancelUpdateProcess, TimeoutToCancel and the Update
                // loop all reach it through this field.
                cancelProcessTokenSource = new CancellationTokenSource();

                //file transfer procedure is different from other updating procedures
                if (usesFTP || usesHTTP)
                {
                    // FTP and HTTP send everything in one call, so the timeout is a 240-second
                    // base plus the per-page estimate of every flagged existing file, each at
                    // least one second: files of 50 and 20 seconds give 310.
                    timeoutInSeconds = 240;
                    foreach( PrivitixFirmware file in Module.ConfigRecord.SfPage.Firmwares)
                    {
                        if( (file != null) && file.CheckFlag && (File.Exists(file.FileName)) )
                        {
                            FileInfo fileInfo = new FileInfo(file.FileName);
                            uint timeoutMS = (uint)(fileInfo.Length * maxFileTransferPageMilliSeconds / 252L);
                            timeoutInSeconds += Math.Max( (((int)timeoutMS / 1000)), 1);
                        }
                    }

                    // The timeout task runs alongside the send and is not awaited; it acts only
                    // through the cancel source.
                    timeoutTask = TimeoutToCancel(timeoutInSeconds, timeoutTokenSource, this.cancelProcessTokenSource);

                    // Removing before adding keeps a single subscription; delegates built from the
                    // same method on the same instance compare equal, so the removal matches an
                    // earlier add.
                    fileTransferManager.SetProgressBar -= new LEAL.LEAL_Connection.SendFileProgressHandler(SendFileProgressHandler);
                    fileTransferManager.SetProgressBar += new LEAL.LEAL_Connection.SendFileProgressHandler(SendFileProgressHandler);
                    bTransfer = await fileTransferManager.SendAndApplyUpdates(Module.ConfigRecord.SfPage.Firmwares, cancelProcessTokenSource.Token);
                    fileTransferManager.SetProgressBar -= new LEAL.LEAL_Connection.SendFileProgressHandler(SendFileProgressHandler);
                }
                else
                {
                    // ArcLink gets 60 seconds on top of the estimate.
                    timeoutInSeconds = timeoutInSeconds + 60;
                    timeoutTask = TimeoutToCancel(timeoutInSeconds, timeoutTokenSource, this.cancelProcessTokenSource);
                    if (cancelProcessTokenSource != null)
                        bTransfer = await moduleUpdater.SystemConnect.DownloadToTargetModuleAsync(Module.ModuleId, fw, cancelProcessTokenSource.Token);
                    else
                        bTransfer = moduleUpdater.SystemConnect.DownloadToTargetModule(Module.ModuleId, fw);
                }

                // A timeout task still running means the transfer ended first; cancelling its
                // source makes TimeoutToCancel skip the process cancel when its delay ends.
                if ( (timeoutTask != null) && (timeoutTask.Status != TaskStatus.RanToCompletion) ) 
                {
                    timeoutTokenSource.Cancel();
                    Thread.Sleep(1000);
                }

                // Success needs the transfer result and no cancel request; otherwise a finished
                // timeout task means a timeout, and a cancel request means the user cancelled.
                if (bTransfer && !cancelProcessTokenSource.IsCancellationRequested)
                {
                    fw.CheckFlag = false;
                }
                else if ((timeoutTask != null) && (timeoutTask.Status == TaskStatus.RanToCompletion))
                {
                    PrivitixLogger.Info("Updating Module", $"Downloading file timed out after {timeoutInSeconds} seconds.");
                    UpdateProgressStatus = SystemUpdateStatus.Timeout;
                }
                else if ((cancelProcessTokenSource != null) && (cancelProcessTokenSource.IsCancellationRequested))
                {
                    PrivitixLogger.Info("Updating Module", $"Download file cancelled.");
                    UpdateProgressStatus = SystemUpdateStatus.Cancelled;
                }
            }
            catch (Exception ex)
            {
                PrivitixLogger.Error("Updating Module", $"Downloading file task failed for {fw.FileName} due to exception {ex.Message}");
                bTransfer = false;
            }
            finally
            {
                timeoutTokenSource.Dispose();
            }

            return bTransfer;
        }


        /// <summary>
        /// Cancel downcounting timeout and inform that timeout to the user.
        /// </summary>
        /// <param name="seconds">The seconds give a counting-down time</param>
        /// <param name="timeoutTokenSource">The token source controlling time out</param>
        /// <param name="cancelTaskTokenSource">a token source that can be cancelled by user to stop the task</param>
        private async Task TimeoutToCancel(int seconds, CancellationTokenSource timeoutTokenSource, CancellationTokenSource cancelTaskTokenSource = null)
        {
            // Waits the given seconds; if the timeout source was not cancelled meanwhile, cancels
            // the update process as a timeout and logs the file that was in transfer.
            Task delayTask = Task.Run(() => Task.Delay(seconds * 1000), timeoutTokenSource.Token);
            await delayTask;

            if ((cancelTaskTokenSource != null) && (!timeoutTokenSource.IsCancellationRequested && delayTask.IsCompleted))
            {
                CancelUpdateProcess(SystemUpdateStatus.Timeout);
                PrivitixLogger.Info("Update Status", Module.ModuleModelName + ": Transferring " + CurrentFile.FileName + " TIMED OUT after " + seconds.ToString() + " seconds", moduleUpdater.controller_board_serial);
            }
        }

        /// <summary>
        /// Sends a main image for one older Ethernet hardware family in pieces when its weld set
        /// area is empty. The file splits at offsets 0x50000 and 0x90000 into the first part, the
        /// 0x40000-byte weld set area and the rest. If every byte of the middle part is 0xFF, the
        /// first part goes to the file's address and the rest to address + 0x90000 through
        /// temporary files, and the file name and address are restored afterwards. Files no larger
        /// than 0x90000 bytes go over in one transfer.
        /// </summary>
        private async Task<bool> TransferMainToOldEnet(PrivitixFirmware fw)
        {
            uint ENET_FLASH_LOW_ADDR = 0x00030000;
            uint ENET_WELDSET_LOW_ADDR = 0x00080000 - ENET_FLASH_LOW_ADDR;
            uint ENET_WELDSET_HIGH_ADDR = ENET_WELDSET_LOW_ADDR + 0x40000;

            Int64 fileSize = new FileInfo(fw.FileName).Length;

            if (ENET_WELDSET_HIGH_ADDR < fileSize)
            {
                bool emptyHole = true;
                byte[] mainBuffer1 = new byte[ENET_WELDSET_LOW_ADDR];
                byte[] weldSetBuffer = new byte[ENET_WELDSET_HIGH_ADDR - ENET_WELDSET_LOW_ADDR];
                byte[] mainBuffer2 = new byte[fileSize - ENET_WELDSET_HIGH_ADDR];

                // Read the main file and see a section of flash is free
                using (FileStream fStream = new FileStream(fw.FileName, FileMode.Open))
                {
                    _ = fStream.Read(mainBuffer1, 0, mainBuffer1.Length);
                    _ = fStream.Read(weldSetBuffer, 0, weldSetBuffer.Length);
                    _ = fStream.Read(mainBuffer2, 0, mainBuffer2.Length);
                    // A single byte other than 0xFF means the area holds data.
                    foreach (byte b in weldSetBuffer)
                    {
                        if (b != 0xFF)
                        {
                            emptyHole = false; break;
                        }
                    }
                }

                // The weldset area in the main firmware is empty: transfer only the two flash segments around it
                if (emptyHole)
                {
                    string saveFileName = fw.FileName;
                    uint saveStartAddress = fw.Address;

                    // generate temporary flash segment file for the firmware file from 0x00030000 to 0x00080000
                    string fileDir = Path.GetDirectoryName(fw.FileName);
                    // Temporary files are written next to the firmware file; an older file of the
                    // same name is deleted first.
                    string tempFileName1 = Path.Combine(fileDir ?? string.Empty, "enMainTemp1.bin");
                    if (File.Exists(tempFileName1))
                    {
                        File.Delete(tempFileName1);
                    }
                    using (FileStream fStream = new FileStream(tempFileName1, FileMode.Create))
                    {
                        fStream.Write(mainBuffer1, 0, mainBuffer1.Length);
                    }
                    // transfer temporary flash segment to target module
                    fw.FileName = tempFileName1;
                    // The first part keeps fw.Address; on failure the original file name is
                    // restored before returning.
                    if (!await TransferToTargetModuleAsync(fw))
                    {
                        PrivitixLogger.Error("Updating Module", $"transferring the file {fw.FileName}({tempFileName1}) has failed");
                        fw.FileName = saveFileName;
                        return false;
                    }

                    // generate temporary flash segment file for the firmware file from 0x000C0000 to the end
                    string tempFileName2 = Path.Combine(fileDir ?? string.Empty, "enMainTemp2.bin");
                    if (File.Exists(tempFileName2))
                    {
                        File.Delete(tempFileName2);
                    }
                    using (FileStream fStream = new FileStream(tempFileName2, FileMode.Create))
                    {
                        fStream.Write(mainBuffer2, 0, mainBuffer2.Length);
                    }

                    // transfer temporary flash segment to target module
                    fw.FileName = tempFileName2;
                    // The second part starts 0x90000 bytes after the original address, past the
                    // skipped area.
                    fw.SetAddress(fw.Address + ENET_WELDSET_HIGH_ADDR);
                    if (!await TransferToTargetModuleAsync(fw))
                    {
                        PrivitixLogger.Error("Updating Module", $"Transferring the file {fw.FileName}({tempFileName2}) has failed");
                        fw.FileName = saveFileName;
                        fw.SetAddress(saveStartAddress);
                        return false;
                    }

                    // clean instances
                    fw.FileName = saveFileName;
                    fw.SetAddress(saveStartAddress);
                }
            }
            else
            {
                return await TransferToTargetModuleAsync(fw);
            }
            return true;
        }

        /// <summary>
        /// Transfer file to the target module
        /// </summary>
        /// <returns>bool: true = success, false = failed</returns>
        private async Task<bool> TransferFirmwareFileAsync()
        {
            // Sends CurrentFile by the route its options pick and records the outcome in
            // CheckFlag; a file already sent returns true. USB updates copy .SWU files to a drive
            // the user picks. ArcLink transfers disable heartbeats and, for a parameter file in
            // CLI or AutoRun, wait for the link first. FTP and HTTP send only when the OTHER file
            // type comes up, one older Ethernet family splits its main image, and anything else
            // goes through TransferToTargetModuleAsync. A failed ArcLink transfer resets the
            // connection unless cancelled.
            if (CurrentFile == null)
            {
                return false;
            }

            // CheckFlag false means sent or never selected, so nothing is done.
            if (!CurrentFile.CheckFlag)
            {
                return true; // File already sent    
            }

            CurrentFile.KeepCount = 0;

            if (usesUSB)
            {
                // Only .SWU files are copied; other files of a USB update fall through to the
                // normal transfer below.
                if( CurrentFile.FileName.ToUpper().EndsWith(".SWU") )
                {
                    // The updater asks the view for a drive path; an empty path or a missing
                    // folder fails the file.
                    string usbFilePathName = moduleUpdater.NotifyViewModelToPromptForUSBDriveLocal();

                    if (string.IsNullOrEmpty(usbFilePathName) || !Directory.Exists(usbFilePathName))
                    {
                        PrivitixLogger.Error("Updating Module", "File (" + CurrentFile.FileName + ") failed for failed to get the USB drive");
                        // Without a drive the file is still marked done, and the step reports
                        // failure.
                        CurrentFile.CheckFlag = false;
                        return false;
                    }

                    string fileName = Path.GetFileName(CurrentFile.FileName);
                    string path = Path.Combine(usbFilePathName, Path.GetFileName(fileName));
                    File.Copy(CurrentFile.FileName, path, true);
                    // The flag is cleared once the copy is attempted; the checks below only choose
                    // the log message.
                    CurrentFile.CheckFlag = false;


                    if (!File.Exists(path))
                    {
                        PrivitixLogger.Error("Updating Module", "SWU file " + CurrentFile.FileName + " failed to be copied into " + usbFilePathName);
                    }
                    else if( fileName.ToUpper().StartsWith("S33492") )
                    {
                        PrivitixLogger.Info("Updating Module", "SWU file " + CurrentFile.FileName + " has been copied into " + usbFilePathName + " for PipeFab feeder UI");
                    }
                    else if (fileName.ToUpper().StartsWith("S33495"))
                    {
                        PrivitixLogger.Info("Updating Module", "SWU file " + CurrentFile.FileName + " has been copied into " + usbFilePathName + " for PipeFab remote UI");
                    }
                    else
                    {
                        PrivitixLogger.Info("Updating Module", "SWU file " + CurrentFile.FileName + " has been copied into " + usbFilePathName + " for UI");
                    }
                    return true;
                }
                else
                {
                    PrivitixLogger.Info("Updating Module", "SWU file " + CurrentFile.FileName + "is not handled here");
                }
            }

            string updatingFile = CurrentFile.FirmwareFileTypeString + ": " + CurrentFile.FileName;

            if (!CurrentFile.FTPTransfer && !CurrentFile.HTTPTransfer)
            {
                PrivitixLogger.Debug("Updating Module", "DisableAllHeartbeats");

                // Heartbeats are turned off before any ArcLink file transfer.
                moduleUpdater.SystemConnect.DisableAllHeartbeats();

                // I am running in CLI mode
                if (moduleUpdater.AutoRun || moduleUpdater.CLIMode)
                {
                    // Leave ample time for the backed up controller to wake and stabilize.
                    if (CurrentFile.FirmwareFileType == FirmwareFileType.PARAMETER)
                    {
                        // Waits first with the second argument false and then, if still not
                        // connected, with it true; a link still down skips this attempt, and
                        // Update retries the step.
                        PrivitixLogger.Info("Updating Module", "Stabilizing connection before Param transfer.");
                        Thread.Sleep(750);
                        moduleUpdater.SystemConnect.WaitForSystemConnectedAndBusAvailable(10, false);
                        bool connected = moduleUpdater.SystemConnect.LEALConnection?.Connected ?? false;
                        if (!connected)
                        {
                            PrivitixLogger.Warn("Updating Module", "Param pre-transfer: connection not ready after Ethernet-first wait. Trying bus-ready fallback.");
                            moduleUpdater.SystemConnect.WaitForSystemConnectedAndBusAvailable(10, true);
                            connected = moduleUpdater.SystemConnect.LEALConnection?.Connected ?? false;
                        }
                        if (!connected)
                        {
                            PrivitixLogger.Warn("Updating Module", "Param transfer pre-check failed: connection not ready after recovery waits. Skipping this transfer attempt.");
                            return false;
                        }
                    }
                }
            }

            bool bSent;

            // For FTP and HTTP the whole set goes out in one call when the OTHER file is handled,
            // so the other file types of the set count as sent without a call of their own.
            if (CurrentFile.FTPTransfer || CurrentFile.HTTPTransfer)
            {
                if (CurrentFile.FirmwareFileType == FirmwareFileType.OTHER)
                {
                    bSent = await TransferToTargetModuleAsync(CurrentFile);
                }
                else
                {
                    bSent = true;
                }
            }
            else if (Module.HardwareRevision.StartsWith("G3894") && (CurrentFile.FirmwareFileType == FirmwareFileType.MAIN) && (CurrentFile.Address == 0x00030000))
            {
                // Main images at address 0x30000 on this hardware revision prefix go through the
                // split transfer.
                bSent = await TransferMainToOldEnet(CurrentFile);
            }
            else
            {
                bSent = await TransferToTargetModuleAsync(CurrentFile);
            }

            // A failed file stays flagged, so the retry and MoreFileToTransfer see it again.
            CurrentFile.CheckFlag = !bSent;

            PrivitixLogger.Info("Updating Module", $"System {(bSent ? "successfully downloaded" : "failed to download")} file {updatingFile} to module SSN {Module.SiliconSerialNum}");

            // Only ArcLink failures reset the connection; the recovery waits for link and bus with
            // argument 20, and a not-ready result is only logged.
            if (!bSent && !CurrentFile.FTPTransfer && !CurrentFile.HTTPTransfer)
            {
                PrivitixLogger.Info("Updating Module", "Resetting connection after file transfer failed.");
                if (UpdateProgressStatus != SystemUpdateStatus.Cancelled)
                {
                    moduleUpdater.SystemConnect.ResetConnection();
                    Thread.Sleep(1000);
                    moduleUpdater.SystemConnect.WaitForSystemConnectedAndBusAvailable(20, true);
                    bool connectionReady = moduleUpdater.SystemConnect.LEALConnection?.Connected ?? false;
                    bool busReady = moduleUpdater.SystemConnect.BusAvailable;
                    if (!(connectionReady && busReady))
                    {
                        PrivitixLogger.Warn("Updating Module", "Transfer retry pre-check failed: connection/bus not ready after recovery waits.");
                    }
                }
            }

            return bSent;
        }
        #endregion

        #region Conversion Functions
        /// <summary>
        /// Parses decimal first, then 0x or 0X prefixed hex after trimming: " 42 " gives 42, "0x1F"
        /// gives 31, and "1F" without a prefix fails. outputInt is 0 on failure.
        /// </summary>
        private bool StringToInt(string inputString, out int outputInt)
        {
            outputInt = 0;
            if (int.TryParse(inputString.Trim(), out outputInt))
            {
                return true;
            }
            else
            {
                string upperCaseString = inputString.Trim().ToUpper();
                if (upperCaseString.StartsWith("0X"))
                {
                    if (int.TryParse(upperCaseString.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out outputInt))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Unsigned twin of StringToInt with the same decimal-then-0x order; negative text such as
        /// "-1" fails here.
        /// </summary>
        private bool StringToUInt(string inputString, out uint outputUInt)
        {
            outputUInt = 0;
            if (uint.TryParse(inputString.Trim(), out outputUInt))
            {
                return true;
            }
            else
            {
                string upperCaseString = inputString.Trim().ToUpper();
                if (upperCaseString.StartsWith("0X"))
                {
                    if (uint.TryParse(upperCaseString.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out outputUInt))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Returns a boolean indicating success
        /// </summary>
        /// <param name="initSet"></param>
        /// <returns></returns>
        private bool InitObjectAttributes(Dictionary<string, string> initSet, ref bool saveFlashAttributes, out bool staticIPChanged)
        {
            // Each value of initSet is a record "class,attribute,value", and shorter records are
            // skipped. The class and attribute accept decimal or 0x hex, so "12,0x1F,5" writes 5
            // to attribute 31 of every embedded object whose class matches class 12 after
            // normalizing. A class missing from the list triggers one five-second wait and
            // refresh. A parse failure, unmatched class or exception returns false at once,
            // leaving earlier writes in place. saveFlashAttributes is only ever set to true, so
            // callers can collect it across calls.
            staticIPChanged = false;

            PrivitixLogger.Info("Updating Module", "Initializing attributes.");

            try
            {
                foreach (KeyValuePair<string, string> keyValuePair in initSet)
                {
                    string[] objectAttributeRecord = keyValuePair.Value.Split(',');

                    if (objectAttributeRecord.Length >= 3)    // function ignores anything after 3rd element
                    {
                        int classId;
                        if (!StringToInt(objectAttributeRecord[0], out classId))
                        {
                            PrivitixLogger.Error("Updating Module", $"InitObjectAttributes failed to find the module class {objectAttributeRecord[0]}");
                            return false;
                        }

                        uint attributeId;

                        if (!StringToUInt(objectAttributeRecord[1], out attributeId))
                        {
                            PrivitixLogger.Error("Updating Module", $"InitObjectAttributes failed to find the module attribute {objectAttributeRecord[1]}");
                            return false;
                        }

                        if (!Module.EmbeddedObjects.Any(o=> o.ClassEnum == LEALObject.NormalizeClass((ObjectClass)(classId))))
                        {
                            Thread.Sleep(5000);
                            moduleUpdater.SystemConnect.UpdateSSNObjectList(Module);
                            PrivitixLogger.Debug("Updating Module", "InitObjectAttributes: Wait longer for mapping.");
                        }

                        bool found = false;
                        // Every object of the class gets the value, not only the first.
                        foreach (LEALObject embeddedObject in Module.EmbeddedObjects)
                        {
                            if (embeddedObject.ClassEnum == LEALObject.NormalizeClass((ObjectClass)(classId)))
                            {
                                found = true;
                                // A Volatile EE setting on any written attribute makes the caller
                                // run SaveFlashAttributes afterwards.
                                if (moduleUpdater.SystemConnect.LEALConnection.ReadAttributeEE(embeddedObject.ObjectId, attributeId) == AttributeEE.Volatile)
                                {
                                    PrivitixLogger.Debug("Updating Module", $"Need to save attributes to flash");
                                    saveFlashAttributes = true;
                                }

                                // This attribute of an Ethernet object also reports
                                // staticIPChanged, so the caller resets the connection before
                                // saving.
                                if ((embeddedObject.ClassEnum == ObjectClass.Ethernet) && (attributeId == 521))
                                {
                                    // static IP address: keep digits only
                                    objectAttributeRecord[2] = Regex.Replace(objectAttributeRecord[2], "[^0-9]", "");
                                    staticIPChanged = true;
                                }

                                // Note: WriteAttribute will do the type check
                                moduleUpdater.SystemConnect.WriteAttribute(embeddedObject.ObjectId, attributeId, objectAttributeRecord[2].Trim(), true);
                                PrivitixLogger.Info("Updating Module", $"Initialized {(ObjectClass)classId} attribute {attributeId} with {objectAttributeRecord[2]}");
                            }
                        }

                        if (!found)
                        {
                            PrivitixLogger.Error("Updating Module", $"InitObjectAttributes failed to find a module of class {objectAttributeRecord[0]} to initialize attribute {objectAttributeRecord[1]}");
                            return false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception("Updating Module", "InitObjectAttributes failed due to exception: ", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Applies the pre-update attribute sets before any file is sent: the general set, then the
        /// factory set under factory access unless repairing a customer unit. When a write touched
        /// a volatile attribute it waits two seconds, resets the connection if a static IP changed,
        /// and saves flash attributes for the module's base object. Success marks
        /// PreInitAttributesApplied, so TryInitPreEEAttributesAsync runs this once per module.
        /// </summary>
        private async Task<bool> InitPreEEAttributes()
        {
            bool bSaveMemory = false, bStaticIPChanged = false, bIPChanged = false;
            PrivitixConfigRecord config = Module.ConfigRecord;

            if (config?.EEPreInit?.ConfigSet != null && config.EEPreInit.ConfigSet.Count > 0)
            {
                if (!InitObjectAttributes(config.EEPreInit.ConfigSet, ref bSaveMemory, out bIPChanged))
                {
                    PrivitixLogger.Error("Updating Module", "Pre-initialize failed to initialize the object attributes before update");
                    return false;
                }

                PrivitixLogger.Info("Updating Module", "Pre-initialize attributes applied before update.");
                // IP change results of both sets are ORed, so a change in either triggers the
                // connection reset.
                bStaticIPChanged |= bIPChanged;
            }

            if ((moduleUpdater.UpdateAccess == TorreNixAccess.Factory) || (moduleUpdater.UpdateAccess == TorreNixAccess.DeveloperFactory))
            {
                if ((config?.EEPreInitFactory?.ConfigSet != null) && (0 < config.EEPreInitFactory.ConfigSet.Count) && !repairCustomerUnit)
                {
                    if (!InitObjectAttributes(config.EEPreInitFactory.ConfigSet, ref bSaveMemory, out bIPChanged))
                    {
                        PrivitixLogger.Error("Updating Module", "Pre-initialize failed to initialize object factory attributes before update");
                        return false;
                    }

                    PrivitixLogger.Info("Updating Module", "Pre-initialize attributes applied before update.");
                    bStaticIPChanged |= bIPChanged;
                }
            }

            if (bSaveMemory)
            {
                // wait for the attributes to take effect
                await Task.Delay(2000);
                // The base object is the module id minus its agent station id: module 10 at
                // station 2 gives 8; module ids of 0 or less keep base 0.
                int baseEmbeddedObj = 0;

                try
                {
                    if (bStaticIPChanged)
                    {
                        PrivitixLogger.Info("Updating Process", "Reset Connection after IP address change.");
                        // Disconnect, reset the connection and wait with argument 25 for the bus
                        // before the save.
                        moduleUpdater.SystemConnect.LEALConnection.Disconnect();
                        await moduleUpdater.SystemConnect.ResetConnectionAsync();
                        await moduleUpdater.SystemConnect.WaitForBusAvailableAsync(25);
                    }

                    if (Module.ModuleId > 0)
                    {
                        baseEmbeddedObj = Module.ModuleId -
                            moduleUpdater.SystemConnect.LEALConnection.ReadByteAttribute(Module.ModuleId, Attributes.General.AgentStationId);
                    }

                    PrivitixLogger.Debug("Updating Process", "SaveFlashAttributes");
                    // An exception in the reset or save returns false and leaves
                    // PreInitAttributesApplied unset, so a retry runs everything again.
                    moduleUpdater.SystemConnect.LEALConnection.SaveFlashAttributes(baseEmbeddedObj);
                }
                catch (Exception ex)
                {
                    PrivitixLogger.Warn("Updating Module", $"SaveFlashAttributes failed: {ex.Message}, module ID: {Module.ModuleId}");
                    return false;
                }
            }
            Module.PreInitAttributesApplied = true;

            return true;
        }

        /// <summary>
        /// Skips a module already pre-initialized; otherwise refreshes the module's embedded
        /// objects from the system by serial number, failing on an empty list, then applies the
        /// attributes.
        /// </summary>
        internal async Task<bool> TryInitPreEEAttributesAsync()
        {
            if ((Module == null) || Module.PreInitAttributesApplied)
                return true;

            List<LEALObject> embeddedObjects = moduleUpdater.SystemConnect.GetSSNObjectList(Module.SiliconSerialNum);
            if ((embeddedObjects == null) || (embeddedObjects.Count == 0))
            {
                PrivitixLogger.Error("Updating Module", $"Failed to get object list for module {Module.SiliconSerialNum} before pre-initialize attributes.");
                return false;
            }

            // The refreshed objects replace the module's list before InitObjectAttributes looks up
            // classes.
            Module.SetEmbeddedObjects(embeddedObjects);
            return await InitPreEEAttributes();
        }

        /// <summary>
        /// Post-update counterpart of InitPreEEAttributes, run in EEInitializing after the module
        /// boots the new firmware. It writes the general set and, under factory access unless
        /// repairing, the factory set, always waits two seconds, and saves flash attributes when
        /// needed, resetting the connection first if a static IP changed. It does not touch
        /// PreInitAttributesApplied.
        /// </summary>
        private async Task<bool> InitEEAttributes()
        {
            bool bSaveMemory = false, bStaticIPChanged = false, bIPChanged = false;
            PrivitixConfigRecord config = Module.ConfigRecord;

            if ((config?.EEInit?.ConfigSet != null) && (config.EEInit.ConfigSet.Count > 0))
            {
                // The general set writes its static IP result straight into bStaticIPChanged; the
                // factory set ORs into it.
                if (!InitObjectAttributes(config.EEInit.ConfigSet, ref bSaveMemory, out bStaticIPChanged))
                {
                    PrivitixLogger.Error("Updating Module", "Reinitialize failed to initialize the object attributes after booting to application");
                    return false;
                } 
            }

            // For the factory accesses, also apply the factory initialization attributes
            if ((moduleUpdater.UpdateAccess == TorreNixAccess.Factory) || (moduleUpdater.UpdateAccess == TorreNixAccess.DeveloperFactory))
            {
                if ((config?.EEInitFactory?.ConfigSet != null) && (0 < config.EEInitFactory.ConfigSet.Count) && !repairCustomerUnit)
                {
                    if (!InitObjectAttributes(config.EEInitFactory.ConfigSet, ref bSaveMemory, out bIPChanged))
                    {
                        PrivitixLogger.Error("Updating Module", "Reinitialize failed to initialize object factory attributes after booting to application");
                        return false;
                    }
                    bStaticIPChanged |= bIPChanged;
                }
            }

            // wait for the attributes to take effect
            Thread.Sleep(2000);

            // If the static IP is changed, the programmed value takes place after resetting the connection. 
            if (bSaveMemory)
            {
                int baseEmbeddedObj = 0;
                try
                {
                    if (bStaticIPChanged)
                    {
                        PrivitixLogger.Info("Updating Process", "Reset Connection after IP address change.");
                        moduleUpdater.SystemConnect.LEALConnection.Disconnect();
                        await moduleUpdater.SystemConnect.ResetConnectionAsync();
                        await moduleUpdater.SystemConnect.WaitForBusAvailableAsync(25);
                    }

                    if (Module.ModuleId > 0)
                    {
                        baseEmbeddedObj = Module.ModuleId -
                            moduleUpdater.SystemConnect.LEALConnection.ReadByteAttribute(Module.ModuleId, Attributes.General.AgentStationId);
                    }

                    PrivitixLogger.Debug("Updating Process", "SaveFlashAttributes");
                    moduleUpdater.SystemConnect.LEALConnection.SaveFlashAttributes(baseEmbeddedObj);
                }
                catch (Exception ex)
                {
                    PrivitixLogger.Warn("Updating Module", $"SaveFlashAttributes failed: {ex.Message}, module ID: {Module.ModuleId}");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks every record "class,attribute,expected" of validateSet against the module.
        /// Records shorter than three fields are skipped, and keys starting with PARAM_ are skipped
        /// when the package allows loading without a parameter file. A bad class or attribute, a
        /// missing object or a mismatch makes the result false but the loop goes on, so every
        /// failure is logged; an exception stops it and returns false. logOnly adds a PASS log for
        /// matches.
        /// </summary>
        public async Task<bool> ValidateUpdate(Dictionary<string, string> validateSet, bool logOnly = false)
        {
            bool validated = true;

            try
            {
                foreach (KeyValuePair<string, string> validationSetItem in validateSet)
                {
                    string[] validationRecord = validationSetItem.Value.Split(',');
                    if (validationRecord.Length >= 3)    // function ignores anything after 3rd element
                    {
                        if (Module.ConfigRecord.SfPage.AllowNoSAVFileLoad == true && validationSetItem.Key.StartsWith("PARAM_"))
                        {
                            PrivitixLogger.Debug("ValidateUpdate", "No parameter file sent, skipping " + validationSetItem.Key + " validation", moduleUpdater.controller_board_serial);
                        }
                        else
                        {
                            int classValue;
                            if (!StringToInt(validationRecord[0], out classValue))
                            {
                                PrivitixLogger.Error("ValidateUpdate", "Module class " + validationRecord[0] + " is invalid.", moduleUpdater.controller_board_serial);
                                validated = false;
                            }
                            ObjectClass classId = (ObjectClass)classValue;

                            uint attributeId;
                            if (!StringToUInt(validationRecord[1], out attributeId))
                            {
                                PrivitixLogger.Error("ValidateUpdate", "Module attribute " + validationRecord[1] + " is invalid", moduleUpdater.controller_board_serial);
                                validated = false;
                            }

                            // A missing object skips the attribute check for this record only.
                            LEALObject validationObj = await FindValidationObject(classId);
                            if (validationObj == null)
                            {
                                PrivitixLogger.Error("ValidateUpdate", $"Failed to find a module object with class id = {classId} ", moduleUpdater.controller_board_serial);
                                validated = false;
                                continue;
                            }

                            if (!await AttributeMatchesExpectedValue(validationObj, attributeId, validationRecord[2], logOnly))
                            {
                                validated = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception("ValidateUpdate", $"Failed due to exception ", ex, moduleUpdater.controller_board_serial);
                validated = false;
            }

            return validated;
        }

        /// <summary>
        /// This will send an arclink message to get an attribute from the system and it will compare to the expectedValue.
        ///     If the attribute doesn't match, it will wait a few seconds, then check again.
        /// </summary>
        /// <param name="validationObj">LEAL Object used to validate the update, typically weld controller</param>
        /// <param name="attributeId">Attribute ID to check</param>
        /// <param name="expectedValue">Expected value of the attribute</param>
        /// <returns></returns>
        private async Task<bool> AttributeMatchesExpectedValue(LEALObject validationObj, uint attributeId, string expectedValue, bool log = false)
        {
            // One attempt when UpdateStep is NotStarted, three otherwise, with five seconds
            // between failed attempts.
            int retries = (UpdateStep == UpdateStepEnum.NotStarted) ? 1 : 3;
            string attributeValue = string.Empty;
            while (retries-- > 0)
            {
                // A failed read ends the check with false without retrying.
                if (!moduleUpdater.SystemConnect.ReadAttribute(validationObj.ObjectId, attributeId, out attributeValue))
                {
                    PrivitixLogger.Error("Validating Module", $"Failed at reading object {validationObj.ObjectId}'s attribute {attributeId}", moduleUpdater.controller_board_serial);
                    return false;
                }

                // A text match ignoring case and surrounding spaces passes first.
                if (string.Equals(attributeValue.Trim(), expectedValue.Trim(), StringComparison.CurrentCultureIgnoreCase))
                {
                    break;
                }
                else    // equivalent hex value for decimal doesn't work
                {
                    int compareIntVal = 0;
                    uint compareUIntVal = 0;
                    // Numeric match: "255" read against expected "0xFF" parses to 255 on both
                    // sides and passes. For Long, LongPFC and ULong attributes the read value is
                    // then rewritten as hex, "0xFF", for the PASS log.
                    if ((StringToInt(attributeValue, out int readIntVal) &&
                        StringToInt(expectedValue, out compareIntVal) && (readIntVal == compareIntVal)) ||
                        (StringToUInt(attributeValue, out uint readUIntVal) &&
                        StringToUInt(expectedValue, out compareUIntVal) && (readUIntVal == compareUIntVal)))
                    {
                        PropertyType propertyType;
                        if (!moduleUpdater.SystemConnect.ReadAttributeType(validationObj.ObjectId, attributeId, out propertyType) ||
                            ((propertyType != PropertyType.Long) && (propertyType != PropertyType.LongPFC) && (propertyType != PropertyType.ULong)) ||
                            !StringToUInt(attributeValue, out uint longValue))
                        {
                            break;
                        }
                        attributeValue = string.Format("0x{0:X}", longValue);
                        break;
                    }

                    PrivitixLogger.Error(string.Empty, $"FAIL: {validationObj.ClassEnum}({validationObj.ObjectId}), {attributeId}, Expected={expectedValue}  Actual={attributeValue}");
                    PrivitixLogger.Debug("Validating Module", $"readIntVal {readIntVal} compareIntVal {compareIntVal} readUIntVal {readUIntVal} compareUIntVal {compareUIntVal}", moduleUpdater.controller_board_serial);
                        
                    if (retries > 0)
                        await Task.Delay(5000);
                    else
                        return false;    // Encountered a nonmatching attribute
                }
            }

            if (log)
            {
                PrivitixLogger.Info(string.Format("PASS: {0}({1}), {2}, {3}", validationObj.ClassEnum, validationObj.ObjectId, attributeId, attributeValue));
            }
 
            return true;
        }

        /// <summary>
        /// Up to five attempts five seconds apart, refreshing the module's object list after each
        /// miss, and null when nothing matched. ClassEnum is compared with the BootStrap bits
        /// masked off, so an object still reporting its bootstrap class matches. UI classes go
        /// through FindUIMatch, which accepts either UI class.
        /// </summary>
        private async Task<LEALObject> FindValidationObject(ObjectClass classId)
        {
            LEALObject validateObj = null;
            int retries = 5;
            while (retries-- > 0)
            {
                if ((classId == ObjectClass.UiResponsiveStation) || (classId == ObjectClass.UiStatusControlStation))
                {
                    // If module is UI, validate on a button station
                    // UI will not reliably report its full library until it reaches full operation state
                    validateObj = FindUIMatch();
                }
                else
                {
                    validateObj = Module.EmbeddedObjects.FirstOrDefault(obj => (obj.ClassEnum & ~ObjectClass.BootStrap) == LEALObject.NormalizeClass(classId));
                }

                if (validateObj != null)
                {
                    PrivitixLogger.Debug("Updating Module", $"FindValidationObject found object class id = {classId}");
                    break;
                }

                await Task.Delay(5000);
                moduleUpdater.SystemConnect.UpdateSSNObjectList(Module);
            }
            return validateObj;
        }

        /// <summary>
        /// Validation runs only when the record has a non-empty Validate set.
        /// </summary>
        private bool ValidationRequired()
        {
            return Module.ConfigRecord?.Validate?.ConfigSet != null && Module.ConfigRecord.Validate.ConfigSet.Count > 0;
        }

        /// <summary>
        /// Prefers the responsive station and falls back to the status control station, whichever
        /// UI class was asked for.
        /// </summary>
        private LEALObject FindUIMatch()
        {
            LEALObject validationObj = Module.EmbeddedObjects.FirstOrDefault(obj => (obj.ClassEnum & ~ObjectClass.BootStrap) == LEALObject.NormalizeClass(ObjectClass.UiResponsiveStation));
            if (validationObj == null)
            {
                validationObj = Module.EmbeddedObjects.FirstOrDefault(obj => (obj.ClassEnum & ~ObjectClass.BootStrap) == LEALObject.NormalizeClass(ObjectClass.UiStatusControlStation));
            }

            return validationObj;
        }
        /// <summary>
        /// Resolves flash address and size for every file before transfer. It reads the module's
        /// flash records up to three times: NotFound puts a module not yet in bootstrap into
        /// bootstrap with heartbeats off and waits for it to remap, and other errors pause five
        /// seconds and are rethrown on the last try. Each file then takes its InitAddress, else the
        /// flash record for its type id, else the connection's defaults for its type. An OTHER file
        /// with none asks the user; No sets Stopped and returns false.
        /// </summary>
        private bool UpdateFirmwareAddressAndSize()
        {
            bool continueUpdate = false;

            Dictionary<int, PrivitixFirmwareFlashRecord> embeddedFlashInfo = null;

            int retries = 3;
            while (retries-- > 0)
            {
                try
                {
                    embeddedFlashInfo = Module.ReadFirmwareFlashRecords(moduleUpdater.SystemConnect.LEALConnection);
                }
                catch (ArcLinkError e)
                {
                    if (e.error == ErrorCode.NotFound)
                    {
                        if (!moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                        {
                            // Disable hearbeats
                            moduleUpdater.SystemConnect.SetModuleHeartBeatEnabled(Module.ModuleId, false);

                            // Put module in bootstrap to facilitate update
                            moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, true);
                            WaitForModuleBackOnline();
                        }
                    }
                    else
                    {
                        // Only non-NotFound errors lead to the rethrow; three NotFound results end
                        // the loop with the flash records still null.
                        if (retries == 0)
                        {
                            throw;
                        }
                        else
                        {
                            Thread.Sleep(5000);
                        }
                    }
                    continue;
                }
                break;
            }

            foreach (PrivitixFirmware fileToTransfer in FirmwareList)
            {
                // USB .SWU files are copied, not flashed, so they need no address.
                if (!usesUSB || !fileToTransfer.FileName.ToUpper().EndsWith(".SWU"))
                {
                    if (fileToTransfer.InitAddress != PrivitixFirmware.NonExistAddressAndSize)
                    {
                        // An explicit InitAddress wins, with the size taken from the file on disk.
                        fileToTransfer.UpdateAddressAndSize(fileToTransfer.InitAddress, (uint)(new FileInfo(fileToTransfer.FileName).Length));
                    }
                    else if (embeddedFlashInfo != null && embeddedFlashInfo.Count > 0 && embeddedFlashInfo.ContainsKey(fileToTransfer.FirmwareFileTypeId))
                        fileToTransfer.UpdateAddressAndSize(embeddedFlashInfo[fileToTransfer.FirmwareFileTypeId].Address, embeddedFlashInfo[fileToTransfer.FirmwareFileTypeId].Size);
                    else if (fileToTransfer.FirmwareFileType != FirmwareFileType.OTHER)
                    {
                        uint defAddr = PrivitixFirmware.NonExistAddressAndSize;
                        uint defSize = PrivitixFirmware.NonExistAddressAndSize;
                        moduleUpdater.SystemConnect.LEALConnection.GetDefaultAddressAndSize(Module.ModuleId, fileToTransfer.FirmwareFileType, ref defAddr, ref defSize);

                        // The G11514 and G10775 MkII BLDC controllers do not report the address and size
                        // of their flash segments, so fixed values are used for them. They must be handled
                        // here, otherwise the next update would use wrong addresses and fail.

                        //  SiliconRelic::BLDC_G11514_MKII, SiliconRelic::BLDC_G10775_MKII , SiliconRelic::BLDC_G10775_MKII_EPOXY_POTTED
                        if (Module.HardwareRevision.StartsWith("G11514-") ||
                            Module.HardwareRevision.StartsWith("G10775-"))
                        {
                            switch (fileToTransfer.FirmwareFileType)
                            {
                                case FirmwareFileType.PARAMETER: defAddr = 0x00378000; defSize = 0x00010000; break;
                                case FirmwareFileType.BOOTCODE:  defAddr = 0x00080000; defSize = 0x00030000; break;
                                case FirmwareFileType.MAIN:      defAddr = 0x00098000; defSize = 0x00048000; break;
                                case FirmwareFileType.BOOT_BLOB: defAddr = 0xD0088000; defSize = 0x00030000; break;
                                case FirmwareFileType.WELD_SET:  defAddr = 0x00302000; defSize = 0x0005C000; break;
                                case FirmwareFileType.WEB_PAGE:  defAddr = 0xD00A0000; defSize = 0x000C0000; break;
                                default: break;
                            }
                        }

                        fileToTransfer.UpdateAddressAndSize(defAddr, defSize);
                    }
                    else
                    {
                        PrivitixLogger.ErrorWithResponse("Updating Module", "UpdateFirmwareAddressAndSize could not decide on the file address for firmware id: " + fileToTransfer.FirmwareFileTypeId.ToString(),
                            "This may cause the system only be partially updated, do you still want to continue?", out continueUpdate);
                        if (!continueUpdate)
                        {
                            UpdateProgressStatus = SystemUpdateStatus.Stopped;
                            return false;
                        }
                        // Continuing keeps the file with the no-address marker, which
                        // TransferToTargetModuleAsync rejects when its turn comes.
                        fileToTransfer.UpdateAddressAndSize(PrivitixFirmware.NonExistAddressAndSize, PrivitixFirmware.NonExistAddressAndSize);
                    }
                }
            }
            return true;
        }


        /// <summary>
        /// Copies every flagged .SWU file of firmwares to the folder and builds the summary shown
        /// to the user. The first two characters of the path must name an existing drive such as
        /// "E:". Before each copy, files in the folder starting with the name's part before the
        /// first '-' are deleted, so "ABC-2.swu" removes "ABC-1.swu". CheckFlag is cleared once the
        /// copy is tried. The label after each name is the last one matched by name prefix,
        /// "module" until one matches, and it also names the log entry.
        /// </summary>
        public bool CopyAllSWUFilesToDrive(string fullPathName, PrivitixFirmware[] firmwares, out string fileList)
        {
            fileList = String.Empty;
            if (!Directory.Exists(fullPathName.Substring(0, 2)))
                return false;

            StringBuilder fileNames = new StringBuilder("File(s) saved to USB drive (" + fullPathName + ")");
            string updateMessage = "module";
            fileNames.Append(":");
            foreach (PrivitixFirmware f in firmwares)
            {
                if ((f != null) && (f.CheckFlag == true) && (File.Exists(f.FileName)))
                {
                    if (!f.FileName.ToUpper().EndsWith(".SWU"))
                    {
                        continue;
                    }

                    string fileName = Path.GetFileName(f.FileName);
                    string path = Path.Combine(fullPathName, fileName);
                    string baseSW = fileName.Split('-')[0];
                    DeleteExistingSWUFiles(fullPathName, baseSW);
                    File.Copy(f.FileName, path, true);
                    f.CheckFlag = false;

                    fileNames.Append(Environment.NewLine);
                    fileNames.Append(fileName + ": ");
                    if (!File.Exists(path))
                    {
                        fileNames.Append("Failed to copy to " + fullPathName);
                        continue;
                    }

                    if (fileName.ToUpper().StartsWith("S33492"))
                    {
                        updateMessage = "PipeFab UI";
                    }
                    else if (fileName.ToUpper().StartsWith("S33495"))
                    {
                        updateMessage = "PipeFab remote UI";
                    }
                    else if (fileName.ToUpper().StartsWith("S33764"))
                    {
                        updateMessage = "300C UI";
                    }
                    fileNames.Append(updateMessage);
                }
            }
            PrivitixLogger.Info("Updating " + updateMessage, fileNames.ToString());
            fileList = fileNames.ToString();
            return true;
        }

        /// <summary>
        /// Errors such as a missing folder are logged and swallowed; the copy is attempted
        /// regardless.
        /// </summary>
        private void DeleteExistingSWUFiles(string path, string baseSW)
        {
            try
            {
                // The pattern matches any file whose name starts with baseSW, whatever follows.
                string[] files = Directory.EnumerateFiles(path, baseSW + "*").ToArray();
                foreach (string file in files)
                {
                    File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                PrivitixLogger.Error("Updating Module", ex.Message);
            }
        }


        /// <summary>
        /// Prepare vital objects to reset the system for module update
        /// Prepare firmware list for update
        /// </summary>
        /// <returns>true on success, otherwise false</returns>
        private bool PrepareModuleForUpdate()
        {
            // Runs in Preparing after the pre-init attributes. The firmware list is arranged
            // before PrepareFirmwares sets the transport flags. A controller installing a custom
            // weld set first backs up the user weld set and fails the step if the backup fails.
            // PFC and WIFI modules are moved into or out of bootstrap once per step through
            // actionTaken. A USB update not started from USB ends here with the drive copy; others
            // create the transfer manager, resolve addresses and hook the progress handler.
            if ((moduleUpdater == null) || (Module == null))
            {
                PrivitixLogger.Error("Updating Module", $"Invalid module.");
                return false;
            }
            if ((Module.ConfigRecord?.SfPage?.Firmwares == null) || (0 == Module.ConfigRecord.SfPage.Firmwares.Length))
            {
                PrivitixLogger.Warn("Updating Module", $"No configuration found for module (SSN {Module.SiliconSerialNum}).");
                return false;
            }

            Module.CheckModuleClass();
            ArrangeFirmwareFileSequence();

            StringBuilder sb = new StringBuilder("Module " + Module.ModuleInfoShortString + " update starts with objects:");
            foreach (LEALObject embeddedObject in Module.EmbeddedObjects)
            {
                sb.Append("  " + embeddedObject.ClassEnum.ToString());
            }
            PrivitixLogger.Info("Updater Module", "StartSystemModuleUpdate " + sb);

            if (Module.IsController == true)
            {
                // determine if custom weldset needs to backup out of the list of firmwares
                bool custom_weldset_found = false;
                foreach (PrivitixFirmware f in FirmwareList)
                {
                    if( f.FirmwareFileType == FirmwareFileType.WELD_SET_CUSTOM && f.InstallFile)
                    {
                        custom_weldset_found = true;
                        break;
                    }
                }
                if( custom_weldset_found == true)
                {
                    // In bootstrap the backup is skipped with a warning and the step goes on.
                    if (!moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                    {
                        BackupRestoreModel dataStorage = new BackupRestoreModel(moduleUpdater.SystemConnect);

                        if (!dataStorage.ReadWeldSets())
                        {
                            PrivitixLogger.Error("Updating Module", "Failed to read the weldsets for " + Module.SiliconSerialNum);
                            return false;
                        }

                        if (dataStorage.CanBackupWeldSetUser)
                        {
                            // Do this for sure before run another module update
                            bool backedupPrivateWeldset = dataStorage.BackupCustomWeldSet(null, null);
                            PrivitixLogger.Debug("Updating Module", "Backing up a custom weld set (" + dataStorage.WeldSetUser.FileName + ") is " + (backedupPrivateWeldset ? "successful" : "failed"));

                            if (!backedupPrivateWeldset)
                            {
                                return false;
                            }
                        }
                        else
                        {
                            PrivitixLogger.Debug("Updating Module", "There is no custom weld set to be backed up");
                        }
                    }
                    else
                    {
                        PrivitixLogger.Warn("Updating Module", "Module " + Module.SiliconSerialNum + " is in bootstrap, cannot determine if it needs backing up user weld set, continue since it asked user before");
                    }
                }
            }
            // When the PFC is not yet in true bootstrap, the attribute is written and the step is
            // failed on purpose. The retry then finds it set. An error in this block fails the step.
            if (Module.IsPFC && !actionTaken)
            {
                try
                {
                    // Without a known system controller (negative id) the module is put in
                    // bootstrap without checking; the check below repeats the request if the
                    // module still reports otherwise.
                    if ((moduleUpdater.SystemConnect == null) || (0 > moduleUpdater.SystemConnect.SystemControllerId))
                    {
                        PrivitixLogger.Error("Updating Module", "PrepareModuleForUpdate is setting the PFC to BootStrap");

                        moduleUpdater.SystemConnect?.SetModuleBootstrap(Module.ModuleId, true);
                    }

                    if ((moduleUpdater.SystemConnect != null) && !moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                    {
                        PrivitixLogger.Info("Updating Module", "PrepareModuleForUpdate is setting the PFC to BootStrap");
                        moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, true);
                    }

                    if (!moduleUpdater.SystemConnect.ReadBooleanAttribute(Module.ModuleId, Attributes.PFC.TrueBootstrap, out bool trueBootstrap))
                    {
                        PrivitixLogger.Error("Updating Module", "PrepareModuleForUpdate failed at reading TrueBootstrap, stop transferring it");
                        return false;
                    }
                    else if (!trueBootstrap)
                    {
                        PrivitixLogger.Info("Updating Module", "PrepareModuleForUpdate is setting the PFC to TrueBootStrap");
                        if (!moduleUpdater.SystemConnect.WriteBooleanAttribute(Module.ModuleId, Attributes.PFC.TrueBootstrap, true))
                        {
                            PrivitixLogger.Error("Updating Module", "PrepareModuleForUpdate failed at writing TrueBootstrap to true");
                        }
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    PrivitixLogger.Exception("Updating Module", "PrepareModuleForUpdate failed at putting the PFC into true bootstrap: ", ex);
                    return false;
                }
            }
            else if (Module.IsWIFI && !actionTaken)
            {
                // A WIFI module is taken out of bootstrap for its update; errors are ignored.
                if (moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                {
                    PrivitixLogger.Info("Updating Module", "PrepareModuleForUpdate's setting WIFI to MAIN for update");
                    try
                    {
                        moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, false);
                    }
                    catch { }
                }
            }

            // PrepareFirmwares runs after the bootstrap handling above; its weld set check may
            // stop the update here.
            PrepareFirmwares();

            // USB updates started elsewhere end here with the copy's result; the address lookup
            // and progress hookup below are skipped.
            if (usesUSB && !startedFromUSB)
            {
                return PrepareUSBDriveForUpdate();
            }

            // FTP is chosen over HTTP when both appear; with neither, fileTransferManager stays
            // unset.
            if (FirmwareList.Any(f => f.FTPTransfer))
            {
                fileTransferManager = new FTPManager(moduleUpdater.SystemConnect);
            }
            else if (FirmwareList.Any(f => f.HTTPTransfer))
            {
                fileTransferManager = new HTTPManager(moduleUpdater.SystemConnect, Module, moduleUpdater.UpdateAccess , FirmwareList.Any(f => f.HTTPProxyRequired));
            }
            UpdateFirmwareAddressAndSize();

            if (moduleUpdater.SystemConnect != null)
            {
                // Removing first keeps one subscription when Preparing runs again on a retry.
                moduleUpdater.SystemConnect.LEALConnection.OnSendFileProgress -= new LEAL.LEAL_Connection.SendFileProgressHandler(SendFileProgressHandler);
                moduleUpdater.SystemConnect.LEALConnection.OnSendFileProgress += new LEAL.LEAL_Connection.SendFileProgressHandler(SendFileProgressHandler);
            }

            return true;
        }

        /// <summary>
        /// Copy the SWU files to a USB drive selected by the user
        /// </summary>
        /// <returns>false if there is no SWU file to copy, otherwise true</returns>
        private bool PrepareUSBDriveForUpdate()
        {
            // Without any .SWU file the step is set to Finishing and false is returned.
            PrivitixFirmware sw = Module.ConfigRecord.SfPage.Firmwares.FirstOrDefault(fw => fw.FileName.ToUpper().EndsWith(".SWU"));
            if (sw == null)
            {
                UpdateStep = UpdateStepEnum.Finishing;
                return false;
            }

            // Need to prompt user to select drive
            string FullPathName = moduleUpdater.NotifyViewModelToPromptForUSBDriveLocal();

            // SkipCopyFirmwareToUSB only shows the drive prompt with an empty list, and a declined
            // or missing drive jumps to Finishing. In every case past the no-SWU check,
            // DownloadedPercentage is set to 100 and true is returned.
            if( moduleUpdater.SkipCopyFirmwareToUSB)
            {
                moduleUpdater.NotifyViewModelToPromptUSBDriveUI("");
            }
            else if (string.IsNullOrEmpty(FullPathName))
            {
                PrivitixLogger.Error("Updater Module", "Elected not to copy files to an USB");
                UpdateStep = UpdateStepEnum.Finishing;
            }
            else if (!Directory.Exists(FullPathName))
            {
                PrivitixLogger.Error("Updater Module", "Selected a USB drive which does not exist");
                UpdateStep = UpdateStepEnum.Finishing;
            }
            else
            {
                if (CopyAllSWUFilesToDrive(FullPathName, Module.ConfigRecord.SfPage.Firmwares, out string swuFileList))
                {
                    moduleUpdater.NotifyViewModelToPromptUSBDriveUI(swuFileList);
                }
            }
            DownloadedPercentage = 100;
            return true;
        }

        /// <summary>
        /// Picks the next flagged file as CurrentFile and puts the module into the mode its
        /// transfer needs. PFC modules are left alone; WIFI, FTP and HTTP updates need the module
        /// out of bootstrap; other ArcLink files set bootstrap to match UpdateInBoot, turning
        /// heartbeats off before entering it and waiting with argument 10 for the disconnect after
        /// a switch. With nothing flagged it does nothing, and CurrentFile becomes null.
        /// </summary>
        private void ExecutePreTransfer()
        {
            CurrentFile = FirmwareList.FirstOrDefault(fw => fw.CheckFlag == true);
            if (CurrentFile == null)
            {
                return;
            }
            PrivitixLogger.Info("Updating Module", $"Prepare to transfer {CurrentFile.FirmwareFileTypeString} file.");

            if (Module.IsPFC)
            {
                PrivitixLogger.Info("Updating Module", "ExecutePreTransfer does nothing for PFC board, assumed its in true bootstrap");
            }
            else if (Module.IsWIFI || usesFTP || usesHTTP)
            {
                //Module needs to be set to main for updating
                if (moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                {
                    PrivitixLogger.Info("Updating Module", "ExecutePreTransfer BootCode's setting WIFI to MAIN for update");
                    moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, false);
                }
            }
            else
            {
                PrivitixLogger.Info("Updating Module",  String.Format($"ExecutePreTransfer UpdateInBoot: {CurrentFile.UpdateInBoot}"));

                bool inBoot = moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId);

                // Disable heartbeats if ePlug update
                if (!inBoot && CurrentFile.UpdateInBoot)
                    moduleUpdater.SystemConnect.SetModuleHeartBeatEnabled(Module.ModuleId, false);

                // Set Bootstrap flag if it doesn't match what we want.
                if (inBoot != CurrentFile.UpdateInBoot)
                {
                    moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, CurrentFile.UpdateInBoot);
                    moduleUpdater.SystemConnect.WaitForSystemToDisconnect(10);
                }
            }
        }

        /// <summary>
        /// Takes the module out of transfer mode after a file that requires a reset. Single-module
        /// ArcLink updates defer this to DoneTransferring, and PFC and WIFI modules need nothing. A
        /// controller whose weld set format changed leaves bootstrap, waits five seconds and gets a
        /// full system reset. Other ArcLink modules leave bootstrap and wait for the disconnect
        /// (argument 120 for an EV charger, 10 otherwise), or have their Reset attribute written
        /// when not in bootstrap.
        /// </summary>
        private void ExecutePostTransfer()
        {
            if ((CurrentFile == null) || (!CurrentFile.RequireReset))
                return;

            if (ShouldDeferBootstrapExitToFinalValidation())
            {
                PrivitixLogger.Info("Updating Module", $"ExecutePostTransfer deferring bootstrap exit for module {Module.ModuleId} until final global validation.");
                return;
            }

            if (Module.IsPFC)
            {
                PrivitixLogger.Info("Updating Module", "ExecutePostTransfer does nothing for PFC board");
                return;
            }
            else if (Module.IsWIFI)
            {
                PrivitixLogger.Info("Updating Module", "ExecutePostTransfer does nothing for WIFI board");
                return;
            }

            if (Module.IsController && _weldSetChanged)
            {
                if (moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                {
                    PrivitixLogger.Info("Updating Module", $"ExecutePostTransfer taking module {Module.ModuleId} out of bootstrap");
                    // Release from Bootstrap and delay for reset
                    moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, false);
                    Thread.Sleep(5 * 1000);
                }
                // Resetting without checking if needed as this is never executed unless it needed a reset from ePlug.
                try
                {
                    PrivitixLogger.Info("Updating Module", "ExecutePostTransfer: Resetting the System due to weld set upgrade");
                    moduleUpdater.SystemConnect.LEALConnection.ResetSystem(15);
                }
                catch { };
                Thread.Sleep(2000);
            }
            else if (!usesFTP && !usesHTTP)
            {
                if (moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
                {
                    PrivitixLogger.Info("Updating Module", $"ExecutePostTransfer taking module {Module.ModuleId} out of bootstrap");
                    // Release from Bootstrap, but no restart
                    moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, false);

                    // EV Charger needs extra time
                    if (moduleUpdater.IsEVCharger)
                        moduleUpdater.SystemConnect.WaitForSystemToDisconnect(120);
                    else
                        moduleUpdater.SystemConnect.WaitForSystemToDisconnect(10);
                }
                else
                {
                    PrivitixLogger.Info("Updating Module", $"ExecutePostTransfer resetting module {Module.ModuleId}");
                    moduleUpdater.SystemConnect.WriteBooleanAttribute(Module.ModuleId, Attributes.General.Reset, true);
                }
            }
        }

        /// <summary>
        /// Final hand-off after all files: a WIFI module updated over ArcLink with files gets its
        /// program image set and nothing else; otherwise, unless deferred, a module still in
        /// bootstrap is released.
        /// </summary>
        private void FinishFirmwareTransfer()
        {
            if (Module.IsWIFI)
            {
                if ((Module.ConfigRecord?.SfPage?.Firmwares.Length > 0) && !usesFTP && !usesHTTP)
                {
                    PrivitixLogger.Debug("Updating Module", "FinishFirmwareTransfer setting WIFI's ProgramImage");
                    moduleUpdater.SystemConnect.SetProgramImage(Module.ModuleId);
                    return;
                }
            }

            if (ShouldDeferBootstrapExitToFinalValidation())
            {
                PrivitixLogger.Info("Updating Module", $"FinishFirmwareTransfer deferring bootstrap exit for module {Module.ModuleId} until final global validation.");
                return;
            }

            if (moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId))
            {
                PrivitixLogger.Debug("Updating Module", "FinishFirmwareTransfer taking module out of bootstrap");
                moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, false);
            }
        }

        /// <summary>
        /// The bootstrap exit is deferred when a single module is updated over ArcLink
        /// </summary>
        private bool ShouldDeferBootstrapExitToFinalValidation()
        {
            // EV chargers, FTP and HTTP never defer; otherwise deferral needs exactly one module
            // in the updater's list, and a null list counts as zero modules. DoneTransferring then
            // performs the exit before initialization and validation.
            if ((moduleUpdater == null) || moduleUpdater.IsEVCharger || usesFTP || usesHTTP)
            {
                return false;
            }

            return (moduleUpdater.SystemModuleList?.Count ?? 0) == 1;
        }

        /// <summary>
        /// Wait for the module to come back online and map
        /// </summary>
        /// <returns>true if the module comes back online otherwise false</returns>
        public bool WaitForModuleBackOnline()
        {
            // Polls once a second until the updater reports the module mapped, the wait runs out
            // or the cancel token fires. The wait is the current file's TimeOut in seconds when
            // set, else maxRebootWaitMiliSeconds with a 60000 ms floor, so a 30-second reboot
            // limit still waits 60. For ArcLink files each pass ticks the wait bar, and
            // UpdateWaitingProgress can throw a cancel, stop or timeout out of this method. A
            // failed wait sets failedRetries to maxRetries, so a failing step goes straight to the
            // retry prompt.
            bool bSuccess = false;

            if ((CurrentFile != null) && (CurrentFile.TimeOut != 0))
            {
                PrivitixLogger.Debug("Updating Module", $"WaitForModuleBackOnline, Current File Timeout(s): {CurrentFile?.TimeOut}");
            }

            long timeoutMs = (CurrentFile != null) && (CurrentFile.TimeOut > 0U) ? CurrentFile.TimeOut * 1000 : Math.Max(maxRebootWaitMiliSeconds, 60000);

            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Restart();
            bool bFirstWait = true;

            PrivitixLogger.Info("Updating Module", $"WaitForModuleBackOnline: START. ModuleId={Module.ModuleId}, SSN={Module.SiliconSerialNum}, timeout={timeoutMs / 1000}s");

            while (stopWatch.ElapsedMilliseconds < timeoutMs)
            {
                try
                {
                    if (cancelProcessTokenSource != null)
                    {
                        if (cancelProcessTokenSource.Token.IsCancellationRequested)
                        {
                            UpdateProgressStatus = SystemUpdateStatus.Cancelled;
                            PrivitixLogger.Warn("Updating Module", "WaitForModuleBackOnline: Cancelled by token");
                            break;
                        }
                    }
                    if (moduleUpdater.IsModuleMapped(Module))
                    {
                        bSuccess = true;
                        PrivitixLogger.Info("Updating Module", $"WaitForModuleBackOnline: Module mapped after {stopWatch.ElapsedMilliseconds}ms");
                        break;
                    }
                }
                catch (ModuleUpdaterUserCancelException ex)
                {
                    PrivitixLogger.Exception("Updating Module", "WaitForModuleBackOnline exception - ModuleUpdaterUserCancelException: ", ex);
                    break;
                }
                catch (ModuleUpdaterSystemStopException ex)
                {
                    PrivitixLogger.Exception("Updating Module", "WaitForModuleBackOnline exception- ModuleUpdaterSystemStopException: ", ex);
                    break;
                }
                catch (Exception ex)
                {
                    PrivitixLogger.Exception("Updating Module", "WaitForModuleBackOnline caused an exception: ", ex);
                }

                if (CurrentFile == null || (CurrentFile != null && !CurrentFile.FTPTransfer && !CurrentFile.HTTPTransfer))
                {
                    UpdateWaitingProgress(++WaitingProgress);
                }

                if (bFirstWait)
                {
                    PrivitixLogger.Info("Updating Module", $"WaitForModuleBackOnline: Waiting for module to remap, up to ({timeoutMs / 1000} seconds).");
                    bFirstWait = false;
                }

                Thread.Sleep(1000);
            }

            stopWatch.Stop();

            if (!bFirstWait)
            {
                PrivitixLogger.Debug("Updating Module", "WaitForModuleBackOnline: Module is " + (bSuccess ? "mapped" : "not mapped"));
            }

            if (!bSuccess)
            {
                bool connected = moduleUpdater.SystemConnect.LEALConnection?.Connected ?? false;
                string address = moduleUpdater.SystemConnect.LEALConnection?.Address;
                PrivitixLogger.Error("Updating Module", $"WaitForModuleBackOnline: TIMEOUT. Module NOT mapped after {stopWatch.ElapsedMilliseconds}ms. Connected={connected}, Address={address}");
            }

            // Cleared on every path that reaches here, mapped or not.
            moduleUpdater.SystemConnect.MappingInProgress = false;

            if (!bSuccess)
            {
                failedRetries = maxRetries;
            }

            return bSuccess;
        }

        // Needs to return FALSE to stop the process
        private bool SendFileProgressHandler(double percent)
        {
            // Hooked to both the ArcLink progress event and the FTP/HTTP manager's progress event.
            // A Cancelled status records the reached percent and throws the user-cancel exception,
            // and Stopped throws the stop exception; TransferToTargetModuleAsync has catch clauses
            // for both. Otherwise the percent is truncated, 42.9 to 42, and published only when it
            // changed.
            if (UpdateProgressStatus == SystemUpdateStatus.Cancelled)
            {
                CurrentFile.KeepCount = (int)percent;
                CurrentFile.FirmwareInfo.SetKeepCount((int)percent);
                DownloadedPercentage = CurrentFile.KeepCount;
                throw new ModuleUpdaterUserCancelException();
            }
            else if (UpdateProgressStatus == SystemUpdateStatus.Stopped)
            {
                throw new ModuleUpdaterSystemStopException();
            }

            if ((CurrentFile != null) && (CurrentFile.KeepCount != (int)percent))
            {
                CurrentFile.KeepCount = (int)percent;
                CurrentFile.FirmwareInfo.SetKeepCount((int)percent);
                DownloadedPercentage = CurrentFile.KeepCount;
            }

            return true;
        }

#endregion

        #region Observable properties
        /// <summary>
        /// Counts every file in the list, sent or not.
        /// </summary>
        public int TotalFilesToDownload => FirmwareList?.Length ?? 0;
        public bool StepMode { get; set; } = false;

        /// <summary>
        /// Set to true by HandleUpdateStepAsync in step mode and back to false by ProceedWithStep;
        /// each change is logged and notified.
        /// </summary>
        public bool WaitOnStep
        {
            get => this.waitOnStep;
            set
            {
                if (this.waitOnStep != value)
                {
                    this.waitOnStep = value;
                     PrivitixLogger.Debug("UpdatingModule", $"Set Property WaitOnStep = {this.waitOnStep}");
                     RaisePropertyChanged("WaitOnStep");
                }
            }
        }
        #endregion

        /// <summary>
        ///  Should be called by SystemModule; State machine that operates the overall update process
        /// </summary>
        /// <returns></returns>
        private async Task<bool> HandleUpdateStepAsync()
        {
            // Runs the work of the current step once and returns whether it succeeded; Update
            // retries on false. It first checks cancellation and the link, waits for the module to
            // be mapped unless the step's action already ran, and in step mode holds until
            // ProceedWithStep or a cancel. actionComplete marks a failure whose action must run
            // again; at the end actionTaken becomes its inverse, so a completed action is not
            // repeated on retry. An exception returns false and leaves actionTaken unchanged.
            bool success = true;
            bool actionComplete = false;

            UpdateStepEnum updateStep = UpdateStep;

            try
            {
                if (!StepConditionsAreValid(updateStep))
                {
                    return false;
                }

                PrivitixLogger.Debug("Verify module is ready to go ...");
                
                // Offline with the action not yet taken fails the step; once the action has run,
                // the step goes on and its own waits decide.
                if (!WaitForModuleBackOnline() && !actionTaken)
                {
                    PrivitixLogger.Error("Updating Module", $"Module {Module.SiliconSerialNum} is not on line at step {updateStep}");
                    return false;
                }

                if (moduleUpdater.StepMode)
                {
                    WaitOnStep = true;

                    // Polls once a second; a cancel ends the hold, and the step still runs
                    // afterwards.
                    while (WaitOnStep)
                    {
                        await Task.Delay(1000);
                        if (cancelProcessTokenSource.Token.IsCancellationRequested)
                        {
                            break;
                        }
                    }
                }

                PrivitixLogger.Debug(string.Format("Perform update step {0}...", updateStep));

                switch (updateStep)
                {
                    case UpdateStepEnum.Preparing:
                        // Pre-init attributes come first, since their writes may reset the
                        // connection; the object list is then refreshed and PrepareModuleForUpdate
                        // runs on the fresh list.
                        success = await TryInitPreEEAttributesAsync();
                        if (success)
                        {
                            List<LEALObject> embeddedObjects = moduleUpdater.SystemConnect.GetSSNObjectList(Module.SiliconSerialNum);
                            if ((embeddedObjects == null) || (embeddedObjects.Count == 0))
                            {
                                PrivitixLogger.Error("Updating Module", $"Failed to refresh object list for module {Module.SiliconSerialNum} before preparing update.");
                                success = false;
                                break;
                            }

                            Module.SetEmbeddedObjects(embeddedObjects);
                            success = PrepareModuleForUpdate();
                        }
                        else
                        {
                            // A failed pre-init leaves actionTaken false at the end, so the retry
                            // applies the attributes again.
                            actionComplete = true;
                        }
                        break;
                    case UpdateStepEnum.PreTransferringBootCode:
                        if (!actionTaken)
                        {
                            ExecutePreTransfer();
                        }
                        // Waits for the module to remap after a bootstrap switch, then fills the
                        // wait bar.
                        success = WaitForModuleBackOnline();
                        UpdateWaitingProgress(100);
                        UpdateStepCompleted?.Invoke(this, updateStep);
                        break;
                    case UpdateStepEnum.TransferringBootCode:
                        // With nothing flagged there is no file, and the step passes without a
                        // transfer.
                        if (CurrentFile == null)
                        {
                            break;
                        }
                        success = await TransferFirmwareFileAsync();
                        break;
                    case UpdateStepEnum.PostTransferringBootCode:
                        if (!actionTaken)
                        {
                            ExecutePostTransfer();
                        }

                        success = WaitForModuleBackOnline();

                        if (!success) { break; }

                        // We have to explicitly disable heartbeats because of what the logic does when 
                        // moduleUpdater.StepMode == true
                        moduleUpdater.SystemConnect.SetModuleHeartBeatEnabled(Module.ModuleId, false);
                        UpdateWaitingProgress(100);
                        // Clearing CurrentFile makes later waits use the default reboot limit
                        // instead of this file's TimeOut; flash addresses and sizes are then
                        // looked up again with the new boot code running.
                        CurrentFile = null;
                        success = UpdateFirmwareAddressAndSize();
                        UpdateStepCompleted?.Invoke(this, updateStep);
                        break;
                    case UpdateStepEnum.PreTransferring:
                        if (!actionTaken)
                        {
                            ExecutePreTransfer();
                        }

                        success = WaitForModuleBackOnline();

                        if (!success) { break; }

                        UpdateWaitingProgress(100);
                        UpdateStepCompleted?.Invoke(this, updateStep);
                        break;
                    case UpdateStepEnum.Transferring:
                        if (CurrentFile == null)
                        {
                            break;
                        }
                        success = await TransferFirmwareFileAsync();
                        break;
                    case UpdateStepEnum.PostTransferring:
                        if (!actionTaken)
                        {
                            ExecutePostTransfer();
                        }

                        // Need to skip this call if we are using FTP or HTTP transfer, this was resulting
                        // in a 15 second delay post update
                        if (!usesFTP && !usesHTTP && CurrentFile.RequireReset)
                        {
                            success = WaitForModuleBackOnline();
                        }

                        if (!success) { break; }

                        UpdateWaitingProgress(100);
                        // Dropping CurrentFile lets the next PreTransferring pick the next flagged
                        // file.
                        CurrentFile = null;
                        UpdateStepCompleted?.Invoke(this, updateStep);
                        break;
                    case UpdateStepEnum.DoneTransferring:
                        // Releases the module from transfer mode, waits for it to remap, tries one
                        // connection reset and remap when that fails, and performs a deferred
                        // bootstrap exit now. The step passes only with the module online and out
                        // of bootstrap; a failure records its reason with the updater.
                        PrivitixLogger.Info("Updating Module", $"DoneTransferring: Starting final remap/validation for module {Module.ModuleId} ({Module.SiliconSerialNum})");

                        if (!actionTaken)
                        {
                            FinishFirmwareTransfer();
                        }

                        // EV Charger updates can take quite a while.
                        if (moduleUpdater.IsEVCharger && (Module.ConfigRecord?.SfPage?.Firmwares.Length > 0))
                        {
                            PrivitixLogger.Debug("Updating Module", "DoneTransferring: EV charger detected, waiting for disconnect (150s max)");
                            moduleUpdater.SystemConnect.WaitForSystemToDisconnect(150);
                        }

                        PrivitixLogger.Debug("Updating Module", "DoneTransferring: Waiting for module back online...");
                        bool online = WaitForModuleBackOnline();
                        PrivitixLogger.Info("Updating Module", $"DoneTransferring: WaitForModuleBackOnline result={online}");
                        // Bootstrap is read only when online; offline counts as not in boot and
                        // fails on the online test.
                        bool inBoot = online && moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId);
                        PrivitixLogger.Info("Updating Module", $"DoneTransferring: Initial state: online={online}, inboot={inBoot}");

                        if (!online)
                        {
                            PrivitixLogger.Warn("Updating Module", "DoneTransferring remap failed; attempting bounded reconnect/remap recovery.");
                            bool connectedBefore = moduleUpdater.SystemConnect.LEALConnection?.Connected ?? false;
                            string addressBefore = moduleUpdater.SystemConnect.LEALConnection?.Address;
                            PrivitixLogger.Debug("Updating Module", $"DoneTransferring recovery: connectedBefore={connectedBefore}, addressBefore={addressBefore}");

                            moduleUpdater.SystemConnect.ResetConnection();
                            // A cancel during this delay throws, and the step ends through the
                            // exception handler with false.
                            await Task.Delay(750, cancelProcessTokenSource.Token);

                            bool connectedAfter = moduleUpdater.SystemConnect.LEALConnection?.Connected ?? false;
                            string addressAfter = moduleUpdater.SystemConnect.LEALConnection?.Address;
                            PrivitixLogger.Debug("Updating Module", $"DoneTransferring recovery: After reset: connected={connectedAfter}, address={addressAfter}");

                            moduleUpdater.SystemConnect.WaitForSystemConnectedAndBusAvailable(10, false);
                            bool busAvailable = moduleUpdater.SystemConnect.BusAvailable;
                            PrivitixLogger.Debug("Updating Module", $"DoneTransferring recovery: After bus wait (10s): busAvailable={busAvailable}");

                            online = WaitForModuleBackOnline();
                            inBoot = online && moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId);
                            PrivitixLogger.Info("Updating Module", $"DoneTransferring recovery: Retry result: online={online}, inboot={inBoot}");
                        }

                        if (!online)
                        {
                            bool connectedFinal = moduleUpdater.SystemConnect.LEALConnection?.Connected ?? false;
                            string addressFinal = moduleUpdater.SystemConnect.LEALConnection?.Address;
                            PrivitixLogger.Error("Updating Module", $"DoneTransferring FAILED: Module did not remap. Final state: connected={connectedFinal}, address={addressFinal}, busAvailable={moduleUpdater.SystemConnect.BusAvailable}");
                            moduleUpdater.SetLastFailureReason($"Module {Module.ModuleInfoShortString} did not remap/respond after transfer completion (step {updateStep}).");
                        }
                        else if (inBoot)
                        {
                            if (ShouldDeferBootstrapExitToFinalValidation())
                            {
                                PrivitixLogger.Info("Updating Module", $"DoneTransferring: Deferred bootstrap exit is now required before EEInitializing/Validating for module {Module.ModuleId}.");
                                // The exit deferred by ExecutePostTransfer and
                                // FinishFirmwareTransfer happens here, followed by another remap
                                // wait.
                                moduleUpdater.SystemConnect.SetModuleBootstrap(Module.ModuleId, false);
                                online = WaitForModuleBackOnline();
                                inBoot = online && moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId);
                                PrivitixLogger.Info("Updating Module", $"DoneTransferring: Post-exit state before EEInitializing/Validating: online={online}, inboot={inBoot}");

                                if (!online || inBoot)
                                {
                                    PrivitixLogger.Error("Updating Module", $"DoneTransferring FAILED: Unable to bring module out of bootstrap before validation. ModuleId={Module.ModuleId}");
                                    moduleUpdater.SetLastFailureReason($"Module {Module.ModuleInfoShortString} did not come out of bootstrap before EEInitializing/Validating (step {updateStep}).");
                                }
                            }
                            else
                            {
                                PrivitixLogger.Error("Updating Module", $"DoneTransferring FAILED: Module remained in bootstrap. ModuleId={Module.ModuleId}");
                                moduleUpdater.SetLastFailureReason($"Module {Module.ModuleInfoShortString} remained in bootstrap after transfer completion (step {updateStep}).");
                                UpdateWaitingProgress(++WaitingProgress);
                            }
                        }
                        else
                        {
                            PrivitixLogger.Info("Updating Module", "DoneTransferring SUCCESS: Module online and out of bootstrap.");
                        }

                        success = online && !inBoot;
                        break;
                    case UpdateStepEnum.EEInitializing:
                        // Refreshes the object list first; attributes are written once per step,
                        // then the module must be mapped and, unless the exit is deferred, out of
                        // bootstrap. Factory updates of controllers other than EV chargers also
                        // set license attributes.
                        success = moduleUpdater.SystemConnect.UpdateSSNObjectList(Module);
                        if (success)
                        {
                            if (!actionTaken && !(await InitEEAttributes()))
                            {
                                success = false;
                            }
                        }
                        else
                        {
                            actionComplete = true;
                        }

                        if (success)
                        {
                            success = WaitForModuleBackOnline();
                        }
                        else
                        {
                            actionComplete = true;
                        }

                        if (success)
                        {
                            bool stillInBoot = moduleUpdater.SystemConnect.ModuleInBootstrap(Module.ModuleId);
                            if (stillInBoot && ShouldDeferBootstrapExitToFinalValidation())
                            {
                                PrivitixLogger.Info("Updating Module", $"EEInitializing: Module {Module.ModuleId} still in bootstrap by design; deferring bootstrap exit until final global validation.");
                                success = true;
                            }
                            else
                            {
                                success = !stillInBoot;
                            }
                        }

                        if (success)
                        {
                            if ((moduleUpdater.UpdateAccess == TorreNixAccess.Factory) && (Module.IsController && !moduleUpdater.SystemConnect.IsEVCharger()))
                            {
                                success = TryInitializeLicenseKey();
                            }
                        }

                        if (!success) { break; }

                        UpdateWaitingProgress(100);
                        UpdateStepCompleted?.Invoke(this, updateStep);
                        break;
                    case UpdateStepEnum.Validating:
                        // Without validation records the step passes on the refreshed object list
                        // alone.
                        success = moduleUpdater.SystemConnect.UpdateSSNObjectList(Module);

                        if (success && ValidationRequired())
                        {
                            success = await ValidateUpdate(Module.ConfigRecord.Validate.ConfigSet);
                        }
                        else
                        {
                            actionComplete = true;
                        }

                        if (!success) { break; }

                        UpdateWaitingProgress(100);
                        UpdateStepCompleted?.Invoke(this, updateStep);
                        break;
                    case UpdateStepEnum.Finishing:
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception("Updating Module", "HandleUpdateStep failed due to exception: ", ex);
                return false;
            }

            actionTaken = !actionComplete;
            return success;
        }

        /// <summary>
        /// A Cancelled status marks the action as taken and fails the step; FTP and HTTP files fail
        /// without an ArcLink link; a USB update reaching Validating with the link down reconnects,
        /// waiting with argument 60.
        /// </summary>
        private bool StepConditionsAreValid(UpdateStepEnum updateStep)
        {
            // returns false when the updater is in the process of being cancelled
            if (UpdateProgressStatus == SystemUpdateStatus.Cancelled)
            {
                actionTaken = true;
                return false;
            }

            // returns false if ArcLink is not connected while a file is transferred over FTP or HTTP
            if (!moduleUpdater.SystemConnect.LEALConnection.Connected && CurrentFile != null)
            {
                if (CurrentFile.FTPTransfer || CurrentFile.HTTPTransfer)
                    return false;
            }

            // reconnect when validating a USB update and ArcLink is disconnected
            if ( (usesUSB) && (updateStep == UpdateStepEnum.Validating) && !moduleUpdater.SystemConnect.LEALConnection.Connected)
            {
                PrivitixLogger.Info("Updating Module", "HandleUpdateProcess: Reset Connection after Pipefab/300CGUI update");
                moduleUpdater.SystemConnect.ResetConnection();
                Thread.Sleep(1000);
                moduleUpdater.SystemConnect.WaitForSystemConnectedAndBusAvailable(60, false);
            }

            return true;
        }

        /// <summary>
        /// Releases the step-mode hold in HandleUpdateStepAsync.
        /// </summary>
        public void ProceedWithStep()
        {
            WaitOnStep = false;
        }
    }
}
