/*
 * Reads the weld sets stored on a connected welding system into up to four slots: active, set 1,
 * set 2 and user. ReadWeldSets clears every slot and checks that the connection and modules are
 * ready. It then reads the WELD_DEV_VERSION attribute and keeps its last two decimal digits as the
 * format number. A format of 9 or below selects the migrated attributes for the active set; a
 * higher format reads the user set and may reuse it as the active one. Each slot is filled by
 * ReadWeldSetInfo, and afterwards the filled slots are gathered into WeldSetInfos.
 */
using System.Collections.ObjectModel;
using ArcLink = LEAL.ArcLink;
using SydeRen;
using DraveTec;

namespace TorreNix.UpdaterModels
{
    public class WeldController
    {
        /// <summary>
        /// This is -1 until ReadWeldSets stores a version. Values of 9 and below select the
        /// migrated attribute path; higher values select the newer path.
        /// </summary>
        private int weldDevFormat;

        private int controllerObjId;
        public int WeldDevFormat
        {
            get
            {
                return weldDevFormat;
            }
        }

        /// <summary>
        /// Filled by the LOAD_SYS read when the format is 9 or below. On the newer path,
        /// ReadWeldSets points it at the same object as WeldSetUser when their names match;
        /// otherwise it stays null.
        /// </summary>
        public PrivitixWeldSet ActiveWeldSet { get; private set; }

        public PrivitixWeldSet WeldSet1 { get; private set; }
        public PrivitixWeldSet WeldSet2 { get; private set; }
        public PrivitixWeldSet WeldSetUser { get; private set; }

        /// <summary>
        /// Falls back in order: the user set, then set 1 if it was stamped with a format of 9 or
        /// below, then the active set. For example, after a format-5 read only ActiveWeldSet is
        /// filled, so that is what this returns.
        /// </summary>
        public PrivitixWeldSet ActualWeldSetUser
        {
            get
            {
                if (WeldSetUser != null)
                {
                    return WeldSetUser;
                }
                else if (WeldSet1 != null && WeldSet1.WeldSetDevFormat <= 9)
                {
                    return WeldSet1;
                }
                else
                {
                    return ActiveWeldSet;
                }
            }
        }

        /// <summary>
        /// This is false only when all three fallbacks above are null.
        /// </summary>
        public bool SupportWeldSetUser
        {
            get
            {
                return ActualWeldSetUser != null;
            }
        }

        /// <summary>
        /// A new collection replaces this one on each successful ReadWeldSets. Earlier references
        /// keep the old contents, and the property is null until the first successful read.
        /// </summary>
        public ObservableCollection<PrivitixWeldSetInfo> WeldSetInfos { get; private set; }
        /// <summary>
        /// CollectWeldSetFiles replaces this with an empty collection, and no code here adds to it.
        /// </summary>
        public ObservableCollection<PrivitixWeldSetInfo> WeldSetFileInfos { get; private set; }

        /// <summary>
        /// Starts in the unread state: the format is -1 and every slot is null. Both collections
        /// stay null until ReadWeldSets runs.
        /// </summary>
        public WeldController(int contObjId)
        {
            controllerObjId = contObjId;
            weldDevFormat = -1;

            ActiveWeldSet = null;
            WeldSet1 = null;
            WeldSet2 = null;
            WeldSetUser = null;
        }

