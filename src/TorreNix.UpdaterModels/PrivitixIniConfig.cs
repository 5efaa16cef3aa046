/*
 * Reads an INI-style updater config into ConfigRecordSets, one record per [SFPAGEn] section, keyed
 * by n. ReadConfigFile scans the file line by line. A section header changes currentSection, and
 * each body line goes to that section's AddReadLine. [SETUP] must come before any SF page, and
 * FILELOADOPTION, EE and VALIDATE sections must come after the SF page with the same number. After
 * a full read, each SF page builds its firmware list and every record takes the retry count from
 * the setup. ValidateSetup, FindConfigRecord and GetConfigRecordList then work on the filled
 * dictionary. CleanConfigRecordSets empties it, which is needed before a re-read because
 * ReadConfigFile returns early while records exist.
 */
using System.Collections.Generic;
using System.IO;


namespace TorreNix.UpdaterModels
{
    public class PrivitixIniConfig: PrivitixFileConfig
    {
        /// <summary>
        /// Keyed by the number in the [SFPAGEn] header; a repeated number makes Dictionary.Add
        /// throw while reading.
        /// </summary>
        public Dictionary<int, PrivitixConfigRecord> ConfigRecordSets;
       
        public PrivitixIniConfig()
        {
            ConfigRecordSets = new Dictionary<int, PrivitixConfigRecord>();

        }
        public PrivitixIniConfig(string configFileName)
            :
            base(configFileName)
        {
            ConfigRecordSets = new Dictionary<int, PrivitixConfigRecord>();
        }

        //Inherited methods overridden by the class
        // 1st group of class specialized methods
        // This virtual method erases the present configuration record sets 
        // in this method in this class, it erases both 
        //   this ini config record(ConfigRecordSets) and base class config record list (configRecordList)
        public override void CleanConfigRecordSets()
        {
            // Both collections are replaced. ReadConfigFile skips reading while ConfigRecordSets
            // is non-empty, so a reload must call this first.
            configRecordList = new List<PrivitixConfigRecord>();
            ConfigRecordSets = new Dictionary<int, PrivitixConfigRecord>();
        }

        // the setup section must exist with a supported updater revision
        // and at least one config record must have been read
        protected override bool ValidateSetup()
        {
            // Failure paths also set ConfigFileValid to false. The success path leaves it alone,
            // and ValidateConfigFile sets it afterwards.
            if (ConfigSetup == null || ConfigRecordSets == null || 0 == ConfigRecordSets.Count)
                return ConfigFileValid = false;

            if (string.IsNullOrEmpty(ConfigSetup.UpdaterRevision))
                return ConfigFileValid = false;

            var revision = ConfigSetup.UpdaterRevision.Trim();
            // ReSharper disable once ConvertIfStatementToReturnStatement
            if (IsGarsarexGoStandard(revision) || IsGarsarexGoAdvanced(revision))
                return true;

            return false;
        }

