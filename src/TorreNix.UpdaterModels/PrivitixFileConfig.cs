using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DraveTec;

namespace TorreNix.UpdaterModels
{
    public class PrivitixFileConfig
    {
        /// <summary>
        /// Matches any line containing '[' or an alphanumeric run followed by ']', so a key=value
        /// line with a ']' in it is taken as a section header too.
        /// </summary>
        public static Regex SECTION_START = new Regex(@"[[a-zA-Z0-9]*]");
        public static string SOFTWARE_START = @"[SOFTWARE]";
        public static string SETUP_START = @"[SETUP]";
        public static string SFPAGE_START = @"[SFPAGE";
        public static string FILELOAD_OPTION_START = @"[FILELOADOPTION";
        public static string EEPREINIT_FACTORY_START = @"[EEPREINITFACTORY";
        /// <summary>
        /// This is a prefix of EEPREINITFACTORY. The ini reader therefore tests the FACTORY form
        /// first, and the same holds for EEINIT.
        /// </summary>
        public static string EEPREINIT_START = @"[EEPREINIT";
        public static string EEINIT_FACTORY_START = @"[EEINITFACTORY";
        public static string EEINIT_START = @"[EEINIT";
        public static string VALIDATE_START = @"[VALIDATE"; 

        protected List<PrivitixConfigRecord> configRecordList;