        /// <summary>
        /// Fills exactly one slot, chosen by the pair of weldDevFormat parameter and type; four
        /// pairs are supported. The parameter hides the field of the same name, so the branch is
        /// chosen by the argument. Returns false, with no slot changed, if the connection or
        /// modules are not ready or the pair is unsupported.
        /// </summary>
        public bool ReadWeldSetInfo(SystemConnectModel systemConnect, LEAL.ArcLink.FirmwareFileType weldSetType, int weldDevFormat)
        {
            if(systemConnect == null || !systemConnect.CheckSystemConnected())
            {
                PrivitixLogger.Error("WeldSet Controller", "ReadWeldSetInfo connection is not ready for reading weld set info", null);
                return false;
            }
            if(systemConnect.SystemSequencerId < 0 || systemConnect.SystemControllerId < 0 || systemConnect.ModuleInBootstrap(systemConnect.SystemSequencerId))
            {
                PrivitixLogger.Error("WeldSet Controller", "ReadWeldSetInfo target system is not ready for reading weld set info", null);
                return false;
            }

            // The out and ref targets need starting values because the && chain below stops at the
            // first false. Later reads may then never run.
            uint checksum = 0;
            uint fwAddress = 0;
            uint fwSize = 0;
            bool worked = false;
            string name;

            if(weldDevFormat > 9 && weldSetType == ArcLink.FirmwareFileType.LOAD_SYS)
            {
                // The reads run in order and stop at the first failure. A firmware size of 0
                // counts as a failure, so a set with no stored data leaves its slot null.
                worked = systemConnect.ReadStringAttribute(systemConnect.SystemControllerId, ArcLink.Attributes.WeldController.ACTIVE_WELD_SET_NAME_STRING, out name, true) &&
                         systemConnect.ReadLongAttribute(systemConnect.SystemControllerId, ArcLink.Attributes.WeldController.ACTIVE_WELD_SET_CHECK_SUM, out checksum, true) &&
                         systemConnect.GetFirmwareAddress(systemConnect.SystemControllerId, ArcLink.FirmwareFileType.LOAD_SYS, ref fwAddress, ref fwSize, true) &&
                         fwSize != 0;
                if(worked)
                {
                    // The set is created with an empty name and the non-existent address/size,
                    // then the setters fill in what was just read.
                    WeldSet1 = new PrivitixWeldSet(string.Empty, ArcLink.FirmwareFileType.LOAD_SYS, PrivitixFirmware.NonExistAddressAndSize);
                    WeldSet1.SetFileName(name);
                    WeldSet1.SetChecksum(checksum);
                    // The stamp uses this.weldDevFormat, the field last stored by ReadWeldSets,
                    // not the parameter that chose this branch.
                    WeldSet1.SetWeldSetDevFormat(this.weldDevFormat);
                    WeldSet1.SetAddress(fwAddress);
                    // Parameters are read from the sequencer, while the name and checksum came
                    // from the controller. Its result is ignored, so the return value reflects
                    // only the three reads above.
                    systemConnect.ReadDeviceFirmwareParams(systemConnect.SystemSequencerId, WeldSet1, fwAddress);
                }
                else
                {
                    // Clearing the slot on failure keeps data from an earlier read from surviving.
                    WeldSet1 = null;
                }
            }
            else if(weldDevFormat > 9 && weldSetType == ArcLink.FirmwareFileType.LOAD_SYS2)
            {
                worked = systemConnect.ReadStringAttribute(systemConnect.SystemControllerId, ArcLink.Attributes.WeldController.WELD_SET_2_NAME_STRING, out name, false) &&
                         systemConnect.ReadLongAttribute(systemConnect.SystemControllerId, ArcLink.Attributes.WeldController.WELD_SET_2_CHECK_SUM, out checksum, false) &&
                         systemConnect.GetFirmwareAddress(systemConnect.SystemControllerId, ArcLink.FirmwareFileType.LOAD_SYS2, ref fwAddress, ref fwSize, false) &&
                         fwSize != 0;
                if(worked)
                {
                    WeldSet2 = new PrivitixWeldSet(string.Empty, ArcLink.FirmwareFileType.LOAD_SYS2, PrivitixFirmware.NonExistAddressAndSize);
                    WeldSet2.SetFileName(name);
                    WeldSet2.SetChecksum(checksum);
                    WeldSet2.SetWeldSetDevFormat(this.weldDevFormat);
                    WeldSet2.SetAddress(fwAddress);
                    systemConnect.ReadDeviceFirmwareParams(systemConnect.SystemSequencerId, WeldSet2, fwAddress);
                }
                else
                {
                    WeldSet2 = null;
                }
            }
            else if(weldDevFormat > 9 && weldSetType == ArcLink.FirmwareFileType.LOAD_SYS3)
            {
                worked = systemConnect.ReadStringAttribute(systemConnect.SystemControllerId, ArcLink.Attributes.WeldController.WELD_SET_USER_NAME_STRING, out name, false) &&
                         systemConnect.ReadLongAttribute(systemConnect.SystemControllerId, ArcLink.Attributes.WeldController.WELD_SET_USER_CHECK_SUM, out checksum, false) &&
                         systemConnect.GetFirmwareAddress(systemConnect.SystemControllerId, ArcLink.FirmwareFileType.LOAD_SYS3, ref fwAddress, ref fwSize, false) &&
                         fwSize != 0;
                if(worked)
                {
                    WeldSetUser = new PrivitixWeldSet(string.Empty, ArcLink.FirmwareFileType.LOAD_SYS3, PrivitixFirmware.NonExistAddressAndSize);
                    WeldSetUser.SetFileName(name);
                    WeldSetUser.SetChecksum(checksum);
                    WeldSetUser.SetWeldSetDevFormat(this.weldDevFormat);
                    WeldSetUser.SetAddress(fwAddress);
                    systemConnect.ReadDeviceFirmwareParams(systemConnect.SystemSequencerId, WeldSetUser, fwAddress);
                }
                else
                {
                    WeldSetUser = null;
                }
            }
            else if (weldDevFormat <= 9 && weldSetType == ArcLink.FirmwareFileType.LOAD_SYS)
            {
                // The format-9-or-below path reads name and checksum from the _MIGRATED attributes
                // but uses the same LOAD_SYS firmware address as the newer path.
                worked = systemConnect.ReadStringAttribute(systemConnect.SystemControllerId, ArcLink.Attributes.WeldController.ACTIVE_WELD_SET_NAME_STRING_MIGRATED, out name, true) &&
                         systemConnect.ReadLongAttribute(systemConnect.SystemControllerId, ArcLink.Attributes.WeldController.ACTIVE_WELD_SET_CHECK_SUM_MIGRATED, out checksum, true) &&
                         systemConnect.GetFirmwareAddress(systemConnect.SystemControllerId, ArcLink.FirmwareFileType.LOAD_SYS, ref fwAddress, ref fwSize, true) &&
                         fwSize != 0;
                if(worked)
                {
                    ActiveWeldSet = new PrivitixWeldSet(string.Empty, ArcLink.FirmwareFileType.LOAD_SYS, PrivitixFirmware.NonExistAddressAndSize);
                    ActiveWeldSet.SetFileName(name);
                    ActiveWeldSet.SetChecksum(checksum);
                    ActiveWeldSet.SetWeldSetDevFormat(this.weldDevFormat);
                    ActiveWeldSet.SetAddress(fwAddress);
                    systemConnect.ReadDeviceFirmwareParams(systemConnect.SystemSequencerId, ActiveWeldSet, fwAddress);
                }
                else
                {
                    ActiveWeldSet = null;
                }
            }
            else
            {
                // A pair such as format 5 with LOAD_SYS2 ends here and returns without changing
                // any slot.
                PrivitixLogger.ErrorNotify("WeldSet Controller", "ReadWeldSetInfo does not support type " + weldSetType.ToString() + " for dev format " + weldDevFormat.ToString());
                return false;
            }

            return worked;
        }

