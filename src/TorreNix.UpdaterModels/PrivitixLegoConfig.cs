using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorreNix.UpdaterModels
{
    /// <summary>
    /// A .lego configuration: each line that is not blank or a ';' comment names an .ini
    /// configuration, relative to the .lego file's folder. Their records are used together, in
    /// the order the files are named; the first file's [SETUP] stands for all.
    /// </summary>
    public class PrivitixLegoConfig : PrivitixFileConfig
    {
        /// <summary>
        /// The .ini configurations the file names.
        /// </summary>
        public List<PrivitixIniConfig> IniConfigList { get; private set; } = new List<PrivitixIniConfig>();

        public PrivitixLegoConfig(string configFileName)
            :
            base(configFileName)
        {
        }

        public override void CleanConfigRecordSets()
        {
            configRecordList = new List<PrivitixConfigRecord>();
            IniConfigList = new List<PrivitixIniConfig>();
        }

        /// <summary>
        /// Reads every .ini file named; the configuration is ready only when all of them are.
        /// </summary>
        public override bool ReadConfigFile()
        {
            CleanConfigRecordSets();
            ConfigFileReady = false;
            foreach (var line in File.ReadAllLines(ConfigFileName).Select(l => l.Trim()))
            {
                if (line.Length == 0 || line.StartsWith(";")) continue;

                var ini = new PrivitixIniConfig(FileFullPathName(line));
                IniConfigList.Add(ini);
                if (!File.Exists(ini.ConfigFileName) || !ini.ReadConfigFile())
                {
                    ErrorMessage = ini.ErrorMessage ?? "Cannot read " + line;
                    return false;
                }
            }
            ConfigSetup = IniConfigList.FirstOrDefault()?.ConfigSetup;
            return ConfigFileReady = IniConfigList.Count > 0;
        }

        protected override bool ValidateSetup()
        {
            return IniConfigList.Count > 0 && IniConfigList.All(ini => ini.ConfigFileReady && ini.ConfigSetup != null);
        }

        /// <summary>
        /// The first record of the named files, in their order, that gives the module an action.
        /// </summary>
        public override PrivitixConfigRecord FindConfigRecord(PrivitixUpdaterModule module, DraveTec.TorreNixAccess access, out UpdaterActionEnum action)
        {
            action = UpdaterActionEnum.Action_NO;
            foreach (var ini in IniConfigList)
            {
                var record = ini.FindConfigRecord(module, access, out action);
                if (record != null)
                    return record;
            }
            return null;
        }

        protected override List<PrivitixConfigRecord> GetConfigRecordList()
        {
            return configRecordList = IniConfigList.SelectMany(ini => ini.ConfigRecordList).ToList();
        }
    }
}
