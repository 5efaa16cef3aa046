/*
 * Holds the state of one updatable module for data binding, with an attribute type that carries an
 * image path string. CommunityToolkit's source generator turns each [ObservableProperty] field
 * into a public property that raises change notifications. A few members are hand-written so they
 * can normalize values or notify a second property. The image file and action description are
 * computed from UpdaterAction and DefaultAction through static helpers on PrivitixUpdaterModule.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using SydeRen;
using DraveTec;


namespace TorreNix.UpdaterModels {
    /// <summary>
    /// Carries a single image path string, which is set through the constructor.
    /// </summary>
    public class EnumImagePath : Attribute {
        public string ImagePath { get; set; } = null;

        public EnumImagePath(string imagePath) {
            ImagePath = imagePath;
        }
    }


    public partial class PrivitixUpdaterModuleInfo : ObservableObject {

        [ObservableProperty]
        int moduleId = 0;

        [ObservableProperty]
        int siliconSerialNum = 0;

        int boardID = 0;
        /// <summary>
        /// Written by hand instead of generated; SetProperty raises PropertyChanged only when the
        /// new value differs from the stored one.
        /// </summary>
        public int BoardID { get { return boardID; } set { SetProperty(ref boardID, value); } }

        [ObservableProperty]
        string moduleModelName;

        [ObservableProperty]
        string moduleModelNumber;

        [ObservableProperty]
        string hardwareRevision;

        [ObservableProperty]
        string softwareVersion;

        [ObservableProperty]
        string newSoftwareVersion;

        /// <summary>
        /// Holds an empty string where callers see "None", so an unset override and an explicit
        /// "None" look the same.
        /// </summary>
        string overrideVersion;
        public string OverrideVersion {
            get {
                if(!string.IsNullOrEmpty(overrideVersion)) { return overrideVersion; }
                return "None";
            }
            set {
                // The "None" check ignores case: setting "none" stores an empty string, and the
                // getter then returns "None".
                string cleanValue = string.Equals(value, "None", StringComparison.OrdinalIgnoreCase) ? string.Empty : value;
                // SetProperty returns true only on an actual change, so the display notification
                // and debug log run only then.
                if(SetProperty(ref overrideVersion, cleanValue)) {
                    OnPropertyChanged(nameof(OverrideVersionDisplay));
                    PrivitixLogger.Debug("PrivitixUpdaterModuleInfo", $"OverrideVersion={cleanValue}");
                }
            }
        }

        /// <summary>
        /// Mirrors OverrideVersion, so it depends on the manual notification in the setter to
        /// refresh.
        /// </summary>
        public string OverrideVersionDisplay => OverrideVersion;

        [ObservableProperty]
        List<string> overrideSNumbers = new List<string> { "None" };

        [ObservableProperty]
        bool skipUpdateAllowed = false;

        [ObservableProperty]
        bool skipUpdate = false;

        [ObservableProperty]
        bool hardwareOverrideAllowed = false;

        [ObservableProperty]
        bool hardwareOverride = false;

        [ObservableProperty]
        ObservableCollection<PrivitixFirmware> firmwares;

        [ObservableProperty]
        UpdaterActionEnum updaterAction;

        [ObservableProperty]
        UpdaterActionEnum defaultAction;

        public string UpdaterActionImageFile => PrivitixUpdaterModule.GetEnumerationAttribute(UpdaterAction, false);
        public string ActionDescription => PrivitixUpdaterModule.GetActionDescription(UpdaterAction, DefaultAction);
        /// <summary>
        /// Is the inverse of HardwareOverrideAllowed.
        /// </summary>
        public bool ShowUpdateAction => !HardwareOverrideAllowed;

        public List<string> UserActionSelections {
            get {
                var res = new List<string>();
                // The range check relies on the declared order of the enum's values: any action
                // from Action_UPGRADE through Action_EXT_RESCUE offers skipping.
                if((UpdaterAction >= UpdaterActionEnum.Action_UPGRADE &&
                    UpdaterAction <= UpdaterActionEnum.Action_EXT_RESCUE)) {
                    res.Add("Skip Update");
                } else if(UpdaterAction == UpdaterActionEnum.Action_SKIP) {
                    res.Add("Update Module");
                }
                // Added in every case; for example, Action_SKIP yields ["Update Module", "Select
                // Firmware"], and an action outside the range yields only ["Select Firmware"].
                res.Add("Select Firmware");
                return res;
            }
        }
    }
}