        /// <summary>
        /// Resets every slot and the format first, so an early return leaves the object unread. The
        /// method returns true even when a slot read fails. Only an unready connection or module,
        /// an exception while reading the version, or a failed read of the active name on the newer
        /// path return false.
        /// </summary>
        public bool ReadWeldSets(SystemConnectModel systemConnect)
        {
            PrivitixLogger.Debug("ReadWeldSets");
            weldDevFormat = -1;
            ActiveWeldSet = null;
            WeldSet1 = null;
            WeldSet2 = null;
            WeldSetUser = null;

            if (systemConnect == null || !systemConnect.CheckSystemConnected())
            {
                PrivitixLogger.Error("WeldSet Controller", "Connection is not ready for reading weld set info.", null);
                return false;
            }
            if (systemConnect.SystemSequencerId < 0 || systemConnect.SystemControllerId < 0)
            {
                PrivitixLogger.Info("WeldSet Controller", "Module is not ready for reading weld set info.", null);
                return false;
            }

            // The bootstrap check is made on the sequencer module.
            if (systemConnect.ModuleInBootstrap(systemConnect.SystemSequencerId))
            {
                PrivitixLogger.Info("WeldSet Controller", "Module is in bootstrap. Unable to read weld set info.", null);
                return false;
            }

            try
            {
                uint weldDevVersion;
                if (systemConnect.ReadLongAttribute(systemConnect.SystemControllerId, ArcLink.Attributes.WeldController.WELD_DEV_VERSION, out weldDevVersion))
                {
                    // The cast applies before %, so the last two decimal digits are kept: 1205
                    // gives 5 (migrated path) and 1012 gives 12 (newer path). A raw value above
                    // int.MaxValue turns negative under an unchecked cast, and its remainder is
                    // then also 9 or below.
                    weldDevFormat = (int)weldDevVersion % 100;
                }
                else
                {
                    PrivitixLogger.Error("WeldSet Controller", "Could not read Weld Dev Version.", null);
                    // Execution continues with -1, which takes the format-9-or-below branch below.
                    weldDevFormat = -1;
                }
            }
            catch(System.Exception)
            {
                PrivitixLogger.Error("WeldSet Controller", "Could not read Weld Dev Version.", null);
                weldDevFormat = -1;
                return false;
            }

            if (weldDevFormat <= 9)
            {
                // On this path only ActiveWeldSet is read; its result is not checked, and set 1,
                // set 2 and the user set stay null.
                ReadWeldSetInfo(systemConnect, ArcLink.FirmwareFileType.LOAD_SYS, weldDevFormat);
            }
            else
            {
                string activeWeldSetName;
                // The newer path still reads the _MIGRATED active name, and it is used only to
                // compare with the user set name.
                if (!systemConnect.ReadStringAttribute(systemConnect.SystemControllerId, ArcLink.Attributes.WeldController.ACTIVE_WELD_SET_NAME_STRING_MIGRATED, out activeWeldSetName, true))
                {
                    PrivitixLogger.ErrorNotify("WeldSet Controller", "Could not read the active weld set name.");
                    return false;
                }

                // Only the user set is read here, so set 1 and set 2 stay null. A true result
                // means WeldSetUser was just filled. The comparison trims both names, so "Set A "
                // matches " Set A".
                if (ReadWeldSetInfo(systemConnect, ArcLink.FirmwareFileType.LOAD_SYS3, weldDevFormat))
                {
                    if (activeWeldSetName.Trim() == WeldSetUser.FirmwareName.Trim())
                        ActiveWeldSet = WeldSetUser;
                }
            }

            // Both collections are rebuilt after the slot reads so they match this call.
            CollectWeldSetInfos();
            CollectWeldSetFiles();
            return true;
        }

        /// <summary>
        /// Adds set 1, set 2 and the user set in that order. ActiveWeldSet is not added on its own,
        /// so after a format-9-or-below read the collection is empty.
        /// </summary>
        private void CollectWeldSetInfos()
        {
            WeldSetInfos = new ObservableCollection<PrivitixWeldSetInfo>();
            if (WeldSet1 != null)
            {
                WeldSetInfos.Add(WeldSet1.WeldSetInfo);
            }
            if (WeldSet2 != null)
            {
                WeldSetInfos.Add(WeldSet2.WeldSetInfo);
            }
            if (WeldSetUser != null)
            {
                WeldSetInfos.Add(WeldSetUser.WeldSetInfo);
            }
        }

        private void CollectWeldSetFiles()
        {
            WeldSetFileInfos = new ObservableCollection<PrivitixWeldSetInfo>();
        }
    } // end of WeldController

} // end of namespace TorreNix.UpdaterModels
