/*
 * Backs up and restores the user weld set on a weld controller reached through a shared
 * SystemConnectModel. A backup reads the weld set's bytes from controller memory at its address
 * and size, writes them to a file, and compares the stored checksum with one computed from that
 * file. A restore picks the user weld set slot, or the standard weld set slot when the controller
 * reports no user slot address, and reads the file's header. It skips files whose name and
 * checksum already match, and otherwise downloads the file while the sequencer is in bootstrap
 * mode. Progress events from the connection reach the caller through the one _progress field, and
 * the connection's property changes are re-raised here until Close detaches them.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using DraveTec.BaseClasses;
using DraveTec;
using SydeRen;
using LEAL;
using LEAL.ArcLink;

namespace TorreNix.UpdaterModels
{
    public class BackupRestoreModel : ModelBase
    {
        SystemConnectModel systemConnect;
        bool autoBackup;
        const int _oneSecond = 1000;
        /// <summary>
        /// Created in the constructor. Backup holds it for the whole memory read and file check,
        /// restore holds it only for the final in-memory update, and Close holds it while it
        /// detaches the connection.
        /// </summary>
        object backupRestoreLock;
        /// <summary>
        /// Holds the reporter of whichever operation set it most recently; ProgressCallback reports
        /// to it for both memory-read and file-send events.
        /// </summary>
        private IProgress<double> _progress;
        /// <summary>
        /// Null when the connection or its weld controller is missing, and always null after Close.
        /// </summary>
        public PrivitixWeldSet WeldSetUser { get { return systemConnect?.SystemWeldController?.ActualWeldSetUser; } }
        /// <summary>
        /// Gives an empty string instead of null for a missing weld set or name, so callers can
        /// concatenate or combine it without a null check.
        /// </summary>
        private string WeldSetFirmwareName(PrivitixWeldSet weldSet)
        {
            if (weldSet != null && !string.IsNullOrEmpty(weldSet.FirmwareName)) return weldSet.FirmwareName;
            return string.Empty;
        }
        public string BackupRestoreDir { get; set; }
        public string BackupUserWeldSetName { get { if (WeldSetUser != null) return WeldSetFirmwareName(WeldSetUser); return string.Empty; } }
        public string RestoreFirmwareName { get; set; }
        /// <summary>
        /// A firmware name is required as well, because the default backup file name is built from
        /// it.
        /// </summary>
        public bool CanBackupWeldSetUser { get { return (WeldSetUser != null && !string.IsNullOrEmpty(BackupUserWeldSetName)); } }
        public bool CanRestoreWeldSetUser{ get { return (WeldSetUser != null); } }
        /// <summary>
        /// Nulling the connection under the lock makes any later backup or restore fail its null
        /// check instead of using a closed connection; its changes are no longer forwarded.
        /// </summary>
        public void Close()
        {
            lock (backupRestoreLock)
            {
                if (systemConnect != null) systemConnect.PropertyChanged -= HandlePropertyChanged;
                systemConnect = null;
            }
        }
        /// <summary>
        /// Without a controller, each get returns a new empty collection, so anything added to it
        /// is lost.
        /// </summary>
        public ObservableCollection<PrivitixWeldSetInfo> WeldSetInfos
        {
            get { if (systemConnect?.SystemWeldController != null) return systemConnect.SystemWeldController.WeldSetInfos; return new ObservableCollection<PrivitixWeldSetInfo>(); }
        }
        public ObservableCollection<PrivitixWeldSetInfo> WeldSetFileInfos
        {
            get { if (systemConnect?.SystemWeldController != null) return systemConnect.SystemWeldController.WeldSetFileInfos; return new ObservableCollection<PrivitixWeldSetInfo>(); }
        }
        /// <summary>
        /// sysConnect must not be null, because the last step subscribes to its PropertyChanged
        /// event.
        /// </summary>
        public BackupRestoreModel(SystemConnectModel sysConnect)
        {
            BackupRestoreDir = SetBackupRestoreDir();
            RestoreFirmwareName = string.Empty;
            systemConnect = sysConnect;
            autoBackup = SetAutoBackup();
            backupRestoreLock = new object();
            systemConnect.PropertyChanged += HandlePropertyChanged;
        }

        /// <summary>
        /// Looks for the configured SystemUpdateBackUpLocation parameter first, then falls back to
        /// a "Backups" folder beside the entry assembly, and creates the folder if it is missing.
        /// Each failure is logged and gives an empty string, which then becomes BackupRestoreDir.
        /// </summary>
        string SetBackupRestoreDir()
        {
            string backupLocation = string.Empty;
            if (string.IsNullOrEmpty(backupLocation)) { backupLocation = PrivitixWeldCommonParams.DefaultStrParms["SystemUpdateBackUpLocation"]; }
            if (string.IsNullOrEmpty(backupLocation) && Assembly.GetEntryAssembly() != null)
            {
                string exePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                if (!string.IsNullOrEmpty(exePath)) backupLocation = Path.Combine(exePath, "Backups");
            }
            if (string.IsNullOrEmpty(backupLocation))
            {
                PrivitixLogger.Error("WeldSet BackupRestore", "Failed to find or set the backup and restore directory");
                return backupLocation = string.Empty;
            }
            // An exception from CreateDirectory is not caught here, so it leaves the constructor.
            if (!Directory.Exists(backupLocation)) Directory.CreateDirectory(backupLocation);
            if (!Directory.Exists(backupLocation))
            {
                PrivitixLogger.Error("WeldSet BackupRestore", "Failed to create the backup and restore directory");
                return backupLocation = string.Empty;
            }
            return backupLocation;
        }

        bool SetAutoBackup()
        {
            string registryEnableKey = PrivitixWeldCommonParams.DefaultStrParms["SystemUpdateRegistryEnablerKey"];
            // An empty parameter also counts as enabled. For example, "true" upper-cases to "TRUE"
            // and enables it, while "yes" or "F" disable it.
            return (string.IsNullOrEmpty(registryEnableKey) || registryEnableKey.ToUpper() == "T" || registryEnableKey.ToUpper() == "TRUE");
        }

        /// <summary>
        /// Re-raises every connection property name unchanged, so bindings on this model also see
        /// the connection's changes.
        /// </summary>
        void HandlePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RaisePropertyChanged(e.PropertyName);
        }

        #region BackupRestore
        /// <summary>
        /// Gives false without a controller; otherwise it gives whatever the controller's own read
        /// returns.
        /// </summary>
        public bool ReadWeldSets() { return (systemConnect?.SystemWeldController != null && systemConnect.SystemWeldController.ReadWeldSets(systemConnect)); }

        /// <summary>
        /// Reads exactly size bytes at weldSet.Address from the controller module and writes them
        /// to backupToFileName, replacing any existing file. The checksum parameter is not read
        /// here; the caller checks it afterwards.
        /// </summary>
        bool SaveWeldSetToFile(PrivitixWeldSet weldSet, uint size, uint checksum, string backupToFileName, IProgress<double> progress = null)
        {
            if (systemConnect?.SystemWeldController == null) { PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "SaveWeldSetToFile failed to verify the connection or its weld controller."); return false; }
            if (string.IsNullOrEmpty(backupToFileName)) { PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "SaveWeldSetToFile failed due to the empty target file name."); return false; }
            if (weldSet == null || string.IsNullOrEmpty(weldSet.FileName)) { PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "SaveWeldSetToFile failed due to null weldset or null welset file name."); return false; }
            try
            {
                if (systemConnect.SystemSequencerId < 0 || systemConnect.SystemControllerId < 0) { PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "SaveWeldSetToFile failed to find the weld controller."); return false; }
                _progress = progress;
                // The progress handler is removed again on the failed-read, exception and success
                // paths, so it stays attached only while the memory read runs.
                systemConnect.LEALConnection.OnReadMemoryProgress += ProgressCallback;
                byte[] headerBytes;
                // The length test also rejects a read that reports success but returns a different
                // number of bytes than requested.
                if (!systemConnect.ReadMemory(systemConnect.SystemControllerId, weldSet.Address, size, out headerBytes) || headerBytes.Length != size)
                { PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "SaveWeldSetToFile read the weld set header bytes returned different size than the length in header"); systemConnect.LEALConnection.OnReadMemoryProgress -= ProgressCallback; return false; }
                systemConnect.LEALConnection.OnReadMemoryProgress -= ProgressCallback;
                if (File.Exists(backupToFileName))
                { File.Delete(backupToFileName); PrivitixLogger.Info("WeldSet BackupRestore", ("SaveWeldSetToFile deleted the existing file named as " + backupToFileName)); }
                using (FileStream fs = new FileStream(backupToFileName, FileMode.Create, FileAccess.Write))
                { fs.Write(headerBytes, 0, (int)size); }
            }
            catch (Exception e)
            {
                PrivitixLogger.Exception("WeldSet BackupRestore", "SaveWeldSetToFile the weld set caused an exception: ", e);
                // The handler is removed again here, so an exception during the read or the file
                // write does not leave it attached.
                if (systemConnect?.LEALConnection != null) systemConnect.LEALConnection.OnReadMemoryProgress -= ProgressCallback;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Always answers true to the connection's event. When no reporter is set, nothing is
        /// reported.
        /// </summary>
        private bool ProgressCallback(double percentComplete)
        {
            _progress?.Report(percentComplete); 
            return true;
        }
        /// <summary>
        /// Requires the file length to equal size exactly. It then sums the bytes from startIndex
        /// up to size-1 in a uint, which wraps around past its maximum. For example, bytes
        /// {1,2,3,4} with startIndex 1 and size 4 give 2+3+4 = 9, which must equal checksum.
        /// </summary>
        bool ValidateWeldSetFile (string fileName, uint startIndex, uint size, uint checksum)
        {
            try
            {
                if (!File.Exists(fileName) || size != new FileInfo(fileName).Length)
                { PrivitixLogger.Error("WeldSet BackupRestore", "The validated file either does not exist or is too short"); return false; }
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                {
                    byte[] data = new BinaryReader(fs).ReadBytes((int)size);
                    if (data == null || data.Length < size) { PrivitixLogger.Error("WeldSet BackupRestore", "Failed at reading out the validating file"); return false; }
                    uint swAdded = 0;
                    for (int i = (int)startIndex; i < size; i++) { swAdded += data[i]; }
                    if ((swAdded) != checksum) { PrivitixLogger.Error("WeldSet BackupRestore", "Validating file failed due to the checksum error"); return false; }
                }
            }
            catch (Exception e) { PrivitixLogger.Exception("WeldSet BackupRestore", "Validating the weld set file caused an exception: ", e); return false; }
            return true;
        }

        /// <summary>
        /// With no file name given, the file goes to BackupRestoreDir under the weld set's firmware
        /// name. Success needs three things: a successful memory read and write, an existing file,
        /// and a checksum computed from that file equal to the weld set's stored checksum.
        /// </summary>
        public bool BackupCustomWeldSet(string backupFileName = null, IProgress<double> progress = null)
        {
            if (systemConnect?.SystemWeldController?.ActualWeldSetUser == null)
            { PrivitixLogger.Error("WeldSet BackupRestore", "Backup weldset does not have the custom weld set to back up from"); return false; }
            PrivitixWeldSet userWS = systemConnect.SystemWeldController.ActualWeldSetUser;
            // A size and checksum of zero is treated as an empty slot. It returns true, so callers
            // count it as a successful backup.
            if (userWS.Size == 0 && userWS.Checksum == 0)
            { PrivitixLogger.Error("WeldSet BackupRestore", "Backup weldset has the zero in size and in checksom"); return true; }
            lock (backupRestoreLock)
            {
                if (string.IsNullOrEmpty(backupFileName)) backupFileName = Path.Combine(BackupRestoreDir, WeldSetFirmwareName(userWS));
                PrivitixLogger.Info("WeldSet BackupRestore", ("Saving weldset (size:" + userWS.Size + " address: " + userWS.Address + ") to " + backupFileName));
                if (!SaveWeldSetToFile(userWS, userWS.Size, userWS.Checksum, backupFileName, progress))
                { PrivitixLogger.Error("WeldSet BackupRestore", "Custome weld set failed to be backed up to file, stop"); return false; }
                if (!File.Exists(backupFileName)) { PrivitixLogger.Error("WeldSet BackupRestore", "Custome weld set was not saved properly, stop"); return false; }
                if (userWS.Checksum != userWS.CalculateChecksum(backupFileName)) { PrivitixLogger.Error("WeldSet BackupRestore", "Custome weld set backup failed checksum, stop"); return false; }
            }
            return true;
        }

        /// <summary>
        /// Requests bootstrap on the sequencer, waits 3 s, then polls once a second until the
        /// system is connected and the module reports bootstrap. It then downloads the file, clears
        /// bootstrap, and polls until the module leaves bootstrap. The stopwatch is stopped during
        /// the download and resumed afterwards rather than reset, so both waits together share one
        /// timeout budget.
        /// </summary>
        private bool DownloadWeldSetFile(PrivitixWeldSet weldSet, string restoreFileName, IProgress<double> progress = null)
        {
            if (systemConnect?.SystemWeldController == null) { PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "DownloadWeldSetFile failed to verify the connection or its weld controller."); return false; }
            if (string.IsNullOrEmpty(restoreFileName) || !File.Exists(restoreFileName)) { PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "DownloadWeldSetFile the file name is empty or the file does not exist."); return false; }
            PrivitixFirmware fw = new PrivitixFirmware(restoreFileName, weldSet.FirmwareFileType, weldSet.Address);
            fw.SetSize(weldSet.Size);
            // The parameter is in seconds; without it the timeout is 180 s, which becomes 180000
            // ms on the next line.
            int timeoutMs = PrivitixWeldCommonParams.DefaultIntParms.ContainsKey("SystemUpdateRebootMaxSeconds") ? PrivitixWeldCommonParams.DefaultIntParms["SystemUpdateRebootMaxSeconds"] : 180;
            timeoutMs *= _oneSecond;
            Stopwatch stopwatch = new Stopwatch();
            bool ret = false;
            systemConnect.SetModuleBootstrap(systemConnect.SystemSequencerId, true);
            System.Threading.Thread.Sleep(_oneSecond * 3);
            stopwatch.Start();
            do
            {
                System.Threading.Thread.Sleep(_oneSecond);
                if (systemConnect.CheckSystemConnected(true) && systemConnect.ModuleInBootstrap(systemConnect.SystemSequencerId)) { break; }
            } while (stopwatch.ElapsedMilliseconds <= timeoutMs);
            stopwatch.Stop();
            try
            {
                if (stopwatch.ElapsedMilliseconds > timeoutMs)
                {
                    PrivitixLogger.Error("WeldSet BackupRestore", "Restore weldset took too long to enter bootstrap, STOP");
                    // The request is withdrawn, so the module does not enter bootstrap later.
                    systemConnect.SetModuleBootstrap(systemConnect.SystemSequencerId, Attributes.General.In_bootstrap, false, false);
                    return false;
                }
                // A failed download is only logged here. Bootstrap is still cleared, so the module
                // returns to its application before ret gives false.
                if (!(ret = systemConnect.DownloadToTargetModule(systemConnect.SystemSequencerId, fw)))
                { PrivitixLogger.Error("WeldSet BackupRestore", "Restore weldset failed at download, STOP after reboot"); }
                systemConnect.SetModuleBootstrap(systemConnect.SystemSequencerId, false);
                // Start resumes the stopwatch instead of restarting it. If entering bootstrap took
                // 40 s of a 180 s budget, at most about 140 s remain to leave it.
                stopwatch.Start();
                do
                {
                    System.Threading.Thread.Sleep(_oneSecond);
                } while (systemConnect.ModuleInBootstrap(systemConnect.SystemSequencerId) && stopwatch.ElapsedMilliseconds <= timeoutMs);
            }
            catch (Exception e)
            {
                PrivitixLogger.Exception("WeldSet BackupRestore", "Restore weldset caused an exception: ", e);
                systemConnect?.SetModuleBootstrap(systemConnect.SystemSequencerId, Attributes.General.In_bootstrap, false, false);
                return false;
            }
            finally { stopwatch.Stop(); }
            // A timeout here gives false even after a successful download.
            if (stopwatch.ElapsedMilliseconds > timeoutMs)
            { PrivitixLogger.Error("WeldSet BackupRestore", "Restore weldset took too long to enter application, STOP"); return false; }
            return ret;
        }

        /// <summary>
        /// Tries the user weld set slot first and compares the file against the controller's
        /// WeldSetUser. Only if that slot's address is 0 does it try the standard weld set slot,
        /// comparing against WeldSet1 or else ActualWeldSetUser. If neither address is found, the
        /// restore fails.
        /// </summary>
        public bool RestoreWeldSetFromFile(string restoreFileName, IProgress<double> progress = null)
        {
            if (systemConnect?.SystemWeldController == null) { PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "RestoreWeldSetFromFile failed to verify the connection or its weld controller."); return false; }
            if (string.IsNullOrEmpty(restoreFileName) || !File.Exists(restoreFileName)) { PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "RestoreWeldSetFromFile the file name is empty or the file does not exist."); return false; }
            uint address = 0; uint size = 0;
            PrivitixWeldSet weldSetFrom = null, weldSetFromTo = null;
            if (systemConnect.SystemSequencerId < 0 || systemConnect.SystemControllerId < 0) { PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "RestoreWeldSetFromFile failed to find the weld controller."); return false; }
            systemConnect.LEALConnection.GetFirmwareAddress(systemConnect.SystemControllerId, FirmwareFileType.WeldSetUser, ref address, ref size);
            if (address != 0)
            {
                weldSetFrom = systemConnect.SystemWeldController.WeldSetUser;
                weldSetFromTo = new PrivitixWeldSet(restoreFileName, FirmwareFileType.WeldSetUser, PrivitixFirmware.NonExistAddressAndSize);
                weldSetFromTo.SetAddress(address);
                PrivitixLogger.Info("WeldSet BackupRestore", ("Installing or replacing custom weldset " + restoreFileName));
            }
            else
            {
                systemConnect.LEALConnection.GetFirmwareAddress(systemConnect.SystemControllerId, FirmwareFileType.WeldSet, ref address, ref size);
                if (address != 0)
                {
                    if (systemConnect.SystemWeldController.WeldSet1 != null) weldSetFrom = systemConnect.SystemWeldController.WeldSet1;
                    else if (systemConnect.SystemWeldController.ActualWeldSetUser != null) weldSetFrom = systemConnect.SystemWeldController.ActualWeldSetUser;
                    weldSetFromTo = new PrivitixWeldSet(restoreFileName, FirmwareFileType.WeldSet, PrivitixFirmware.NonExistAddressAndSize);
                    weldSetFromTo.SetAddress(address);
                    PrivitixLogger.Info("WeldSet BackupRestore", ("Installed or replaced custom weldset with" + restoreFileName));
                }
            }
            if (weldSetFromTo == null) { PrivitixLogger.ErrorNotify("WeldSet BackupRestore",  "RestoreWeldSetFromFile: restoring to the target that does not support weldset, stop."); return false; }
            // Fills the target's firmware name and checksum from the file header; the comparison
            // below and the checksum update after the download both use them.
            weldSetFromTo.ReadAndValidateHeader(restoreFileName);
            // If nothing was loaded to compare against, weldSetFrom stays null and the download
            // always runs.
            if (weldSetFrom != null && weldSetFromTo.FirmwareName == weldSetFrom.FirmwareName && weldSetFromTo.Checksum == weldSetFrom.Checksum)
            { PrivitixLogger.Info("WeldSet BackupRestore", "Target and source have the same file, no need to restore, stop."); return true; }
            _progress = progress;
            // Download progress arrives through send-file events; the handler is removed on both
            // the failure and the success path.
            systemConnect.LEALConnection.OnSendFileProgress += ProgressCallback;
            if (!DownloadWeldSetFile(weldSetFromTo, restoreFileName, progress))
            {
                PrivitixLogger.ErrorNotify("WeldSet BackupRestore", "Restore to the target has failed, stop.");
                systemConnect.LEALConnection.OnSendFileProgress -= ProgressCallback;
                return false;
            }
            systemConnect.LEALConnection.OnSendFileProgress -= ProgressCallback;
            // Gives the in-memory weld set the file's name and checksum, so restoring the same
            // file again is skipped by the comparison above.
            lock (backupRestoreLock)
            {
                uint checksum = weldSetFromTo.Checksum;
                weldSetFrom?.SetFileName(restoreFileName);
                weldSetFrom?.SetChecksum(checksum);
                RaisePropertyChanged("WeldSetBackup");
                RaisePropertyChanged("WeldSetRestore");
            }
            PrivitixLogger.Info("WeldSet BackupRestore", "Weldset file " + Path.GetFileName(restoreFileName) + " has been successfully restored to the target");
            return true;
        }
        #endregion BackupRestore
    }
}