        private static bool IsGarsarexGoStandard(string rev)
        {
            // The pattern is not anchored and ignores case, so it may match anywhere in the
            // revision text. "lealgo version 3.0" passes, while "LEALGO VERSION 7.0" fails.
            return System.Text.RegularExpressions.Regex.IsMatch(rev, @"LEALGO VERSION [1-6]\.0",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        private static bool IsGarsarexGoAdvanced(string rev)
        {
            // Only advanced revision 1.0 is accepted, with the same case-insensitive, unanchored
            // match.
            return System.Text.RegularExpressions.Regex.IsMatch(rev, @"LEALGO ADVANCED VERSION 1\.0",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Walks the records in dictionary enumeration order and returns the first one that fits.
        /// With ModuleSelect access, an override version picks the record by exact SwVer. Without
        /// one, records are filtered by hardware base and software action. Without ModuleSelect,
        /// the SF page's combined hardware and software check decides.
        /// </summary>
        public override PrivitixConfigRecord FindConfigRecord(PrivitixUpdaterModule module, DraveTec.TorreNixAccess access, out UpdaterActionEnum action)
        {
            action = UpdaterActionEnum.Action_NO;
            if (ConfigRecordSets == null || 0 == ConfigRecordSets.Count)
                return null;

            foreach (var rec in ConfigRecordSets)
            {
                // Access is set by ValidateAccess and does not change inside the loop, so every
                // record goes through the same branch.
                if ((Access & SystemConfigAccess.ModuleSelect) == SystemConfigAccess.ModuleSelect)
                {
                    if (!string.IsNullOrEmpty(module.OverrideVersion))
                    {
                        // Exact, case-sensitive comparison with no hardware test; a match always
                        // yields Action_CHANGE.
                        if (rec.Value.SfPage.SwVer == module.OverrideVersion)
                        {
                            action = UpdaterActionEnum.Action_CHANGE;
                            return rec.Value;
                        }
                    }
                    else
                    {
                        bool hwbypass = rec.Value.CheckHwRev(module, access);
                        
                        // Removes the last dash suffix: "ABC123-04" has idx 6 and gives "ABC123".
                        // "-04" has idx 0, which is not above 0, so the whole trimmed string is
                        // kept.
                        var idx = module.HardwareRevision.LastIndexOf('-');
                        string hwRev = idx > 0
                            ? module.HardwareRevision.Substring(0, idx).Trim()
                            : module.HardwareRevision.Trim();
                        // An empty revision skips the hardware-base filter, so only the software
                        // check decides.
                        if (!string.IsNullOrEmpty(hwRev))
                        {
                            if (!rec.Value.SFPageInfo.HwBase.Contains(hwRev))
                                continue;
                        }

                        UpdaterActionEnum swAction = rec.Value.CheckActionOnSwVer(module, access);
                        if (swAction != UpdaterActionEnum.Action_NO)
                        {
                            //need to make sure that if the sw version is bypassing the hw, for some reason we were still getting
                            // the DOWNLOAD action instead of no action....
                            if(!hwbypass) swAction = UpdaterActionEnum.Action_NO;
                            // When hwbypass is false, the record is still returned, but with
                            // Action_NO.
                            action = swAction;
                            return rec.Value;
                        }
                    }
                }
                else
                {
                    // Action_NO and Action_HWINCOMPATIBLE move on to the next record. If no record
                    // fits, null is returned and action keeps the last value computed.
                    action = rec.Value.CheckActionOnHwRevSwVer(module, access);
                    if (action == UpdaterActionEnum.Action_NO || action == UpdaterActionEnum.Action_HWINCOMPATIBLE)
                        continue;
                    return rec.Value;
                }
            }
            return null;
        }

        public override bool ReadConfigFile()
        {
            // Once records exist the file is not read again; CleanConfigRecordSets must run first
            // to force a fresh read.
            if (ConfigRecordSets != null && 0 < ConfigRecordSets.Count)
                return true;

            // Cleared so a failed read leaves no setup from an earlier file and leaves
            // ConfigFileReady false.
            ConfigSetup = null;
            ConfigFileReady = false;
            var softwareSections = new List<PrivitixSFPage>();
            // Records store only the bare file name, while each SF page gets the full
            // ConfigFileName.
            string fileName = Path.GetFileName(ConfigFileName);

            if (ConfigRecordSets == null)
                ConfigRecordSets = new Dictionary<int, PrivitixConfigRecord>();

            // Errors from opening or reading the file are not caught here and reach the caller.
            using (StreamReader fileIn = File.OpenText(ConfigFileName ?? string.Empty))
            {
                string readLine;
                PrivitixConfigBase currentSection = null;

                while ((readLine = fileIn.ReadLine()) != null)
                {
                    int index;
                    PrivitixConfigRecord result;

                    // remove spaces and clean up the readline
                    readLine = readLine.Trim();

                    // if it is an empty line, skip 
                    if (0 == readLine.Length) continue;

                    // if the line reads starts with a separater, skip 
                    if (readLine.StartsWith(";")) continue;

                    //check for section start  = '[' and then   any alpha followed by "]"
                    if ((PrivitixFileConfig.SECTION_START.Match(readLine)).Success)
                    {
                        // The header regex succeeds for any line that contains ']'. A header that
                        // matches none of the branches leaves currentSection unchanged, so the
                        // lines after it keep going to the previous section.
                        if (readLine.StartsWith(PrivitixFileConfig.SETUP_START))
                        {
                            // A second [SETUP] replaces the setup object, and records already read
                            // are kept.
                            ConfigSetup = new PrivitixSetup();
                            currentSection = ConfigSetup;
                            continue;
                        }

                        if (readLine.StartsWith(PrivitixFileConfig.SFPAGE_START))
                        {
                            // the setup section cannot be missing or invalid nor
                            //   having invalid number of sc page definitions
                            if (null != ConfigSetup && 0 < ConfigSetup.SfPages)
                            {
                                // "[SFPAGE12]" becomes "12]" after the prefix is removed, then
                                // "12" after the ']' is cut, so index is 12. "[SFPAGE]" leaves "",
                                // which fails to parse.
                                var sfnumber = readLine.TrimStart().Remove(0, PrivitixFileConfig.SFPAGE_START.Length);
                                // ReSharper disable once PossibleNullReferenceException
                                var sfPageIndex = sfnumber.Remove(sfnumber.IndexOf("]", System.StringComparison.Ordinal));
                                if (!int.TryParse(sfPageIndex, out index))
                                {
                                    DraveTec.PrivitixLogger.Error("Updater Config", "Failed to get the index digit from the SFPage section header: " + readLine);
                                    return false;
                                }

                                var sfPage = new PrivitixSFPage(ConfigFileName);
                                result = new PrivitixConfigRecord(fileName, index, sfPage);
                                // Dictionary.Add throws if an earlier [SFPAGEn] already used this
                                // index.
                                ConfigRecordSets.Add(index, result);
                                currentSection = sfPage;
                                softwareSections.Add(sfPage);
                            }
                            else
                            {
                                // Also taken when the setup exists but declares zero or fewer SF
                                // pages.
                                DraveTec.PrivitixLogger.Error("Updater Config", "When reading config file, SFPage comes before the SETUP section. Stop further reading.");
                                return false;
                            }
                        }
                        else if (readLine.Contains(PrivitixFileConfig.FILELOAD_OPTION_START))
                        {
                            string sectionNumber = readLine.TrimStart().Remove(0, PrivitixFileConfig.FILELOAD_OPTION_START.Length);
                            // ReSharper disable once PossibleNullReferenceException
                            var sectionIndex = sectionNumber.Remove(sectionNumber.IndexOf("]", System.StringComparison.Ordinal));
                            if (!int.TryParse(sectionIndex, out index))
                            {
                                DraveTec.PrivitixLogger.Error("Updater Config", "Failed to get the index digit from the FILELOADOPTION section header: " + readLine);
                                return false;
                            }
                            // FILELOADOPTION lines are added to the existing SF page itself; no
                            // new section object is created.
                            result = ConfigRecordSets.TryGetValue(index, out result) ? result : null;
                            if (null == result)
                            {
                                DraveTec.PrivitixLogger.Error("Updater Config", "FILELOADOPTION Section: " + readLine + " does not have its SFPage yet");
                                return false;
                            }

                            currentSection = result.SfPage;
                        }
                        else if (readLine.Contains(PrivitixFileConfig.EEPREINIT_FACTORY_START))
                        {
                            // Tested before [EEPREINIT because "[EEPREINIT" is contained in
                            // "[EEPREINITFACTORY" headers. Swapping the order would send factory
                            // sections to EEPreInit. The same holds for EEINITFACTORY before
                            // EEINIT.
                            string sectionNumber = readLine.TrimStart().Remove(0, PrivitixFileConfig.EEPREINIT_FACTORY_START.Length);
                            // ReSharper disable once PossibleNullReferenceException
                            var sectionIndex = sectionNumber.Remove(sectionNumber.IndexOf("]", System.StringComparison.Ordinal));
                            if (!int.TryParse(sectionIndex, out index))
                            {
                                DraveTec.PrivitixLogger.Error("Updater Config", "Failed to get the index digit from the EEPreInitFactory section header: " + readLine);
                                return false;
                            }
                            result = ConfigRecordSets.TryGetValue(index, out result) ? result : null;
                            if (null == result)
                            {
                                DraveTec.PrivitixLogger.Error("Updater Config", "EEPreInitFactory Section: " + readLine + " does not have its SFPage yet");
                                return false;
                            }
                            // A repeated header for the same index replaces the section object and
                            // drops the lines read into the earlier one.
                            result.EEPreInitFactory = new PrivitixConfigBase();
                            currentSection = result.EEPreInitFactory;
                        }
                        else if (readLine.Contains(PrivitixFileConfig.EEPREINIT_START))
                        {
                            string sectionNumber = readLine.TrimStart().Remove(0, PrivitixFileConfig.EEPREINIT_START.Length);
                            // ReSharper disable once PossibleNullReferenceException
                            var sectionIndex = sectionNumber.Remove(sectionNumber.IndexOf("]", System.StringComparison.Ordinal));
                            if (!int.TryParse(sectionIndex, out index))
                            {
                                DraveTec.PrivitixLogger.Error("Updater Config", "Failed to get the index digit from the EEPreInit section header: " + readLine);
                                return false;
                            }
                            result = ConfigRecordSets.TryGetValue(index, out result) ? result : null;
                            if (null == result)
                            {
                                DraveTec.PrivitixLogger.Error("Updater Config", "EEPreInit Section: " + readLine + " does not have its SFPage yet");
                                return false;
                            }
                            result.EEPreInit = new PrivitixConfigBase();
                            currentSection = result.EEPreInit;
                        }
                        else if (readLine.Contains(PrivitixFileConfig.EEINIT_FACTORY_START))
                        {
                            string sectionNumber = readLine.TrimStart().Remove(0, PrivitixFileConfig.EEINIT_FACTORY_START.Length);
                            // ReSharper disable once PossibleNullReferenceException
                            var sectionIndex = sectionNumber.Remove(sectionNumber.IndexOf("]", System.StringComparison.Ordinal));
                            if (!int.TryParse(sectionIndex, out index))
                            {
                                DraveTec.PrivitixLogger.Error("Updater Config", "Failed to get the index digit from the EEInitFactory section header: " + readLine);
                                return false;
                            }
                            result = ConfigRecordSets.TryGetValue(index, out result) ? result : null;
                            if (null == result)
                            {
                                DraveTec.PrivitixLogger.Error("Updater Config", "EEInitFactory Section: " + readLine + " does not have its SFPage yet");
                                return false;
                            }
                            result.EEInitFactory = new PrivitixConfigBase();
                            currentSection = result.EEInitFactory;
                        }
                        else if (readLine.Contains(PrivitixFileConfig.EEINIT_START))
                        {
                            string sectionNumber = readLine.TrimStart().Remove(0, PrivitixFileConfig.EEINIT_START.Length);
                            // ReSharper disable once PossibleNullReferenceException
                            var sectionIndex = sectionNumber.Remove(sectionNumber.IndexOf("]", System.StringComparison.Ordinal));
                            if (!int.TryParse(sectionIndex, out index))
                            {
                                DraveTec.PrivitixLogger.Error("Updater Config", "Failed to get the index digit from the EEInit section header: " + readLine);
                                return false;
                            }
                            result = ConfigRecordSets.TryGetValue(index, out result) ? result : null;
                            if (null == result)
                            {
                                DraveTec.PrivitixLogger.Error("Updater Config", "EEInit Section: " + readLine + " does not have its SFPage yet");
                                return false;
                            }
                            result.EEInit = new PrivitixConfigBase();
                            currentSection = result.EEInit;
                        }
                        else if (readLine.Contains(PrivitixFileConfig.VALIDATE_START))
                        {
                            string sectionNumber = readLine.TrimStart().Remove(0, PrivitixFileConfig.VALIDATE_START.Length);
                            // ReSharper disable once PossibleNullReferenceException
                            var sectionIndex = sectionNumber.Remove(sectionNumber.IndexOf("]", System.StringComparison.Ordinal));
                            if (!int.TryParse(sectionIndex, out index))
                            {
                                DraveTec.PrivitixLogger.Error("Updater Config", "Failed to get the index digit from the Validate section header: " + readLine);
                                return false;
                            }
                            result = ConfigRecordSets.TryGetValue(index, out result) ? result : null;
                            if (null == result)
                            {
                                DraveTec.PrivitixLogger.Error("Updater Config", "Validate Section: " + readLine + " does not have its SFPage yet");
                                return false;
                            }
                            result.Validate = new PrivitixConfigBase();
                            currentSection = result.Validate;
                        }
                    }
                    else if (null != currentSection && !currentSection.AddReadLine(readLine))
                    {
                        // ErrorMessage is set only for a rejected body line; header failures above
                        // only write to the log.
                        ErrorMessage = "Error in " + ConfigFileName + " on this line:" + readLine;
                        DraveTec.PrivitixLogger.Error("Updater Config", "Error in " + ConfigFileName + " on this line: " + readLine);

                        fileIn.Close();
                        return false;
                    }
                }
            }

            // Reached only after the whole file was read. On any early return, records already
            // added stay in ConfigRecordSets, so a later call returns true at the top unless
            // CleanConfigRecordSets runs first.
            foreach (var sf in softwareSections)
            {
                sf.SetFirmwareList();
            }

            foreach (var rec in ConfigRecordSets)
            {
                // Without a setup section every record keeps its default of 3 retries.
                if (ConfigSetup != null)
                    rec.Value.SetSFRetries(ConfigSetup.SfRetries);
            }

           
            return ConfigFileReady = true;
        }

        // Support method for all classes derived from this base class
        // In this PrivitixIni derived class, this method returns the ConfigRecord list
        // of the elements taken from the ConfigRecordSets of PrivitixIni derived class
        protected override List<PrivitixConfigRecord> GetConfigRecordList()
        {
            // Rebuilt on each call from the dictionary's values. The base ConfigRecordList
            // property calls it when its list is null or empty.
            configRecordList = new List<PrivitixConfigRecord>();

            foreach (var element in ConfigRecordSets)
            {
                configRecordList.Add(element.Value);
            }
            return configRecordList;
        }
    }
}
