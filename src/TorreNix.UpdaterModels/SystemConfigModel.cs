/*
 * Finds, reads and validates an updater configuration file in .lego or .ini format, and exposes
 * its state and its page and firmware collections through change-notifying properties.
 * LocateAndValidateConfigFile picks a file from the last configuration folder or the application
 * folder, and may ask the user through the injected file-name delegate. It then hands the file to
 * ReadAndValidateConfigFile, which clears all state, creates and reads a PrivitixFileConfig, and
 * validates it with the injected password delegate. Page infos are built only from a configuration
 * that is both ready and valid. BuildSFPageFwInfos later fills FirmwareInfos for one selected
 * page. Set the delegates before locating a file, or no prompts appear.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using SydeRen;
using DraveTec;
using DraveTec.BaseClasses;
using DraveTec.CommonDefs;
using FluentFTP;

namespace TorreNix.UpdaterModels
{
    /// <summary>
    /// Model holding the updater system configuration.  The configuration data is contained in a
    /// configuration file in the .ini file format or the .lego file format.
    /// </summary>
    public class SystemConfigModel : ModelBase
    {
        internal const string ConfigFileLegoExt = ".lego";
        internal const string ConfigFileIniExt = ".ini";
        internal const int DefaultRetries = 3;
        internal const string InitOnlyToken = "[INIT_ONLY]";
        /// <summary>
        /// Used only by LocateAndValidateConfigFile; while this is null, no file dialog is offered
        /// and only an automatically found file can be loaded.
        /// </summary>
        private GetConfigFileName promptConfigFileName;
        /// <summary>
        /// Passed through to ValidateConfigFile, so it must be set before a file is read for its
        /// prompt to be available.
        /// </summary>
        private GetUserPassword promptUserPassword;
        private PopupMessage popupMessage;
        private ObservableCollection<ConfigSFPageInfo> _sfPageInfos;
        private ObservableCollection<PrivitixFirmwareInfo> _firmwareInfos;

        private string _configFileName;

        /// <summary>
        /// Convert a string number to uint.  The string number can either be in hex format (0xFF) or
        /// decimal (15).
        /// </summary>
        public static bool ConvertStringToUInt32(string inputStr, out uint intNum)
        {
            // Any exception, such as a null input failing at Trim, bad digits or a value above
            // uint.MaxValue, is caught and reported as false with intNum set to 0.
            try
            {
                var input = inputStr.Trim();
                // Only a lowercase or uppercase 0x prefix selects base 16: " 0x1F " trims to
                // "0x1F", the prefix is dropped and "1F" parses to 31, while "15" parses as
                // decimal 15.
                if (input.StartsWith("0x") || input.StartsWith("0X"))
                {
                    intNum = Convert.ToUInt32(input.Substring(2), 16);
                }
                else
                {
                    intNum = Convert.ToUInt32(input);
                }
            }
            catch
            {
                intNum = 0;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the collection of page info objects.
        /// </summary>
        public ObservableCollection<ConfigSFPageInfo> SFPageInfos
        {
            get => _sfPageInfos;
            private set
            {
                // Equals on two collections compares references, so assigning the same instance
                // again raises no PropertyChanged.
                if (Equals(value, _sfPageInfos)) return;
                _sfPageInfos = value;
                RaisePropertyChanged(nameof(SFPageInfos));
            }
        }

        public ObservableCollection<PrivitixFirmwareInfo> FirmwareInfos
        {
            get => _firmwareInfos;
            private set
            {
                if (Equals(value, _firmwareInfos)) return;
                _firmwareInfos = value;
                RaisePropertyChanged(nameof(FirmwareInfos));
            }
        }

        /// <summary>
        /// Attempt to locate the correct INI or LEGO configuration file in the provided directory.
        /// </summary>
        public static string FindConfigFile(string path)
        {
            string result = null;
            // Both lists are read before any choice is made, and GetFiles throws for a missing
            // folder, which reaches the caller.
            var legoFileList = Directory.GetFiles(path, "*" + ConfigFileLegoExt);
            var iniFileList = Directory.GetFiles(path, "*" + ConfigFileIniExt);
            // .lego files take precedence, and an ambiguous .lego set stops the search: a folder
            // with two .lego files and one .ini file returns null, while a folder with no .lego
            // file and one .ini file returns that .ini.
            if (legoFileList.Length > 1)
            {
                PrivitixLogger.Info("System Config", "Found more than one .lego configuration file.");
            }
            else if (legoFileList.Length == 1)
            {
                result = legoFileList.First();
            }
            else if (iniFileList.Length > 1)
            {
                PrivitixLogger.Info("System Config", "Found more than one .ini configuration file.");
            }
            else if (iniFileList.Length == 1)
            {
                result = iniFileList.First();
            }
            if (!string.IsNullOrEmpty(result)) PrivitixLogger.Info("System Config", "Found configuration file: " + result);
            return result;
        }

        public string ConfigDirectory { get; private set; }

        /// <summary>
        /// With no configuration loaded, FileConfig is null and both flags read as false.
        /// </summary>
        public bool ConfigReady => FileConfig?.ConfigFileReady ?? false;
        public bool ConfigValidated => FileConfig?.ConfigFileValid ?? false;
        public PrivitixSetup ConfigSetup => FileConfig?.ConfigSetup;

        /// <summary>
        /// Updater system configuration file object
        /// </summary>
        public PrivitixFileConfig FileConfig { get; set; }

        /// <summary>
        /// Filename of the system configuration file
        /// </summary>
        public string ConfigFileName
        {
            get => _configFileName;
            set
            {
                if (Equals(value, _configFileName)) return;
                _configFileName = value;
                RaisePropertyChanged(nameof(ConfigFileName));
            }
        }

        public string SystemConfigurationInfo
        {
            get
            {
                // An empty file name means nothing has been loaded, or the last read stopped
                // before the name was stored.
                if (string.IsNullOrEmpty(_configFileName))
                {
                    return string.Empty;
                }
                else if (!ConfigReady || !ConfigValidated)
                {
                    // Reports both flags at once; for example, a file that is ready but not valid
                    // reads as "Configuration file a.ini (Ready,  Invalid)".
                    return "Configuration file " + Path.GetFileName(ConfigFileName) +
                           (ConfigReady ? " (Ready, " : " (Not ready, ") +
                           (ConfigValidated ? " Valid)" : " Invalid)");
                }
                else
                {
                    return "File: " + Path.GetFileName(ConfigFileName);
                }
            }
        }

        public SystemConfigModel()
        {
            ClearSystemConfig();
        }

        public SystemConfigModel(string configFileName)
        {
            ClearSystemConfig();

            // A missing or empty name is logged and leaves the model in its cleared state, with no
            // exception.
            if (string.IsNullOrEmpty(configFileName) || !File.Exists(configFileName))
            {
                PrivitixLogger.Error("System Config",
                    "SystemConfigModel constructor has a non-existing config file");
                return;
            }

            ReadAndValidateConfigFile(configFileName);
        }

        public List<Tuple<string, string>> GetConfiguredSoftwareList()
        {
            var res = new List<Tuple<string, string>>();

            // Only INI-based configurations are listed, as pairs of software version and INI file
            // name; a LEGO configuration or no configuration logs a warning and returns an empty
            // list.
            if (FileConfig is PrivitixIniConfig)
            {
                if (FileConfig.ConfigRecordList != null && FileConfig.ConfigRecordList.Count > 0)
                {
                    foreach (var cfgRec in FileConfig.ConfigRecordList)
                    {
                        res.Add(new Tuple<string, string>(cfgRec.SfPage.SwVer, cfgRec.IniFileName));
                    }
                }
            }
            else
            {
                PrivitixLogger.Warn("NEXT", "Only support INI file");
            }

            return res;
        }

        private void ClearSystemConfig()
        {
            // The backing field is written directly, so clearing raises no ConfigFileName change,
            // while the two collections are replaced through their setters and do notify.
            _configFileName = string.Empty;
            ConfigDirectory = string.Empty;
            FileConfig = null;
            FirmwareInfos = new ObservableCollection<PrivitixFirmwareInfo>();
            SFPageInfos = new ObservableCollection<ConfigSFPageInfo>();
        }

        public PrivitixConfigRecord FindConfigRecord(PrivitixUpdaterModule updaterMod, TorreNixAccess access,
            out UpdaterActionEnum act)
        {
            // The out parameter needs a value before the null-conditional call, which is skipped
            // when FileConfig is null; in that case the caller gets Action_NO and a null record.
            act = UpdaterActionEnum.Action_NO;
            return FileConfig?.FindConfigRecord(updaterMod, access, out act);
        }

        private void BuildSFPageInfos()
        {
            var collInfos = new ObservableCollection<ConfigSFPageInfo>();
            // Firmware infos belong to a page selection, so they are emptied whenever the page
            // list is rebuilt.
            FirmwareInfos = new ObservableCollection<PrivitixFirmwareInfo>();
            var cfgRecords = FileConfig?.ConfigRecordList;
            if (cfgRecords != null && cfgRecords.Count > 0)
            {
                foreach (var cfgRec in FileConfig.ConfigRecordList)
                {
                    collInfos.Add(cfgRec.SFPageInfo);
                }
            }
            // The finished collection is assigned in one step, so bindings get a single
            // notification with the full list.
            SFPageInfos = collInfos;
        }

        public void Close()
        {
            ClearSystemConfig();
        }

        public void SetPromptUserPassword(GetUserPassword getUserPassword)
        {
            promptUserPassword = getUserPassword;
        }

        public void SetPromptConfigFileName(GetConfigFileName findConfigFileName)
        {
            promptConfigFileName = findConfigFileName;
        }

        public void SetPopupMessage(PopupMessage popupMessage)
        {
            this.popupMessage = popupMessage;
        }

        public void ReadAndValidateConfigFile(string fileName, bool reload = false)
        {
            // Clearing first means that a failed read never leaves data from a previously loaded
            // file behind.
            ClearSystemConfig();
            if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
            {
                // Keeping the folder lets a later LocateAndValidateConfigFile search next to this
                // file.
                ConfigDirectory = Path.GetDirectoryName(fileName);

                FileConfig = PrivitixFileConfig.CreatePrivitixConfigFile(fileName);
                if (FileConfig != null)
                {
                    FileConfig.ReadConfigFile();

                    // This early return also skips the ConfigFileName assignment at the end, so
                    // the name stays empty after a read that did not become ready.
                    if (!ConfigReady)
                    {
                        // A read that stopped before any SF page leaves no record to take it from.
                        if (FileConfig.ConfigRecordList.Count > 0 && FileConfig.ConfigRecordList[0].SfPage.ErrorMessage != null)
                        {
                            FileConfig.ErrorMessage = FileConfig.ConfigRecordList[0].SfPage.ErrorMessage;
                        }
                        return;
                    }

                    // Validation runs only on a configuration that read successfully, and the
                    // reload flag is passed through unchanged.
                    FileConfig.ValidateConfigFile(promptUserPassword, reload);
                    if (ConfigReady && ConfigValidated)
                    {
                        // If the file is not both ready and valid, SFPageInfos stays the empty
                        // collection created by ClearSystemConfig.
                        BuildSFPageInfos();
                    }
                }
                else
                {
                    PrivitixLogger.Error("Updater Config",
                        "System configuration failed to create configuration object for file  " +
                        (string.IsNullOrEmpty(fileName) ? "no file name" : fileName));
                }
            }
            // Reached when the file is missing, when no configuration object could be created, or
            // after validation, so it records the requested name even when nothing was loaded.
            ConfigFileName = fileName;
        }


        public void LocateAndValidateConfigFile(bool reload = false, TorreNixAccess access = (TorreNixAccess)0)
        {
            // ConfigDirectory is read before ReadAndValidateConfigFile clears it, so a reload
            // searches the folder of the current file.
            var configPath = string.IsNullOrEmpty(ConfigDirectory) ? AppDomain.CurrentDomain.BaseDirectory : ConfigDirectory;
            var configFileName = FindConfigFile(configPath);

            // The user is asked when a reload is requested or no single file was found, and only
            // if a prompt delegate is set.
            if ((reload || string.IsNullOrEmpty(configFileName)) && promptConfigFileName != null)
            {
                var filename = promptConfigFileName(configPath, "INI files (*.ini)|*.ini|LEGO files (*.lego)|*.lego");
                // A cancelled or nonexistent selection keeps the automatically found name, which
                // may be null and then leads to the error branch below.
                if (!string.IsNullOrEmpty(filename) && File.Exists(filename))
                {
                    configFileName = filename;
                    PrivitixLogger.Info("System Config", "User Selected config file: " + configFileName);
                }
            }

            if (!string.IsNullOrEmpty(configFileName))
            {
                ReadAndValidateConfigFile(configFileName, reload);
                // The extension check is case sensitive, so a ".LEGO" file skips this step, as does
                // a ".lego" file for which no configuration could be created.
                if (configFileName.EndsWith(ConfigFileLegoExt) && FileConfig is PrivitixLegoConfig legoCfg)
                {
                    // The first page message of the first sub-INI is copied even when it is null,
                    // which replaces any message set by the LEGO read.
                    if (legoCfg.IniConfigList.Count > 0 && legoCfg.IniConfigList[0].ConfigRecordList.Count > 0 &&
                        legoCfg.IniConfigList[0].ConfigRecordList[0].SfPage != null)
                    {
                        legoCfg.ErrorMessage = legoCfg.IniConfigList[0].ConfigRecordList[0].SfPage.ErrorMessage;
                    }
                }
            }
            else
            {
                PrivitixLogger.Error("System Config", "Failed to find or select a configuration file.");
            }
        }

        /// <summary>
        /// Build the firmware info collection for a page info object.
        /// </summary>
        public void BuildSFPageFwInfos(ConfigSFPageInfo pageInfo)
        {
            // Starting from an empty collection means that a page with no matching record, or no
            // firmwares, shows an empty firmware list.
            var collFwInfo = new ObservableCollection<PrivitixFirmwareInfo>();

            if (FileConfig?.ConfigRecordList != null && FileConfig.ConfigRecordList.Count > 0)
            {
                foreach (var cr in FileConfig.ConfigRecordList)
                {
                    // A record matches on both INI file name and INI index; if several match, the
                    // last one's firmwares are kept.
                    if (pageInfo.IniFileName == cr.IniFileName && pageInfo.IniIndex == cr.IniIndex)
                    {
                        if (cr.SfPage?.Firmwares != null)
                        {
                            collFwInfo = BuildSFPageFwInfos(cr.SfPage.Firmwares);
                        }
                    }
                }
            }
            FirmwareInfos = collFwInfo;
        }

        /// <summary>
        /// Fills in missing FirmwareInfo on each firmware before adding it, so the passed firmware
        /// objects are changed as a side effect.
        /// </summary>
        public static ObservableCollection<PrivitixFirmwareInfo> BuildSFPageFwInfos(IEnumerable<PrivitixFirmware> firmwares)
        {
            var collFwInfo = new ObservableCollection<PrivitixFirmwareInfo>();
            // Null or empty input returns a new empty collection rather than null, so callers can
            // bind to the result directly.
            if (firmwares != null && firmwares.Any())
            {
                foreach (var fw in firmwares)
                {
                    if (fw.FirmwareInfo == null) fw.SetFirmwareInfo();
                    collFwInfo.Add(fw.FirmwareInfo);
                }
            }

            return collFwInfo;
        }
    }
}