        protected string UserPassword { get; set; }
        public string ConfigFileName { get; protected set; }
        public string ConfigDirectory { get; protected set; }
        public bool ConfigFileReady { get; protected set; }
        public bool ConfigFileValid { get; protected set; }
        public PrivitixSetup ConfigSetup { get; protected set; } 
        public SystemConfigAccess Access { get; protected set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Rebuilt from the derived source when empty, so an emptied list refills on the next read.
        /// </summary>
        public List<PrivitixConfigRecord> ConfigRecordList
        {
            get
            {
                if ((configRecordList == null) || (0 == configRecordList.Count))
                    GetConfigRecordList();
                return configRecordList;
            }
        }
        protected PrivitixFileConfig()
        {
            UserPassword = string.Empty;
            ConfigFileName = string.Empty;
            ConfigFileReady = false;
            ConfigFileValid = false;
            ConfigSetup = null;
            ConfigDirectory = string.Empty;
        }
        protected PrivitixFileConfig(string configFilename)
        {
            UserPassword = string.Empty;
            ConfigFileName = configFilename;
            ConfigFileReady = false;
            ConfigFileValid = false;
            ConfigSetup = null;
            // Key files and files named in the setup are resolved against this directory.
            ConfigDirectory = String.IsNullOrEmpty(configFilename) ? string.Empty
                 : Path.GetDirectoryName(configFilename);
        }

        // this method erase the present config record sets
        // derived class has details as to what to erase
        public virtual void CleanConfigRecordSets()
        {
        }
        // derived class has this  method to fill in the config record sets
        // and it does so typically by opening a specified the config file (ini, lego, etc...)
        public virtual bool ReadConfigFile()
        {
            return false;
        }

        // derived class has this method to validate the setup section of the config file
        //   base class method denies the access
        protected virtual bool ValidateSetup()
        {
            return false;
        }

        //Support method for all classes drived from PrivitixFileConfig
        // this method returns the list of config records derived from a specified input config file.
        //     base class method does nothing except to return an empty list
        protected virtual List<PrivitixConfigRecord> GetConfigRecordList()
        {
            return new List<PrivitixConfigRecord>();
        }

        /// <summary>
        /// Ask the User to input the password
        /// if the password does not match the password in the key file, request the input
        /// for two more times.  If still does not get the right password, return false.
        /// Used when the key file is missing or an extra step of checking the key file
        /// </summary>
        /// <param name="promptUserPassword">DraveTec method with input of prompt, message and output as string</param>
        /// <param name="configKey">key file used to validate the password</param>
        /// <param name="reload">if true, only one input is requested</param>
        /// <param name="retries">allowable number of input by default is 3</param>
        /// <returns>true if the user input grants access</returns>
        private bool AuthenticateUserPassword(GetUserPassword promptUserPassword, SystemConfigKey
            configKey = null, bool reload = false, int retries = 3)
        {
            // At least one prompt is always shown.
            if (retries < 1)
                retries = 1;

            for (; retries > 0; retries--)
            {
                if (promptUserPassword == null)
                {
                    PrivitixLogger.Error("Updater Config", "The prompt for User password input is not setup, STOP");
                    return false;
                }

                string title = reload ? "Password Required" : "Invalid or missing key file";
                // The first-prompt wording only appears when retries starts at exactly 3. With any
                // other count every prompt says "Re-enter".
                string message = (retries == 3) ? "Enter" : "Password invalid.  Re-enter";
                message += " password:";
                string key = promptUserPassword.Invoke(title, message);

                // On a first load, an empty or cancelled input stops prompting at once. On reload,
                // an empty input is still checked.
                if (string.IsNullOrEmpty(key) && !reload)
                    return false;

                // A bypass password grants full access without consulting any key file.
                if (SystemConfigKey.IsBypassUserPassword(key))
                {
                    Access = SystemConfigAccess.AllAccess;
                    PrivitixLogger.Info("Updater Config", "User password authenticated and thus bypassed" 
                        + " the key file validation", null);
                    return true;
                }

                // With no key file, Access keeps whatever value it held before, so a grant from an
                // earlier validation still passes here.
                if (configKey != null)  
                  Access = configKey.GetPasswordKeyFileAccessLevel(ConfigFileName, key);

                if (Access > SystemConfigAccess.NoAccess)
                {
                    PrivitixLogger.Info("Updater Config", "User password passed the key file validation", null);
                    return true;
                }

                //exit after first try
                if (reload)
                    break;
            }

            // too many tries
            return false;
        }

    /// <summary>
    /// Validate that access to this system is allowed.
    /// The system is controlled by a set of validation rules and passwords defined in an 
    /// associated key file.  The key file must have the same filename base as the configuration 
    /// file unless the setup section names it. If the key file is missing, the user is prompted
    /// to input the password so that the operation is allowed.
    /// </summary>
    /// <param name="promptUserPassword">PromptUserPassword delegate</param>
    /// <param name="reload">bool reload</param>
    /// <returns>true if allowed, false if no access</returns>
    public bool ValidateAccess(GetUserPassword promptUserPassword, bool reload = false)
    {
        SystemConfigKey configKey = null;

        if (string.IsNullOrEmpty(ConfigFileName) || !File.Exists(ConfigFileName))
        {
            PrivitixLogger.Error("Updater Config", "ValidateKeyFile failed due to Config file " + (string.IsNullOrEmpty(ConfigFileName) ? "is null" : "does not exist"));
            return false;
        }
        string keyFilename = string.Empty;
        string password = string.Empty;

        if(ConfigSetup != null)
        {
            // The setup can name the key file relative to the config directory. Otherwise the key
            // file is the config path in upper case with ".INI" replaced by ".KEY", e.g.
            // "c:\cfg\a.ini" becomes "C:\CFG\A.KEY".
            keyFilename = !string.IsNullOrEmpty(ConfigSetup.UpdaterKey)
                ? FileFullPathName(ConfigSetup.UpdaterKey)
                : ConfigFileName.ToUpper().Replace(".INI", ".KEY");
        }

        // With no setup the key name stays empty, File.Exists is false, and access falls straight
        // to the password prompt.
        if (File.Exists(keyFilename))
        {
            configKey = new SystemConfigKey(ConfigFileName, keyFilename);
            // do not try to read the key file if soft reload 
            if (!reload)
            {
                // An empty password asks the key file alone to grant access.
                Access = configKey.GetPasswordKeyFileAccessLevel(ConfigFileName, password);
                if (Access > SystemConfigAccess.NoAccess)
                {
                    PrivitixLogger.Debug("Updater Config", "The configuration file " + ConfigFileName + " is validated by its key file.");
                    return true;
                }
            }
        }

        if (AuthenticateUserPassword(promptUserPassword, configKey, reload))
        {
            PrivitixLogger.Info("Updater Config", "The configuration key file " + ConfigFileName 
                            + " is missing, but user input the right password", null);
            return true;
        }

        PrivitixLogger.Error("Updater Config", "The config key file is missing and the" 
                + " User input a wrong password, user may  select another file");
        return false;
    }

    /// <summary>
    /// Check if the setup section and the access of the config file are valid
    /// </summary>
    /// <param name="promptUserPassword">delegation the prompt and validation</param>
    /// <param name="reload">if true, the soft reload will attempt to re-read the same file</param>
    /// <returns>true if the setup section and the access are valid, otherwise false</returns>
    public bool ValidateConfigFile(GetUserPassword promptUserPassword, bool reload = false)
    {
        // Setup is checked before access, so a malformed file never prompts for a password.
        if (!ValidateSetup())
            return ConfigFileValid = false;

        if (!ValidateAccess(promptUserPassword, reload))
            return ConfigFileValid = false;

        return ConfigFileValid = true;
    }

    /// <summary>
    /// The ConfigRecordList typically gets filled when a new config file is loaded
    /// this method resets the Referenced flag to false to all the rec in the list
    /// </summary>
    public void ResetRecordList()
    {
        if (configRecordList != null && 0 < configRecordList.Count)
        {
            foreach (PrivitixConfigRecord rec in configRecordList)
            {
                rec.Referenced = false;
            } 
        }
    }

    /// <summary>
    /// this virtual method has to be overridden by descendant classes
    /// to find the ConfigRecord matching the hardware revision and software version of the module
    /// </summary>
    /// <param name="updateMod">info holder for software hw and sw verions</param>
    /// <param name="access">configuration key and parameters such as user name and access level</param>
    /// <param name="act">output: suggested action on software update operation</param>
    public virtual PrivitixConfigRecord FindConfigRecord(PrivitixUpdaterModule updateMod, TorreNixAccess access, out UpdaterActionEnum act)
    {
        act = UpdaterActionEnum.Action_NO;
        return null;
    }
    /// <summary>
    /// Matches on file name and SwVersion. allowHWBypass is not used by this base version. A record
    /// with no SF page throws here.
    /// </summary>
    public virtual PrivitixConfigRecord FindConfigRecord(string swVersion, string fileName, bool allowHWBypass = false)
    {
        if (configRecordList != null && 0 < configRecordList.Count
                                     && !string.IsNullOrEmpty(swVersion)
                                     && !string.IsNullOrEmpty(fileName))
        {
            return configRecordList.FirstOrDefault(rec => rec.IniFileName == fileName
                                                          && rec.SfPage.SwVersion == swVersion);
        }

        return null;
    }
    protected string FileFullPathName(string localFileName)
    {
        return Path.Combine(ConfigDirectory, localFileName);
    }

    /// <summary>
    /// The file type is chosen by extension, ignoring case. Any other extension, or a missing file,
    /// gives null.
    /// </summary>
    public static PrivitixFileConfig CreatePrivitixConfigFile(string fileName)
    {
        if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
            return null;

        string extension = Path.GetExtension(fileName);
        if (string.Equals(".lego", extension, StringComparison.OrdinalIgnoreCase))
            return new PrivitixLegoConfig(fileName);
        if (string.Equals(".ini", extension, StringComparison.OrdinalIgnoreCase))
            return new PrivitixIniConfig(fileName);

        return null;
    }
}
}
