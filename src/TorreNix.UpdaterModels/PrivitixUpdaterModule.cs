/*
 * Represents one module in a firmware update run and holds the state the update screens bind to.
 * ReadModuleInfo pulls identity, version, checksum and hash attributes over a connection, and
 * ReadFirmwareFlashRecords pages through the module's flash record map into a cache keyed by type
 * id. CheckModuleClass sets the role flags from the embedded objects. It must run before
 * ReadModuleInfo for IsController and IsEVPowerModule to change which weld set attributes are
 * read. HardwareMatchConfig checks the read hardware revision against a configuration record.
 * ActionEnum and the stored default action move between an update action and skip through
 * ToggleActionEnum, SetDefaultActionEnum and Reset.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentFTP;
using LEAL.ArcLink;
using LEAL.LEALObjects;
using SydeRen;
using DraveTec;

namespace TorreNix.UpdaterModels
{
    /// <summary>
    /// Adds updater state to the base module. Although it implements INotifyPropertyChanged, only
    /// the ActionEnum and UpdateProcessStatus setters raise PropertyChanged. Every other property
    /// changes silently.
    /// </summary>
    public class PrivitixUpdaterModule : LEALModule, INotifyPropertyChanged
    {
        /// <summary>
        /// Set to true only by CheckModuleClass, when a Cont or DCont object is found. Nothing but
        /// the constructor sets it back to false. It is combined with IsSEQ in IsController.
        /// </summary>
        private bool isCONT = false;
        /// <summary>
        /// Holds the action worked out for this module. ToggleActionEnum restores it after a skip,
        /// and CanBeUpdated tests it. SetDefaultActionEnum and Reset write this field directly
        /// instead of going through the private DefaultActionEnum setter.
        /// </summary>
        private UpdaterActionEnum _defaultActionEnum = UpdaterActionEnum.Action_NO;
        private SystemUpdateStatus updateProcessStatus;
        /// <summary>
        /// When not empty, checkHwRevMatches also accepts a hardware dash suffix that is contained
        /// in this string.
        /// </summary>
        private string _hwRevOverride;
        private string _updatingFile;
        /// <summary>
        /// The configuration chosen for this module. GetUpdaterModuleInfo reads NewSoftwareVersion
        /// and Firmwares from its SfPage, and Reset sets it back to null.
        /// </summary>
        private PrivitixConfigRecord _configRecord = null;

        /// <summary>
        /// Cache filled by ReadFirmwareFlashRecords and keyed by record TypeId. A non-empty cache
        /// is returned as it is unless a reset is requested.
        /// </summary>
        private Dictionary<int, PrivitixFirmwareFlashRecord> firmwareFlashRecords;
        public event PropertyChangedEventHandler PropertyChanged;
        private UpdaterActionEnum actionEnum;

        /// <summary>
        /// CallerMemberName supplies the calling property's name when no argument is given. The
        /// callers in this class pass nameof explicitly.
        /// </summary>
        public void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public string SoftwareVersion
        {
            get;
            private set;
        }

        public string HardwareRevision
        {
            get;
            private set;
        }

        public int BoardID
        {
            get;
            private set;
        }

        public string BoardSerialNumber
        {
            get;
            private set;
        }

        

        public string BootCodeVersion
        {
            get;
            private set;
        }

        public uint BootCodeChecksum
        {
            get;
            private set;
        }

        public string MainCodeVersion
        {
            get;
            private set;
        }

        public uint MainCodeChecksum
        {
            get;
            private set;
        }

        public string ParameterVersion
        {
            get;
            private set;
        }

        public uint ParameterChecksum
        {
            get;
            private set;
        }


        public string DSPYNumber
        {
            get;
            private set;
        }

        public string FPGAVersion
        {
            get;
            private set;
        }

        public uint FPGAChecksum
        {
            get;
            private set;
        }

        public string FGENVersion
        {
            get;
            private set;
        }

        public uint FGENChecksum
        {
            get;
            private set;
        }

        public string WeldSet1Name
        {
            get;
            private set;
        }

        public uint WeldSet1Checksum
        {
            get;
            private set;
        }

        public string WeldSet2Name
        {
            get;
            private set;
        }

        public uint WeldSet2Checksum
        {
            get;
            private set;
        }

        public string UserWeldSetName
        {
            get;
            private set;
        }

        public uint UserWeldSetChecksum
        {
            get;
            private set;
        }
        /// <summary>
        /// These hash strings are null when their attribute read fails, which keeps a failed read
        /// apart from an empty reply.
        /// </summary>
        public string BootCodeBinHash { get; private set; }
        public string MainCodeBinHash { get; private set; }
        public string CPU2BootCodeBinHash { get; private set; }
        public string CPU2MainCodeBinHash { get; private set; }

        public bool BackUpSW
        {
            get;
            set;
        }

        public bool IsWIFI { get; private set; }

        public bool IsPFC { get; private set; }

        /// <summary>
        /// True when CheckModuleClass found a controller or sequencer object. ReadModuleInfo uses
        /// it to decide whether to read the weld set names and checksums.
        /// </summary>
        public bool IsController => isCONT || IsSEQ;

        public bool IsSEQ { get; private set; }

        public bool IsEVCoordinator { get; private set; }

        public bool IsEVPFC { get; private set; }

        public bool IsEVPowerModule { get; private set; }
        public bool IsEVPedestal { get; private set; }

        public int WeldDevFormat
        {
            get;
            set;
        }

        public bool UpdateBootFirst
        {
            get;
            set;
        }

        public bool HardwareOverrideAllowed
        {
            get; set;
        }

        public bool HardwareOverride
        {
            get; set;
        }

        public string OverrideVersion
        {
            get; set;
        }

        public bool BypassUpdateAllowed
        {
            get; set;
        }

        public bool SkipUpdate
        {
            get; set;
        }

        public bool PreInitAttributesApplied
        {
            get;set;
        } = false;

        /// <summary>
        /// The Description attributes are the text GetEnumerationAttribute returns when asked for
        /// descriptions.
        /// </summary>
        public enum RunningStateEnum
        {
            [System.ComponentModel.Description("Not Running")]
            State_NO = 0,
            [System.ComponentModel.Description("Boot")]
            State_BOOT = 1,        // BootCode is running         
            [System.ComponentModel.Description("Firmware")]
            State_FIRMWARE = 2,        // FirmWare is running
            [System.ComponentModel.Description("Stop")]
            State_STOP = 3,        // FirmWare is stopping - updater wait for FirmWare finishes gracesfully
            
        }

        /// <summary>
        /// Notifies only when the value really changes, so assigning the current value again raises
        /// no event.
        /// </summary>
        public UpdaterActionEnum ActionEnum
        {
            get
            {
                return actionEnum;
            }
            set
            {
                if (actionEnum != value)
                {
                    actionEnum = value;
                    this.NotifyPropertyChanged(nameof(ActionEnum));
                    
                }
            }
        }


       

        public List<string> OverrideSNumbers
        {
            get; 
            set; 
        }

        public UpdaterActionEnum DefaultActionEnum
        {
            get { return (this._defaultActionEnum); }
            // Copies the new default into ActionEnum only when the default changes. Assigning the
            // same default leaves a user's skip choice in place.
            private set
            {
                if (value != _defaultActionEnum)
                {
                    _defaultActionEnum = value;
                    ActionEnum = _defaultActionEnum;
                }
            }
        }

        public UpdateStepEnum UpdateStep
        {
            get;
            set;
        }

        public SystemUpdateStatus UpdateProcessStatus
        {
            get
            {
                return this.updateProcessStatus;
            }
            // The value is always stored, but no notification is sent while it is Updating. Every
            // other value notifies, even when it has not changed.
            set
            {
                this.updateProcessStatus = value;
                if (value != SystemUpdateStatus.Updating)
                {
                    NotifyPropertyChanged(nameof(UpdateProcessStatus));
                }
            }
        }
        /// <summary>
        /// To allow scenario of Updater dislike some module to do update of complicate circuits all together.
        /// both clients will read the embeded module list, but only one of them sets it in a particular scenario.
        /// </summary>
        /// <param name="objList"></param>
        public void SetEmbeddedObjects(List<LEALObject> objList)
        {
            // Stores the list exactly as given, null included. ReplaceEmbeddedObjectList, by
            // contrast, turns null into an empty list.
            this._embeddedObjects = objList;
        }

        public void SetSoftwareVersion(string newVersion)
        {
            this.SoftwareVersion = newVersion;
        }

        public void SetModuleId(int newModuleId)
        {
            this.ModuleId = newModuleId;
        }

        /// <summary>
        /// Writes the field directly, so ActionEnum is overwritten even when the default is
        /// unchanged. The private setter skips that case.
        /// </summary>
        public void SetDefaultActionEnum(UpdaterActionEnum newDefaultActionEnum)
        {
            this._defaultActionEnum = newDefaultActionEnum;
            ActionEnum = _defaultActionEnum;
        }

        /// <summary>
        /// Builds a snapshot for display. NewSoftwareVersion is empty when there is no config
        /// record or SfPage. Firmwares is filled only when the config lists firmwares, with a new
        /// collection holding the same firmware objects.
        /// </summary>
        public PrivitixUpdaterModuleInfo GetUpdaterModuleInfo()
        {
            PrivitixLogger.Debug("PrivitixUpdaterModule", $"GetUpdaterModuleInfo: ModuleId={ModuleId}, BoardID={BoardID}, SiliconSerialNum={SiliconSerialNum}");
            
            var ret = new PrivitixUpdaterModuleInfo()
            {
                ModuleId = this.ModuleId,
                SiliconSerialNum = this.SiliconSerialNum,
                BoardID = this.BoardID,
                ModuleModelName = this.ModuleModelName,
                ModuleModelNumber = this.ModuleModelNumber,
                HardwareRevision = this.HardwareRevision,
                SoftwareVersion = this.SoftwareVersion,
                UpdaterAction = this.ActionEnum,
                DefaultAction = this.DefaultActionEnum,
                NewSoftwareVersion = (_configRecord == null || _configRecord.SfPage == null) ? string.Empty : _configRecord.SfPage.SwVersion,
                HardwareOverrideAllowed = this.HardwareOverrideAllowed,
                HardwareOverride = this.HardwareOverride,
                SkipUpdateAllowed = this.BypassUpdateAllowed,
                SkipUpdate = this.SkipUpdate,
                OverrideVersion = this.OverrideVersion,
                OverrideSNumbers = this.OverrideSNumbers
            };

            if (_configRecord != null && _configRecord.SfPage != null && _configRecord.SfPage.Firmwares != null)
            {
                ret.Firmwares = new System.Collections.ObjectModel.ObservableCollection<PrivitixFirmware>();
                foreach (var fw in _configRecord.SfPage.Firmwares)
                {
                    ret.Firmwares.Add(fw);
                }
            }

            return ret;
        }

        public string ModuleInfoString
        {
            get
            {
                // Empty hardware or software strings show as "xxxx". For example, HW "L12345-1",
                // an empty SW and SSN 42 give "HW:L12345-1 SW:xxxx SSN:42".
                return "HW:" + ((string.IsNullOrEmpty(HardwareRevision)) ? "xxxx" : HardwareRevision)
                    + " SW:" + ((string.IsNullOrEmpty(SoftwareVersion)) ? "xxxx" : SoftwareVersion)
                    + " SSN:" + ((string.IsNullOrEmpty(SiliconSerialNum.ToString())) ? "xxxx" : SiliconSerialNum.ToString());
            }
        }

        public string ModuleInfoShortString
        {
            get
            {
                return $"{HardwareRevision} (SSN:{SiliconSerialNum})";
            }
        }

        /// <summary>
        /// Returns the Description attribute text of actionEnum, or its member name when there is
        /// no such attribute.
        /// </summary>
        public static string GetActionDescription(UpdaterActionEnum actionEnum, UpdaterActionEnum defaultActionEnum)
        {
            return GetEnumerationAttribute(actionEnum, true);
        }

        /// <summary>
        /// Null becomes an empty list, so later code that enumerates EmbeddedObjects gets no
        /// entries. The method returns true in every case.
        /// </summary>
        public bool ReplaceEmbeddedObjectList(List<LEALObject> objectList)
        {
            if (objectList == null)
            {
                this._embeddedObjects = new List<LEALObject>();
            }
            else
            {
                this._embeddedObjects = objectList;
            }
            return true;
        }

        /// <summary>
        /// Works like GetActionDescription, but for Action_SKIP it builds a prompt from the action
        /// being skipped. Any action with no case here, such as Action_MAJORUPGRADE, returns
        /// "unknown".
        /// </summary>
        public static string GetActionDescription_canskip(UpdaterActionEnum actionEnum, UpdaterActionEnum defaultActionEnum)
        {
            string actionStr = "unknown";

            string clickto = " click to ";

            switch (actionEnum)
            {
                case UpdaterActionEnum.Action_NO:
                    {
                        actionStr = GetEnumerationAttribute(UpdaterActionEnum.Action_NO, true);
                    }
                    break;
                case UpdaterActionEnum.Action_SAMEVERSION:
                    {
                        actionStr = GetEnumerationAttribute(UpdaterActionEnum.Action_SAMEVERSION, true);
                    }
                    break;
                case UpdaterActionEnum.Action_STOP:
                    {
                        actionStr = GetEnumerationAttribute(UpdaterActionEnum.Action_STOP, true);
                    }
                    break;
                case UpdaterActionEnum.Action_SKIP:
                    {
                        // Stays "!! UNKNOWN !!" when the default action is not one of the update
                        // kinds listed below, for example Action_NO.
                        string descriptionBeingSkipped = "!! UNKNOWN !!";
                        switch (defaultActionEnum)
                        {
                            case UpdaterActionEnum.Action_SAMEVERSION:
                                descriptionBeingSkipped = GetEnumerationAttribute(UpdaterActionEnum.Action_SAMEVERSION, true);
                                break;
                            case UpdaterActionEnum.Action_MAJORUPGRADE:
                                descriptionBeingSkipped = GetEnumerationAttribute(UpdaterActionEnum.Action_MAJORUPGRADE, true);
                                break;
                            case UpdaterActionEnum.Action_MINORUPGRADE:
                                descriptionBeingSkipped = GetEnumerationAttribute(UpdaterActionEnum.Action_MINORUPGRADE, true);
                                break;
                            case UpdaterActionEnum.Action_MAJORDOWNGRADE:
                                descriptionBeingSkipped = GetEnumerationAttribute(UpdaterActionEnum.Action_MAJORDOWNGRADE, true);
                                break;
                            case UpdaterActionEnum.Action_MINORDOWNGRADE:
                                descriptionBeingSkipped = GetEnumerationAttribute(UpdaterActionEnum.Action_MINORDOWNGRADE, true);
                                break;
                            case UpdaterActionEnum.Action_CHANGE:
                                descriptionBeingSkipped = GetEnumerationAttribute(UpdaterActionEnum.Action_CHANGE, true);
                                break;
                        }
                        // For example, a default of Action_MINORUPGRADE whose description is
                        // "minor upgrade" gives "skip update, click to minor upgrade".
                        actionStr = "skip update," + clickto + descriptionBeingSkipped;
                    }
                    break;
                case UpdaterActionEnum.Action_BLOCK:
                    actionStr = GetEnumerationAttribute(UpdaterActionEnum.Action_BLOCK, true);
                    break;
                case UpdaterActionEnum.Action_MAJORDOWNGRADE:
                    actionStr = GetEnumerationAttribute(UpdaterActionEnum.Action_MAJORDOWNGRADE, true);
                    break;
                case UpdaterActionEnum.Action_MINORDOWNGRADE:
                    actionStr = GetEnumerationAttribute(UpdaterActionEnum.Action_MINORDOWNGRADE, true);
                    break;
                case UpdaterActionEnum.Action_CHANGE:
                    actionStr = GetEnumerationAttribute(UpdaterActionEnum.Action_CHANGE, true);
                    break;
                case UpdaterActionEnum.Action_UPDATING:
                    actionStr = GetEnumerationAttribute(UpdaterActionEnum.Action_UPDATING, true);
                    break;
                case UpdaterActionEnum.Action_SUCCESS:
                    actionStr = GetEnumerationAttribute(UpdaterActionEnum.Action_SUCCESS, true);
                    break;
                case UpdaterActionEnum.Action_FAILED:
                    actionStr = GetEnumerationAttribute(UpdaterActionEnum.Action_FAILED, true);
                    break;
            }
            return actionStr;
        }

        public string ActionDescription
        {
            get
            {
                return GetActionDescription(this.ActionEnum, this._defaultActionEnum);
            }
        }

        public PrivitixConfigRecord ConfigRecord
        {
            get { return _configRecord; }
            set { _configRecord = value; }
            
        }

        public string UpdaterActionImageFile
        {
            get
            {
               // Without the description flag this returns the EnumImagePath of the current
               // action, or the enum member name when it has none.
               return GetEnumerationAttribute(ActionEnum);
            }
        }

        /// <summary>
        /// Offers a skip option when an update is possible and the module is not skipped. Otherwise
        /// it offers an update option when the module is currently skipped. Firmware selection is
        /// always offered, and is always the last entry.
        /// </summary>
        public List<string> UserActionSelections
        {
            get
            {
                List<string> actions = new List<string>();
                //add Skip Update button
                if (CanBeUpdated() && ActionEnum != UpdaterActionEnum.Action_SKIP)
                {
                    actions.Add("Skip Update");
                }
                else if (ActionEnum == UpdaterActionEnum.Action_SKIP)
                {
                    actions.Add("Update Module");
                }
                //add Select Firmware button
                actions.Add("Select Firmware");

                return actions;
            }
        }

        /// <summary>
        /// The ids go to the base class, and dips defaults to -1. The role flags start false, the
        /// status starts at NotStarted, and no config record is attached.
        /// </summary>
        public PrivitixUpdaterModule(int moduleId, int vendorId, int ssn, int dips = -1) : base(moduleId, vendorId, ssn, dips)
        {
            this.BackUpSW = false;
            this.ActionEnum = UpdaterActionEnum.Action_NO;
            this._defaultActionEnum = UpdaterActionEnum.Action_NO;
            this.IsWIFI = false;
            this.IsPFC = false;
            isCONT = false;
            IsSEQ = false;
            this.UpdateStep = UpdateStepEnum.None;
            this.updateProcessStatus = SystemUpdateStatus.NotStarted;
            this._hwRevOverride = string.Empty;
            this._updatingFile = string.Empty;
            _configRecord = null;

        }

        /// <summary>
        /// Runs two independent try blocks, identity first and versions second. A failure in the
        /// first block is logged and the second still runs, unless reThrow is set. Optional
        /// attributes have their own catches that fall back to "unknown", 0, null or empty, so one
        /// missing attribute does not stop the later reads.
        /// </summary>
        public override void ReadModuleInfo(LEAL.LEAL_Connection conn, bool reThrow = false)
        {
            try
            {
                //none of these are potentially used in hardware dependent checks, 
                //so all of these will be updated later when line locked at the same time as the embedded objects are reloaded
                ModuleModelNumber = conn.ReadStringAttribute(ModuleId, Attributes.General.GEN_CP_ASSY_ATTR);
                ModuleModelName = conn.ReadStringAttribute(ModuleId, Attributes.General.GEN_CP_PROD_MODEL_ATTR);
                // Try to read BoardSerialNumber directly from hardware
                try
                {
                    // A module without this attribute ends up with an empty serial number rather
                    // than an error.
                    BoardSerialNumber = conn.ReadStringAttribute(ModuleId, Attributes.Module.MOD_BOARD_SER_NUM_ATTR);
                    PrivitixLogger.Debug("PrivitixUpdaterModule", $"ReadModuleInfo: ModuleId={ModuleId}, BoardSerialNumber='{BoardSerialNumber}'");
                }
                catch (Exception serialEx)
                {
                    PrivitixLogger.Debug("PrivitixUpdaterModule", $"ReadModuleInfo: ModuleId={ModuleId}, BoardSerialNumber not available: {serialEx.Message}");
                    BoardSerialNumber = string.Empty; // Fallback to empty string
                }
                
                // Read BoardID with multi-level fallback for robustness
                try
                {
                    // First try to read the hardware BOARD_ID attribute directly
                    if (conn.AttributeExists(ModuleId, Attributes.Module.MOD_BOARD_ID_ATTR))
                    {
                        BoardID = conn.ReadShortAttribute(ModuleId, Attributes.Module.MOD_BOARD_ID_ATTR);
                        PrivitixLogger.Debug("PrivitixUpdaterModule", $"ReadModuleInfo: ModuleId={ModuleId}, BoardID={BoardID} (from hardware attribute)");
                    }
                    else
                    {
                        // BOARD_ID attribute doesn't exist on hardware - this is normal for most modules
                        // Use SiliconSerialNum as BoardID (this is the correct fallback behavior)
                        BoardID = SiliconSerialNum;
                        PrivitixLogger.Info("PrivitixUpdaterModule", $"ReadModuleInfo: ModuleId={ModuleId}, BoardID attribute not found - using SiliconSerialNum={SiliconSerialNum} as BoardID");
                    }
                }
                catch (Exception boardIdEx)
                {
                    // Handle cases where AttributeExists or ReadShortAttribute throws exceptions
                    BoardID = SiliconSerialNum;
                    PrivitixLogger.Info("PrivitixUpdaterModule", $"ReadModuleInfo: ModuleId={ModuleId}, BoardID read failed: {boardIdEx.Message} - using SiliconSerialNum={BoardID} as BoardID");
                }
            }
            catch (Exception e)
            {
                // With reThrow the exception leaves the method here, so the version block below is
                // never reached.
                if (reThrow)
                {
                    throw e;
                }
                PrivitixLogger.Error("PrivitixUpdaterModule", $"ReadModuleInfo failed for ModuleId={ModuleId}: {e.Message}");
                // Don't rethrow for non-critical exceptions - continue processing other modules
            }

            try
            {
                // These six reads have no catch of their own. If any of them fails, control jumps
                // to the outer catch and every later property in this block keeps its previous
                // value.
                SoftwareVersion = conn.ReadStringAttribute(ModuleId, Attributes.General.SW_VERS_ATTR);

                HardwareRevision = conn.ReadStringAttribute(ModuleId, Attributes.General.GEN_HW_VERS_ATTR);

                BootCodeVersion = conn.ReadStringAttribute(ModuleId, Attributes.Module.MOD_BOOTCODE_VERS_ATTR);

                BootCodeChecksum = conn.ReadLongAttribute(ModuleId, Attributes.Module.MOD_BOOTCODE_CSUM_ATTR);

                ParameterVersion = conn.ReadStringAttribute(ModuleId, Attributes.Module.MOD_WELD_DEV_FORMAT_MAJOR_VERS_ATTR);
                ParameterChecksum = conn.ReadLongAttribute(ModuleId, Attributes.Module.MOD_WELD_PROC_CSUM_ATTR);

                // Main code version and checksum fall back to "unknown" and 0 separately, so a
                // failure in one read does not hide the other.
                try
                {
                    MainCodeVersion = conn.ReadStringAttribute(ModuleId, Attributes.Module.MOD_MAINCODE_VERS_ATTR);
                }
                catch (Exception)
                {
                    MainCodeVersion = "unknown";
                }
                try
                {
                    MainCodeChecksum = conn.ReadLongAttribute(ModuleId, Attributes.Module.MOD_MAINCODE_CSUM_ATTR);
                }
                catch (Exception)
                {
                    MainCodeChecksum = 0;
                }

                try
                {
                    DSPYNumber = conn.ReadStringAttribute(ModuleId, Attributes.Module.MOD_DSPY_NUM_ATTR);
                }
                catch (Exception) { DSPYNumber = "unknown"; }
                    
                try
                {
                    FPGAVersion = conn.ReadStringAttribute(ModuleId, Attributes.Module.MOD_FPGA_VERSION_ATTR);
                }
                catch (Exception) { FPGAVersion = "unknown"; }
                try
                {
                    FPGAChecksum = conn.ReadLongAttribute(ModuleId, Attributes.Module.MOD_FPGA_CSUM_ATTR);
                }
                catch (Exception) { FPGAChecksum = 0; }


                try
                {
                    // Prefers the MOD_FGNU_VERS_ATTR attribute when the module reports it, and
                    // otherwise reads the SLV1 variant. If either read throws, the result is
                    // "unknown".
                    if (conn.AttributeExists(this.ModuleId, Attributes.Module.MOD_FGNU_VERS_ATTR))  // ajout de validation
                    {
                        FGENVersion = conn.ReadStringAttribute(ModuleId, Attributes.Module.MOD_FGNU_VERS_ATTR);
                    }
                    else FGENVersion = conn.ReadStringAttribute(ModuleId, Attributes.Module.MOD_FGNU_SLV1_VER_ATTR);
                }
                catch (Exception) { FGENVersion = "unknown"; }

                try
                {
                    // Uses the same preference for the checksum, falling back to 0 when the read
                    // throws.
                    if (conn.AttributeExists(this.ModuleId, Attributes.Module.MOD_FGNU_ACTUAL_CSUM_ATTR))  // ajout de validation
                    {
                        FGENChecksum = conn.ReadLongAttribute(ModuleId, Attributes.Module.MOD_FGNU_ACTUAL_CSUM_ATTR);
                    }
                    else FGENChecksum = conn.ReadLongAttribute(ModuleId, Attributes.Module.MOD_FGNU_SLV1_ACTUAL_CSUM_ATTR);
                    
                }
                catch (Exception) { FGENChecksum = 0; }
                // dsp hash id

                try
                {
                    BootCodeBinHash = conn.ReadStringAttribute(ModuleId, Attributes.Module.MOD_BOOTCODE_SHA_ID_ATTR);
                }
                catch (Exception) { BootCodeBinHash = null; }
                try
                {
                    MainCodeBinHash = conn.ReadStringAttribute(ModuleId, Attributes.Module.MOD_MAINCODE_SHA_ID_ATTR);
                }
                catch (Exception) { MainCodeBinHash = null; }
                try
                {
                    CPU2MainCodeBinHash = conn.ReadStringAttribute(ModuleId, Attributes.Module.MOD_CPU2_MNCODE_SHA_ID_ATTR);
                }
                catch (Exception) { CPU2MainCodeBinHash = null; }
                try
                {
                    CPU2BootCodeBinHash = conn.ReadStringAttribute(ModuleId, Attributes.Module.MOD_CPU2_BTCODE_SHA_ID_ATTR);
                }
                catch (Exception) { CPU2BootCodeBinHash = null; }

                try
                {
                    // The weld set attributes are read at ModuleId + 1, not at ModuleId. Modules
                    // that are not controllers get an empty name and 0 without any read.
                    WeldSet1Name = IsController ? conn.ReadStringAttribute(ModuleId + 1, Attributes.WeldController.WELDCTRL_WELD_WELDSET1_NAME_ATTR) : string.Empty;
                }
                catch (Exception) { WeldSet1Name = string.Empty; }
                try
                {
                    WeldSet1Checksum = IsController ? conn.ReadLongAttribute(ModuleId + 1, Attributes.WeldController.WELDCTRL_WELD_WELDSET1_CSUM_ATTR) : 0;
                }
                catch (Exception) { WeldSet1Checksum = 0; }
                try
                {
                    WeldSet2Name = IsController ? conn.ReadStringAttribute(ModuleId + 1, Attributes.WeldController.WELDCTRL_WELD_WELDSET2_NAME_ATTR) : string.Empty;
                }
                catch (Exception) { WeldSet2Name = string.Empty; }
                try
                {
                    WeldSet2Checksum = IsController ? conn.ReadLongAttribute(ModuleId + 1, Attributes.WeldController.WELDCTRL_WELD_WELDSET2_CSUM_ATTR) : 0;
                }
                catch (Exception) { WeldSet2Checksum = 0; }

                try
                {
                    UserWeldSetName = IsController ? conn.ReadStringAttribute(ModuleId + 1, Attributes.WeldController.WELDCTRL_WELD_USERPARAMS_NAME_ATTR) : string.Empty;
                }
                catch (Exception) { UserWeldSetName = string.Empty; }
                try
                {
                    UserWeldSetChecksum = IsController ? conn.ReadLongAttribute(ModuleId + 1, Attributes.WeldController.WELDCTRL_WELD_USERPARAMS_CSUM_ATTR) : 0;
                }
                catch (Exception) { UserWeldSetChecksum = 0; }
                // CHECK EVSE PFC IF IS THIS MODULE
                if (this.IsEVPowerModule)
                {
                    try
                    {
                        WeldSet1Name = conn.ReadStringAttribute(ModuleId, Attributes.EVSEPowerModule.MOD_PFR_NAME_ATTR);
                        WeldSet1Checksum = conn.ReadLongAttribute(ModuleId, Attributes.EVSEPowerModule.MOD_PFR_CSUM_ATTR);
                        
                        WeldSet2Name = conn.ReadStringAttribute(ModuleId, Attributes.EVSEPowerModule.MOD_PLF_NAME_ATTR);
                        WeldSet2Checksum = conn.ReadLongAttribute(ModuleId, Attributes.EVSEPowerModule.MOD_PLF_CSUM_ATTR);
                    }
                    catch (Exception) { }
                }
                

            }
            catch (Exception e)
            {
                if (reThrow)
                {
                    throw;
                }
                PrivitixLogger.Error("PrivitixUpdaterModule", $"ReadModuleInfo failed to read the versions for ModuleId={ModuleId}: {e.Message}");
            }
        }

        /// <summary>
        /// Each flag is set when any embedded object has the matching class. Flags are only ever
        /// set to true, never cleared, so calling again with a different object list keeps flags
        /// from earlier calls.
        /// </summary>
        public void CheckModuleClass()
        {
            // if the module is null we cannot go through the module map... this function will be called again after module map is retrieved
            if (EmbeddedObjects == null || EmbeddedObjects.Count == 0) return;

            foreach (LEALObject embeddedObject in EmbeddedObjects)
            {
                
                switch (embeddedObject.ClassEnum)
                {
                    case ObjectClass.InWiFi:
                        IsWIFI = true;
                        break;
                    case ObjectClass.Pfc:
                        IsPFC = true;
                        break;
                    case ObjectClass.Cont:
                    case ObjectClass.DCont:
                        isCONT = true;
                        break;
                    case ObjectClass.Seq:
                    case ObjectClass.DSeq:
                        IsSEQ = true;
                        break;
                    case ObjectClass.EvsePfc:
                        IsEVPFC = true;
                        break;
                    case ObjectClass.EvseAhfm:
                        IsEVPowerModule = true;
                        break;
                    case ObjectClass.EvsePedestal:
                        IsEVPedestal = true;
                        break;
                    case ObjectClass.EvseCoordinator:
                        IsEVCoordinator = true;
                        break;
                }
            }
        }

        /// <summary>
        /// Reads the flash record map page by page with the READ_FL_REC_ACT action. Each reply
        /// starts with a two-byte record count followed by fixed-size records. Reading continues
        /// while a page comes back holding exactly MaxNumberFlashRecordToRead records, because a
        /// full page means more may follow.
        /// </summary>
        public Dictionary<int, PrivitixFirmwareFlashRecord> ReadFirmwareFlashRecords(LEAL.LEAL_Connection connection, bool reset = false)
        {
            if (!reset && firmwareFlashRecords != null && 0 < firmwareFlashRecords.Count)
            {
                return firmwareFlashRecords;
            }
            // The cache is replaced before the connection check. A call made while disconnected
            // therefore returns an empty map and drops the old records.
            firmwareFlashRecords = new Dictionary<int, PrivitixFirmwareFlashRecord>();
            if (null == connection || !connection.ModuleManager.CheckSystemConnected())
            {
                return firmwareFlashRecords;
            }

            int baseRecordId = 0;
            int numRecords = 0;
            byte[] baseData = new byte[1];

            do
            {
                byte[] byteArray = null;
                // The post-increment sends page 0 on the first pass, then 1, 2, and so on.
                baseData[0] = (byte)(baseRecordId++);
                try
                {
                    byteArray = connection.Action(this.ModuleId, Actions.General.READ_FL_REC_ACT, baseData);
                }
                catch (LEAL.ArcLinkError e)
                {
                    // Connection errors of this type are logged and then rethrown, so the caller
                    // sees the failure instead of a partial map. Records already read stay in the
                    // cache.
                    PrivitixLogger.Warn("Updater Module", $"Error reading flash records {e}");
                    throw;
                }

                // This should never happen, but safer to check to prevent array out of bound exception
                if (null == byteArray || 2 + PrivitixFirmwareFlashRecord.FlashRecordSize > byteArray.Length)
                {
                    break;
                }

                int index = 0;
                // BitConverter reads the count in host byte order, and conv_endian converts it to
                // the device's order.
                numRecords = LEAL.Functions.conv_endian(BitConverter.ToUInt16(byteArray, index));
                index += 2;

                for (int i = 0; i < numRecords; i++)
                {
                    PrivitixFirmwareFlashRecord record = new PrivitixFirmwareFlashRecord(byteArray, index);
                    if (null != record)
                    {
                        // The first record seen for each TypeId wins and later duplicates are
                        // dropped. For type ids 12, 13 and 9 they are dropped without a warning.
                        if (!firmwareFlashRecords.ContainsKey(record.TypeId))
                        {
                            firmwareFlashRecords.Add(record.TypeId, record);
                        }
                        else
                        {
                            if (12 != record.TypeId
                                && 13 != record.TypeId
                                && 9 != record.TypeId)
                            {
                                PrivitixLogger.Warn("updater Module", $"The file type: {record.TypeId} showed up twice in the flash file map, the second one is ignored");
                            }
                        }
                    }

                    // When less than a full record remains in the reply, the inner loop stops
                    // early. numRecords still holds the count the device claimed, and the loop
                    // condition tests that value.
                    index += PrivitixFirmwareFlashRecord.FlashRecordSize;
                    // sometimes the arraclink response packet does not reserved the byte array correctly.  protecting this reading.
                    if (byteArray.Length - index < PrivitixFirmwareFlashRecord.FlashRecordSize)
                    {
                        break;
                    }
                }
            } while (SydeRen.PrivitixFirmware.MaxNumberFlashRecordToRead == numRecords);

            return firmwareFlashRecords;
        }

        /// <summary>
        /// Looks up the enum member by its name and returns either its DescriptionAttribute text or
        /// its EnumImagePath. When the member has no such attribute, or the name matches no single
        /// member, the plain ToString name is returned.
        /// </summary>
        public static string GetEnumerationAttribute(Enum GenericEnum, bool description=false)
        {
            //https://stackoverflow.com/questions/20623096/get-description-value-from-enum
            Type genericEnumType = GenericEnum.GetType();
            MemberInfo[] memberInfo = genericEnumType.GetMember(GenericEnum.ToString());

            if ((memberInfo != null && memberInfo.Length > 0))
            {
                var _Attribs = description ? memberInfo[0].GetCustomAttributes(typeof(DescriptionAttribute), false) :
                    memberInfo[0].GetCustomAttributes(typeof(EnumImagePath), false);

                if ((_Attribs != null && _Attribs.Count() > 0))
                {
                    return description ? ((DescriptionAttribute)_Attribs.ElementAt(0)).Description : ((EnumImagePath)_Attribs.ElementAt(0)).ImagePath;
                }
            }
            return GenericEnum.ToString();
        }

        /// <summary>
        /// Sets ActionEnum, which notifies if it changed, and sets the default field directly. It
        /// also clears the step, the updating file and the config record. The role flags, the
        /// version properties and the flash record cache are left unchanged.
        /// </summary>
        public void Reset(UpdaterActionEnum defaultAction = UpdaterActionEnum.Action_NO)
        {
            ActionEnum = defaultAction;
            _defaultActionEnum = defaultAction;
            this.UpdateStep = UpdateStepEnum.None;
            this._updatingFile = string.Empty;
            _configRecord = null;
        }

        public bool DownloadInApplication()
        {
            // True only when CheckModuleClass found a WiFi object among the embedded objects.
            return this.IsWIFI;
        }

        /// <summary>
        /// hwRev must not be null, because it is trimmed straight away. Example: hwRev "L12345-2",
        /// configHwRev "L12345-1" and dash list "-1,-2". The substring test fails, the bases
        /// "L12345" are equal, and "-1,-2" contains "-2", so the result is true.
        /// </summary>
        private bool checkHwRevMatches(string hwRev, string configHwRev, string configHwRevDash)
        {
            hwRev = hwRev.Trim().ToUpper();
            configHwRev = configHwRev.Trim().ToUpper();

            // Any substring match is accepted. For example, "L12345" matches a config of
            // "L12345-1" before the base and dash comparison runs.
            if (configHwRev.Contains(hwRev))
            {
                return true;
            }

            string hwRevBase = PrivitixUpdaterModule.ExtractBaseStr(hwRev);
            string hwRevDash = PrivitixUpdaterModule.ExtractDashStr(hwRev);

            string configHwRevBase = PrivitixUpdaterModule.ExtractBaseStr(configHwRev);
            configHwRevDash = configHwRevDash.Trim().ToUpper();

            if (hwRevBase == configHwRevBase)
            {
                // A hwRev with no dash gives an empty hwRevDash, and every string contains the
                // empty string. Such a board therefore matches whenever the dash list is not
                // empty.
                if ((!string.IsNullOrEmpty(configHwRevDash) && configHwRevDash.ToUpper().Contains(hwRevDash))
                    || ((!string.IsNullOrEmpty(_hwRevOverride) && _hwRevOverride.Contains(hwRevDash))))
                {
                    return true;
                }
            }
            else
            {
                // When the bases differ, an "UNPROGRAMMED" board always matches. The four listed
                // board bases are treated as interchangeable with each other.
                if (hwRevBase == "UNPROGRAMMED")
                {
                    PrivitixLogger.Info("updater Module", "Allowing preassigned unprogrammed boards to match");
                    return true;
                }
                else if (hwRevBase == "L11088" || hwRevBase == "L12788" || hwRevBase == "L12748" || hwRevBase == "L12518")
                {
                    if (configHwRevBase == "L11088" || configHwRevBase == "L12788" || configHwRevBase == "L12748" || configHwRevBase == "L12518")
                    {
                        PrivitixLogger.Info("updater Module", $"Treating control board {hwRevBase} as equivalent to {configHwRevBase}");
                        return true;
                    }
                }
            }
            return false;
        }

        // new style with unified configuration
        public bool HardwareMatchConfig(PrivitixConfigRecord configRecord)
        {
            // Tries up to three HW_REV/HW_MATCH pairs in order. Each pair first checks for
            // case-insensitive equality and then uses the fuzzy check, but only when the matching
            // HW_MATCH key exists. SfPage, ConfigSet and HardwareRevision must not be null.
            if (configRecord.SfPage.ConfigSet.ContainsKey("HW_REV"))
            {
                // either straight lookup  header    hardware rev         CONFIG VALUE
                if (this.HardwareRevision.ToUpper() == configRecord.SfPage.ConfigSet["HW_REV"].ToUpper())
                {
                    return true;
                }
                // or the complicate lookup is checking base and "-XYZ" 
                else if (configRecord.SfPage.ConfigSet.ContainsKey("HW_MATCH")
                    && checkHwRevMatches(this.HardwareRevision, configRecord.SfPage.ConfigSet["HW_REV"], configRecord.SfPage.ConfigSet["HW_MATCH"]))
                {
                    
                    return true;
                }
            }

            if (configRecord.SfPage.ConfigSet.ContainsKey("HW_REV2"))
            {
                // either straight lookup  header    hardware rev         CONFIG VALUE
                if (this.HardwareRevision.ToUpper() == configRecord.SfPage.ConfigSet["HW_REV2"].ToUpper())
                {
                    return true;
                }
                // or the complicate lookup is checking base and "-XYZ" 
                else if (configRecord.SfPage.ConfigSet.ContainsKey("HW_MATCH2")
                    && checkHwRevMatches(this.HardwareRevision, configRecord.SfPage.ConfigSet["HW_REV2"], configRecord.SfPage.ConfigSet["HW_MATCH2"]))
                {
                    return true;
                }
            }

            if (configRecord.SfPage.ConfigSet.ContainsKey("HW_REV3"))
            {
                // either straight lookup  header    hardware rev         CONFIG VALUE
                if (this.HardwareRevision.ToUpper() == configRecord.SfPage.ConfigSet["HW_REV3"].ToUpper())
                {
                    return true;
                }
                // or the complicate lookup is checking base and "-XYZ" 
                else if (configRecord.SfPage.ConfigSet.ContainsKey("HW_MATCH3")
                    && checkHwRevMatches(this.HardwareRevision, configRecord.SfPage.ConfigSet["HW_REV3"], configRecord.SfPage.ConfigSet["HW_MATCH3"]))
                {
                    return true;
                }
            }
            return false;
        }

        public void ToggleActionEnum()
        {
            // The range test depends on the numeric order of the enum, with every update action
            // lying between Action_NEWVERSIONAVAILABLE and Action_CHANGE. Example: a skipped
            // module whose default is Action_MINORUPGRADE goes back to Action_MINORUPGRADE.
            if (this.ActionEnum == UpdaterActionEnum.Action_SKIP && (this._defaultActionEnum >= UpdaterActionEnum.Action_NEWVERSIONAVAILABLE && this._defaultActionEnum <= UpdaterActionEnum.Action_CHANGE))
            {
                this.ActionEnum = this._defaultActionEnum;
            }
            else if (this.ActionEnum >= UpdaterActionEnum.Action_NEWVERSIONAVAILABLE && this.ActionEnum <= UpdaterActionEnum.Action_CHANGE)
            {
                this.ActionEnum = UpdaterActionEnum.Action_SKIP;
            }
        }

        public bool CanBeUpdated()
        {
            // Tests the default rather than the current action, so a module the user has skipped
            // still reports that it can be updated.
            return (this._defaultActionEnum >= UpdaterActionEnum.Action_NEWVERSIONAVAILABLE && this._defaultActionEnum <= UpdaterActionEnum.Action_CHANGE);
        }

        public bool WillBeUpdated(bool updateIfSameVersion = true)
        {
            // Action_NEWVERSIONAVAILABLE and Action_SKIP return false. Action_SAMEVERSION counts
            // as an update only while updateIfSameVersion is true, which is the default.
            switch (this.ActionEnum)
            {
                case UpdaterActionEnum.Action_MAJORUPGRADE:
                case UpdaterActionEnum.Action_MINORUPGRADE:
                case UpdaterActionEnum.Action_MAJORDOWNGRADE:
                case UpdaterActionEnum.Action_MINORDOWNGRADE:
                case UpdaterActionEnum.Action_CHANGE:
                    return true;
                case UpdaterActionEnum.Action_SAMEVERSION:
                    if (updateIfSameVersion)
                    {
                        return true;
                    }
                    break;
            }
            return false;

        }

        public static string ExtractBaseStr(string inputStr)
        {
            // Returns the trimmed text before the first dash. For example, " L12345-2A " gives
            // "L12345", text with no dash is returned whole, and null or empty input gives an
            // empty string.
            if (!string.IsNullOrEmpty(inputStr))
            {
                inputStr = inputStr.Trim();
                if (inputStr.Contains("-"))
                {
                    return inputStr.Substring(0, inputStr.IndexOf("-", StringComparison.Ordinal));
                }
                else
                {
                    return inputStr;
                }
            }
            return string.Empty;
        }

        public static string ExtractDashStr(string inputStr)
        {
            if (!string.IsNullOrEmpty(inputStr))
            {
                // Returns the text from the first dash onward, dash included. For example, "
                // L12345-2A " gives "-2A", and input with no dash gives an empty string.
                if (inputStr.Contains("-"))
                {
                    inputStr = inputStr.Trim();
                    return inputStr.Substring(inputStr.IndexOf("-", StringComparison.Ordinal));
                }
            }
            return string.Empty;
        }
    }
}
