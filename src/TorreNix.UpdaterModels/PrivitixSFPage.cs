/*
 * Models one firmware-update page built from a configuration file and decides what update a module
 * needs. AddMember is called once per line: page settings such as caption, hardware revisions,
 * target software version and DIP switches go into properties; named firmware lines go into a
 * typed list; indexed FILExxxN lines build per-index loading options. After all lines are read,
 * SetFirmwareList must run to turn the typed list (which takes priority) or the indexed options
 * into the Firmwares array. CheckActionForHwRevSwVer and its variants then compare a module's
 * reported hardware revision, DIP switches and software version against the page to choose an
 * UpdaterActionEnum.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LEAL.ArcLink;
using LEAL.FileOps;
using SydeRen;
using DraveTec;

namespace TorreNix.UpdaterModels
{
    /// <summary>
    /// One update page; configFolder, fixed at construction, is the base folder that every firmware
    /// file name from the configuration is combined with.
    /// </summary>
    [Serializable]

    public class PrivitixSFPage : PrivitixConfigBase
    {
        /// <summary>
        /// Collects the settings for one FILExxxN index until SetFirmwareList turns it into a
        /// firmware. AddFileParamter creates each entry with an empty file name and type -1, and
        /// the defaults here mean load in boot, no restart, no address, zero timeout and zero
        /// target.
        /// </summary>
        [Serializable]
        private class FirmwareFlexibleLoadingOptions
        {
            public FirmwareFlexibleLoadingOptions(string fileName, int typeId)
            {
                FileName = fileName;
                TypeId = typeId;
                LoadInBoot = true;
                NeedRestart = false;
                Address = PrivitixFirmware.NonExistAddressAndSize;
                TimeOut = 0;
                Target = 0;
            }
            public string FileName;
            public int TypeId;
            public bool LoadInBoot;
            public bool NeedRestart;
            public uint Address;
            public uint TimeOut;
            public uint Target;

        };

        private readonly string configFolder;          //this is not written out, and I use it to generate the full file names of the firmware to be downloaded.

        private int moduleNum;
        private int moduleId;
        private PrivitixFirmware[] firmwares;

        /// <summary>
        /// Exact upper-case keys handled by AddSFPageParameter. PARAM also appears in the firmware
        /// type tokens, so AddMember passes it on after storing it here.
        /// </summary>
        private string[] sfPageParameterTokens = new string[]{"CAPTION", "HW_REV", "HW_MATCH", "HW_REV2", "HW_MATCH2", "HW_REV3", "HW_MATCH3", "SOFT_REV",
                                                              "PARAM", "PRINT_LABEL", "RESTART_IN_BOOT", "MODULE", "MODULE_ID", "DIPS_BANK1", "ALLOW_NO_SAV_LOAD", "SKIP_SOFT_REV_VALIDATION" };

        /// <summary>
        /// Prefixes that take a numeric index suffix, such as FILENAME3. AddMember takes the first
        /// prefix the key starts with, so each ...ATTR entry must stay ahead of its shorter form:
        /// "FILEVALIDATEVERSIONATTR2" would otherwise match FILEVALIDATEVERSION and leave "ATTR2"
        /// as an index that fails to parse.
        /// </summary>
        private string[] firmwareParamTokens = new string[]{"FILENAME", "FILETYPE", "FILEADDRESS", "FILELOADSTATE", "FILERESTART", "FILETIMEOUT", "FILETARGET",
                                                            "FILEVALIDATESKIP", "FILEVALIDATECLASS", "FILEVALIDATEVERSIONATTR", "FILEVALIDATEVERSION",
                                                            "FILEVALIDATECHECKSUMATTR", "FILEVALIDATECHECKSUM"};

        /// <summary>
        /// Exact keys handled by AddTypedFirmware; each value has the form "file" or
        /// "file,address".
        /// </summary>
        private string[] firmwarTypeTokens = new string[]{"BOOT", "MAIN", "EN_MAIN", "WELD","WELD2", "WELDUSER", "PARAM",
                                                          "FPGA", "FGEN", "DSP", "SWBD", "CUSTOM1", "CUSTOM2", "WELD_USER",  //arraylink commands
                                                          "LN_MAIN", "LN_WELD", "LN_PARAM", "LN_FPGA", "LN_BOOT"            //ethernet commands not in arraylink
                                                         };

        private bool isActive;

        /// <summary>
        /// Highest FILExxxN index seen so far; SetFirmwareList walks indices from 0 up to this
        /// value.
        /// </summary>
        private int _maxFirmwareparams = 0;
        /// <summary>
        /// Created on the first indexed parameter line; stays null when the page uses only named
        /// firmware lines.
        /// </summary>
        private Dictionary<int, FirmwareFlexibleLoadingOptions> flexibleLoadingOptions = null;
        /// <summary>
        /// Created on the first named firmware line that succeeds; when it has entries,
        /// SetFirmwareList uses it and ignores the indexed options.
        /// </summary>
        private List<PrivitixFirmware> typedFirmwareList = null;

        /// <summary>
        /// Set by a line starting with "[INIT_ONLY]", matched case-insensitively; otherwise false
        /// from the constructors.
        /// </summary>
        public bool InitOnly { get; private set; }

        public bool IsActive
        {
            get { return isActive; }
            set { isActive = value; }
        }

        public string ErrorMessage { get; protected set; }

        public string Caption { get; private set; }      //used for the firmware update button and in some messages

        public string HwRev { get; private set; }        //the matched val
        public string HwMatch { get; private set; }      //can be a wildcard string of X
        public string HwRev2 { get; private set; }       //the matched val
        public string HwMatch2 { get; private set; }     //can be a wildcard string of X
        public string HwRev3 { get; private set; }       //the matched val
        public string HwMatch3 { get; private set; }     //can be a wildcard string of X

        public string SwVer { get; private set; }    //the version

        public string ParamFile { get; private set; }    //used to set up the PARAMxx= lines of the firmware files
        public string PrintLabel { get; private set; }   //end of update label

        public bool RestartInBoot { get; private set; }

        public bool AllowNoSAVFileLoad { get; private set; }

        public bool AdvancedFileLoad { get; private set; }

        public int ModuleNum
        {
            get { return moduleNum; }
        }
        public int ModuleId
        {
            get { return moduleId; }
        }

        public int DipsBank1 { get; private set; }

        public PrivitixWeldSet WeldSet { get; private set; }
        public PrivitixWeldSet WeldSet2 { get; private set; }
        public PrivitixWeldSet WeldSetUser { get; private set; }
        public PrivitixFirmware BootCode { get; private set; }

        public string ConfigFolder
        {
            get { return configFolder; }
        }


        public PrivitixFirmware[] Firmwares
        {
            get { return firmwares; }
            set { firmwares = value; }
        }

        /// <summary>
        /// Joins the non-empty hardware revisions with " &amp; " and adds the separator only after
        /// text already present. With HwRev "A", HwRev2 empty and HwRev3 "C", the result is "A
        /// &amp; C".
        /// </summary>
        public string HwBase
        {
            get
            {
                string s = string.Empty;
                s += string.IsNullOrEmpty(HwRev) ? string.Empty : HwRev;
                s += string.IsNullOrEmpty(HwRev2) ? string.Empty : (string.IsNullOrEmpty(s) ? string.Empty : " & ") + HwRev2;
                s += string.IsNullOrEmpty(HwRev3) ? string.Empty : (string.IsNullOrEmpty(s) ? string.Empty : " & ") + HwRev3;
                return s;
            }
        }
        /// <summary>
        /// Same joining as HwBase, applied to the three match lists.
        /// </summary>
        public string HwDash
        {
            get
            {
                string s = string.Empty;
                s += string.IsNullOrEmpty(HwMatch) ? string.Empty : HwMatch;
                s += string.IsNullOrEmpty(HwMatch2) ? string.Empty : (string.IsNullOrEmpty(s) ? string.Empty : " & ") + HwMatch2;
                s += string.IsNullOrEmpty(HwMatch3) ? string.Empty : (string.IsNullOrEmpty(s) ? string.Empty : " & ") + HwMatch3;
                return s;
            }
        }
        public string SwVersion
        {
            get { return SwVer; }
        }

        /// <summary>
        /// Zeroes KeepCount on each firmware; both constructors start Firmwares as an empty array,
        /// so this loop does nothing until a list has been built or assigned.
        /// </summary>
        public void ResetCount()
        {
            foreach (PrivitixFirmware f in Firmwares)
            {
                f.KeepCount = 0;
            }
        }

        /// <summary>
        /// Splits a sub-revision into a leading number, a letter group and a trailing number. The
        /// scan records the first letter and then the first digit after it. For "12AB3" that gives
        /// begin 2 and end 4, so main is 12, middle is "AB" and sub is 3. Characters that are
        /// neither letters nor digits are skipped by the scan but stay in the substrings, so "D,E"
        /// gives main -1, middle "D,E" and sub -1.
        /// </summary>
        private void ParseRev(string rev, out int mainNum, out int subNum, out string middle)
        {
            int nmain = -1;
            int nsub = -1;
            string smiddle = "";
            if (string.IsNullOrEmpty(rev))
            {
                mainNum = nmain;
                subNum = nsub;
                middle = smiddle;
                return;
            }
            char[] chs = rev.ToCharArray();
            int nbegin = -1;
            int nend = -1;
            for (int i = 0; i < chs.Length; i++)
            {
                if (char.IsLetter(chs[i]))
                {
                    if (nbegin == -1)
                        nbegin = i;
                }
                else
                {
                    if (char.IsDigit(chs[i]))
                    {
                        if (nbegin != -1)
                        {
                            nend = i;
                            break;
                        }
                    }
                }
            }
            // The text before the first letter, or the whole string when there are no letters,
            // goes through Convert.ToInt32, which throws FormatException if that text is not a
            // number. A revision that starts with a letter, such as "C2", has no leading number
            // and gives -1.
            if (nbegin == -1)
            {
                nmain = Convert.ToInt32(rev);
                nsub = -1;
                smiddle = "";
            }
            else
            {
                string mainPart = rev.Substring(0, nbegin);
                nmain = string.IsNullOrEmpty(mainPart) ? -1 : Convert.ToInt32(mainPart);
                if (nend != -1)
                {
                    nsub = Convert.ToInt32(rev.Substring(nend));
                    smiddle = rev.Substring(nbegin, nend - nbegin).ToUpper();
                }
                else
                {
                    nsub = nend;
                    smiddle = rev.Substring(nbegin).ToUpper();
                }
            }
            mainNum = nmain;
            subNum = nsub;
            middle = smiddle;
        }
        /// <summary>
        /// Decides whether a module revision hwRev satisfies one configured revision and its
        /// optional match list. An exact string match wins at once. Otherwise both are split at
        /// their last hyphen into a main and a sub part, and the main parts must be equal. For
        /// module "AB12-3C1" against config "AB12-3C", ParseRev gives 3,"C",1 and 3,"C",-1: the
        /// leading numbers and letters agree and the config has no trailing number, so the result
        /// is true.
        /// </summary>
        protected bool CheckHwMatch(string hwRev, string configHwRev, string configHwMatchList)
        {
            if (string.IsNullOrEmpty(hwRev) || string.IsNullOrEmpty(configHwRev)) return false;

            if (hwRev == configHwRev) return true;

            // The split only happens when the hyphen is past the first character; a string with no
            // hyphen, or one that starts with a hyphen, is taken whole as the main part.
            int n = hwRev.LastIndexOf('-');
            string mainRev = n > 0 ? hwRev.Substring(0, n).Trim() : hwRev.Trim();
            string subRev = n > 0 ? hwRev.Substring(n).Trim() : string.Empty;

            string subCfg = null;
            n = configHwRev.LastIndexOf('-');
            string mainCfg = n > 0 ? configHwRev.Substring(0, n).Trim() : configHwRev.Trim();
            if (n > 0)
            {
                subCfg = configHwRev.Substring(n + 1);
            }

            if (mainRev != mainCfg.Trim()) return false;

            if (string.IsNullOrEmpty(subRev) || subRev == "-") return true;  // a hyphen is just not added if no subRev char, means all good

            //here, if hwRev is L11038-C2, then main is L11038, and subRev is C2.  If hwCfg is L11038-C, then mainCfg is L11038, and subCfg is C

            if (string.IsNullOrEmpty(configHwMatchList) && string.IsNullOrEmpty(subCfg)) return true;   //no match list and no D, break out of all checks

            //so if no configHwMatchList we at least require the main rev matches, and the char ABCD match, ie
            //hwRev= L11038-C, and config= L11038-C(D)
            int nmain1, nsub1, nmain2, nsub2;
            string smid1, smid2;

            // subRev still holds its leading hyphen, so the hyphen is dropped here, while subCfg was
            // cut after it. ParseRev expects digits, then letters, then digits: "3B1" gives 3,
            // "B", 1; "3B" gives 3, "B", -1; "3" gives 3, -1, "".
            ParseRev(subRev.Substring(1), out nmain1, out nsub1, out smid1);
            ParseRev(subCfg, out nmain2, out nsub2, out smid2);    //can be L12936-D,E or some other possibility

            // When the config has no sub part, subCfg stays null and this comparison is skipped,
            // so only the match list can still accept the module. A config sub part with only a
            // number, such as "3", accepts every module sub-revision with the same leading number.
            if (!string.IsNullOrEmpty(subRev) && !string.IsNullOrEmpty(subCfg) && nmain1 == nmain2)
            {
                if (smid2.Equals(""))
                {
                    return true;
                }
                if (smid2.Equals(smid1))
                {
                    if (nsub2 == -1) return true;
                    if (nsub2 == nsub1) return true;
                }
            }

            // Without a match list, the sub-revision comparison above is the final test.
            if (string.IsNullOrEmpty(configHwMatchList)) return false;

            //parameter could also be L11038-CD for example, location of supported Rev
            string[] cfgSubs = configHwMatchList.Split(',');
            // Each comma-separated entry is trimmed and must start with subRev, which still holds
            // its hyphen. Entries are therefore written with a hyphen and may run past the
            // module's text: module sub "-3C" matches entry "-3CD".
            foreach (string cfgSub in cfgSubs)
            {
                if (cfgSub.Trim().StartsWith(subRev)) return true;
            }

            // When the main revision reads UNPROGRAMMED, any sub-revision is accepted at this
            // point, and the acceptance is logged.
            if (mainRev == "UNPROGRAMMED")
            {
                PrivitixLogger.Info("Module Config", "Allowing preassigned unprogrammed boards to match", null);
                return true;
            }

            // these are the four controller board types:
            if (mainRev == "L11088" || mainRev == "L12788" ||
                           mainRev == "L12748" || mainRev == "L12518")
            {
                if (mainCfg == "L11088" || mainCfg == "L12788" ||
                           mainCfg == "L12748" || mainCfg == "L12518")
                {
                    PrivitixLogger.Info("Module Config", "Treating control board " + mainRev + " as equivalent to " + mainCfg, null);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Hardware is compatible if any of the three revision and match-list pairs accepts hwRev;
        /// pairs left empty fail at once in CheckHwMatch. A DIP mismatch rejects the module only
        /// when DIPS_BANK1 was configured (not -1), the access level is Mfg, and the default
        /// parameter SystemUpdateEnforceDIPSMatch reads "T" or "TRUE" in any case. In every other
        /// case a mismatch is ignored.
        /// </summary>
        private bool checkHwCompatible(string hwRev, int dips, TorreNixAccess access)
        {
            if (CheckHwMatch(hwRev, HwRev, HwMatch) || CheckHwMatch(hwRev, HwRev2, HwMatch2) || CheckHwMatch(hwRev, HwRev3, HwMatch3))
            {

                if (DipsBank1 != -1 && dips != DipsBank1 && TorreNixAccess.Mfg == access)
                {
                    string enforceDipsMatch = PrivitixWeldCommonParams.DefaultStrParms["SystemUpdateEnforceDIPSMatch"];
                    if (!string.IsNullOrEmpty(enforceDipsMatch) && (enforceDipsMatch.ToUpper() == "T" || enforceDipsMatch.ToUpper() == "TRUE"))
                    {
                        PrivitixLogger.Info("Module Config", "Mismatched DIPS for " + hwRev + ": module " + dips + "config = " + DipsBank1 + ", exclude this module from the update module list");
                        return false;
                    }
                }

                return true;
            }
            return false;
        }

        private float GetNumberFromString(string inputStr, out string leftoverStr)
        {
            //look for first non digit non '.',then we got a number
            if (string.IsNullOrEmpty(inputStr))
            {
                leftoverStr = string.Empty;
                return 0.0f;
            }

            int i = 0;
            bool hasPoint = false;
            for (i = 0; i < inputStr.Length; ++i)
            {
                if (inputStr[i] == '.' && !hasPoint)
                {
                    hasPoint = true;  //allow only one '.'
                }
                else
                {
                    if (!Char.IsDigit(inputStr[i]))
                    {
                        break;  //break if it is not a digit
                    }
                }
            }

            float val = 0;
            if (i == 0)
            {
                leftoverStr = string.Empty;
            }
            else
            {
                leftoverStr = i == inputStr.Length ? string.Empty : inputStr.Substring(i);
                string numPart = inputStr.Substring(0, i);
                if (!Single.TryParse(numPart, out val))
                {
                    val = 0.0f;   //hopefully never happens
                }

            }
            return val;
        }

        /// <summary>
        /// Compares the module's version swVer with the page's target configSwVer. Both are split
        /// on '_' and '-', and the first piece is treated as a prefix. Different prefixes give
        /// CHANGE, except when they are the same length (more than 2), agree in every character but
        /// the last, and the module's last character is a digit while the config's is a letter. For
        /// example, "PR7" against "PRA" gives MINORUPGRADE.
        /// </summary>
        public UpdaterActionEnum CheckSwAction(string swVer, string configSwVer)
        {
            if (string.IsNullOrEmpty(swVer) || string.IsNullOrEmpty(configSwVer)) return UpdaterActionEnum.Action_NO;

            if (swVer == configSwVer) return UpdaterActionEnum.Action_SAMEVERSION;

            string[] swParts = swVer.Trim().Split(new[] { '_', '-' });
            string[] configSwParts = configSwVer.Trim().Split(new[] { '_', '-' });
            if (swParts[0] != configSwParts[0])
            {
                // multiple versions of WA-6000... (4.2.7) check if L52000 vs L17000 are the same version
                if (swParts[0].Length > 2 && swParts[0].Length == configSwParts[0].Length)
                {
                    int len = swParts[0].Length;
                    if (swParts[0].Substring(0, len - 1) == configSwParts[0].Substring(0, len - 1) &&
                        Char.IsDigit(swParts[0][len - 1]) && Char.IsLetter(configSwParts[0][len - 1]))
                        return UpdaterActionEnum.Action_MINORUPGRADE;
                }
                return UpdaterActionEnum.Action_CHANGE;
            }

            // A version with no suffix going to one with a suffix counts as a major upgrade, and
            // the reverse as a major downgrade.
            if (1 == swParts.Length && 1 < configSwParts.Length)
                return UpdaterActionEnum.Action_MAJORUPGRADE;
            if (1 < swParts.Length && 1 == configSwParts.Length)
                return UpdaterActionEnum.Action_MAJORDOWNGRADE;

            //the version string is of form a.b.c

            string swVersionPart = swVer.Trim().Substring(swParts[0].Length + 1);
            string configVersionPart = configSwVer.Trim().Substring(configSwParts[0].Length + 1);
            // The text after the prefix and its separator is split again, also on '.', so
            // "PR-4.3.5" yields the fields 4, 3 and 5.
            string[] swFields = swVersionPart.Split(new[] { '_', '-', '.' });
            string[] configFields = configVersionPart.Split(new[] { '_', '-', '.' });

            // The first field decides major changes and later fields decide minor ones. For module
            // "PR-4.3.5" and config "PR-4.4", the first fields tie and then 3 against 4 gives
            // MINORUPGRADE. When all shared fields tie, the side with more fields counts as newer:
            // "PR-4.3" against "PR-4.3.1" gives MINORUPGRADE.
            int diff = 0;
            diff = CompareVersions(swFields[0], configFields[0]);
            if (diff > 0)
                return UpdaterActionEnum.Action_MAJORUPGRADE;

            if (diff < 0)
                return UpdaterActionEnum.Action_MAJORDOWNGRADE;

            int i;
            for (i = 1; i < swFields.Length && i < configFields.Length; i++)
            {
                diff = CompareVersions(swFields[i], configFields[i]);
                if (diff > 0)
                    return UpdaterActionEnum.Action_MINORUPGRADE;
                if (diff < 0)
                    return UpdaterActionEnum.Action_MINORDOWNGRADE;
            }

            if (i < swFields.Length)
                return UpdaterActionEnum.Action_MINORDOWNGRADE;
            if (i < configFields.Length)
                return UpdaterActionEnum.Action_MINORUPGRADE;
            return UpdaterActionEnum.Action_SAMEVERSION;
        }

        /// <summary>
        /// Returns a positive value when toVer is newer and a negative one when fromVer is newer.
        /// An empty field ranks below any non-empty one. Two fields made only of letters compare
        /// ordinally, so "a" to "b" is positive. In every other case both fields become integers
        /// and the result is their difference: "3" to "5" gives 2.
        /// </summary>
        private int CompareVersions(string fromVer, string toVer)
        {
            // Handle null or empty values
            bool emptyFromVer = String.IsNullOrEmpty(fromVer);
            bool emptyToVer = String.IsNullOrEmpty(toVer);
            if (emptyFromVer && emptyToVer)
                return 0;
            if (emptyFromVer)
                return 1;
            if (emptyToVer)
                return -1;

            // Compare character values
            if (fromVer.All(Char.IsLetter) && toVer.All(Char.IsLetter))
                return String.CompareOrdinal(toVer, fromVer);

            // Convert to numbers
            int from_val;
            // Letters are stripped before a second parse, so "5f" counts as 5. A field made only
            // of letters, when the other field has digits, strips to empty text, fails to parse
            // and counts as 0, since TryParse sets its out value to 0 on failure.
            if (!int.TryParse(fromVer, out from_val))
            {
                // handle alpha numeric values like 5f and 5l from 4.3.5fH6
                fromVer = System.Text.RegularExpressions.Regex.Replace(fromVer, @"[^0-9.]", "");
                int.TryParse(fromVer, out from_val);
            }

            int to_val;
            if (!int.TryParse(toVer, out to_val))
            {
                // handle alpha numeric values like 5f and 5l from 4.3.5fH6
                toVer = System.Text.RegularExpressions.Regex.Replace(toVer, @"[^0-9.]", "");
                int.TryParse(toVer, out to_val);
            }

            return to_val - from_val;
        }

        /// <summary>
        /// Full check for a module. A missing hardware or software version gives Action_NO, with an
        /// error logged only for Mfg access. Incompatible hardware gives Action_HWINCOMPATIBLE and
        /// is always logged. Otherwise the result is CheckSwAction, with the module's version as
        /// the current one and SwVer as the target.
        /// </summary>
        public UpdaterActionEnum CheckActionForHwRevSwVer(PrivitixUpdaterModule module, TorreNixAccess access)
        {
            if (string.IsNullOrEmpty(module.HardwareRevision) || string.IsNullOrEmpty(module.SoftwareVersion))
            {
                if (TorreNixAccess.Mfg == access)
                {
                    PrivitixLogger.Error("Module Config", "Module hardware or software version is not specified.");
                }
                return UpdaterActionEnum.Action_NO;
            }
            if (!checkHwCompatible(module.HardwareRevision, module.Dips, access))
            {
                PrivitixLogger.Info("Module Config", "Module hardware revision " + module.HardwareRevision + " is not compatible with software " + SwVer + ".  Check hardware requirements in configuration file.");
                return UpdaterActionEnum.Action_HWINCOMPATIBLE;
            }

            UpdaterActionEnum swAction = CheckSwAction(module.SoftwareVersion, SwVer);
            if (TorreNixAccess.Mfg == access)
            {
                PrivitixLogger.Info("Module Config", string.Format("Software action: {0}.", swAction));
            }
            return swAction;
        }

        /// <summary>
        /// Runs only the hardware and DIP-switch part of CheckActionForHwRevSwVer; a module with no
        /// hardware revision fails.
        /// </summary>
        public bool CheckHwRev(PrivitixUpdaterModule module, TorreNixAccess access)
        {
            if (string.IsNullOrEmpty(module.HardwareRevision)) return false;
            if (!checkHwCompatible(module.HardwareRevision, module.Dips, access)) return false;

            return true;
        }

        /// <summary>
        /// Software comparison only; hardware revision and DIP switches are not examined.
        /// </summary>
        public UpdaterActionEnum CheckActionForSwVer(PrivitixUpdaterModule module, TorreNixAccess access)
        {
            if (string.IsNullOrEmpty(module.SoftwareVersion)) return UpdaterActionEnum.Action_NO;
            return CheckSwAction(module.SoftwareVersion, SwVer);
        }

        /// <summary>
        /// Stores one page setting from an already trimmed value and returns false only for a key
        /// it does not handle. The value is stored as given, with no checking, for the string
        /// settings.
        /// </summary>
        private bool AddSFPageParameter(string token, string value)
        {
            switch (token)
            {
                case "CAPTION":
                    Caption = value;
                    break;
                case "HW_REV":
                    HwRev = value;
                    break;
                case "HW_MATCH":
                    HwMatch = value;
                    break;
                case "HW_REV2":
                    HwRev2 = value;
                    break;
                case "HW_MATCH2":
                    HwMatch2 = value;
                    break;
                case "HW_REV3":
                    HwRev3 = value;
                    break;
                case "HW_MATCH3":
                    HwMatch3 = value;
                    break;
                case "SOFT_REV":
                    SwVer = value;
                    break;
                case "PARAM":
                    ParamFile = value;
                    break;
                case "PRINT_LABEL":
                    PrintLabel = value;
                    break;
                // Only the integer 1 turns this on; text such as "true" or "yes" leaves it false.
                case "RESTART_IN_BOOT":
                    int restartInBootValue;
                    if (!string.IsNullOrEmpty(value) && int.TryParse(value, out restartInBootValue))
                        RestartInBoot = (1 == restartInBootValue);
                    else
                        RestartInBoot = false;
                    break;
                case "MODULE":
                    // A value that is not an integer leaves -1 in place of the 0 that TryParse
                    // writes on failure; MODULE_ID below follows the same rule.
                    if (!(!string.IsNullOrEmpty(value) && int.TryParse(value, out moduleNum)))
                        moduleNum = -1;
                    break;
                case "MODULE_ID":
                    if (!(!string.IsNullOrEmpty(value) && int.TryParse(value, out moduleId)))
                        moduleId = -1;
                    break;
                // Accepts a plain integer or switch names S1 to S8, each setting bit (n-1). "S1
                // S3" gives 1 | 4 = 5. A result of 0, including an explicit "0", is stored as -1,
                // which turns off the DIP check in checkHwCompatible.
                case "DIPS_BANK1":
                    string valPart = value;
                    int dips;
                    if (!int.TryParse(valPart, out dips))
                    {
                        dips = 0;
                        for (int switchNum = 1; switchNum <= 8; ++switchNum)
                        {
                            string switchName = "S" + switchNum.ToString();
                            if (valPart.Contains(switchName))
                                dips |= (1 << (switchNum - 1));
                        }
                    }
                    DipsBank1 = (dips == 0) ? -1 : dips;
                    break;
                case "ALLOW_NO_SAV_LOAD":
                    int allowNoSavValue;
                    if (!string.IsNullOrEmpty(value) && int.TryParse(value, out allowNoSavValue))
                        AllowNoSAVFileLoad = (1 == allowNoSavValue);
                    else
                        AllowNoSAVFileLoad = false;
                    break;
                case "SKIP_SOFT_REV_VALIDATION":
                    //no longer available
                    break;
                default: return false;
            }

            return true;
        }

        /// <summary>
        /// Applies one indexed parameter to its entry and creates that entry with default settings
        /// the first time the index appears. The entry is created before the value is checked, so a
        /// rejected FILETYPE or FILEADDRESS still leaves an entry behind; the method then returns
        /// false.
        /// </summary>
        private bool AddFileParamter(string token, int index, string paramValue)
        {
            if (flexibleLoadingOptions == null)
            {
                flexibleLoadingOptions = new Dictionary<int, FirmwareFlexibleLoadingOptions>();
            }

            if (!flexibleLoadingOptions.ContainsKey(index))
            {
                if (_maxFirmwareparams < index)
                {
                    _maxFirmwareparams = index;
                }
                flexibleLoadingOptions.Add(index, new FirmwareFlexibleLoadingOptions(string.Empty, -1));
            }

            if (!flexibleLoadingOptions.ContainsKey(index))
            {
                return false;
            }

            FirmwareFlexibleLoadingOptions properties = flexibleLoadingOptions[index];

            switch (token)
            {
                case "FILENAME":
                    // Relative names are resolved against the folder of the configuration file;
                    // with an empty folder the name is used unchanged.
                    properties.FileName = Path.Combine(configFolder, paramValue);
                    break;
                case "FILETYPE":
                    int typeId;
                    if (!int.TryParse(paramValue, out typeId))
                    {
                        return false;
                    }
                    properties.TypeId = typeId;
                    break;
                case "FILEADDRESS":
                    uint address;
                    if (!SystemConfigModel.ConvertStringToUInt32(paramValue, out address))
                    {
                        return false;
                    }
                    properties.Address = address;
                    break;
                case "FILELOADSTATE":
                    // The value "0" means load in boot, and any other value means load outside
                    // boot; FILERESTART is the opposite, where any value other than "0" requests a
                    // restart.
                    properties.LoadInBoot = (paramValue == "0");
                    break;
                case "FILERESTART":
                    properties.NeedRestart = (paramValue != "0");
                    break;
                // An unparsable timeout or target falls back to 0 instead of rejecting the line.
                case "FILETIMEOUT":
                    uint timeout;
                    if (!SystemConfigModel.ConvertStringToUInt32(paramValue, out timeout))
                    {
                        timeout = 0;
                    }
                    properties.TimeOut = timeout;
                    break;
                case "FILETARGET":
                    uint target;
                    if (!SystemConfigModel.ConvertStringToUInt32(paramValue, out target))
                    {
                        target = 0;
                    }
                    properties.Target = target;
                    break;
                // These validation keys are accepted, so AddMember counts them as handled, but
                // nothing is stored.
                case "FILEVALIDATESKIP":
                case "FILEVALIDATECLASS":
                case "FILEVALIDATEVERSIONATTR":
                case "FILEVALIDATEVERSION":
                case "FILEVALIDATECHECKSUMATTR":
                case "FILEVALIDATECHECKSUM": 
                    break;

                default: return false;
            }

            return true;
        }

        /// <summary>
        /// Must run after every AddMember call for the page. A non-empty typed list wins and clears
        /// AdvancedFileLoad. With no indexed options, Firmwares is left unchanged. If Firmwares
        /// already holds entries, it is emptied and false is returned, so a second call on a page
        /// built from indexed options ends with no firmware. Otherwise the indexed entries are
        /// built and AdvancedFileLoad is set.
        /// </summary>
        public bool SetFirmwareList()
        {
            if (typedFirmwareList != null && typedFirmwareList.Count > 0)
            {
                firmwares = typedFirmwareList.ToArray();
                AdvancedFileLoad = false;
                return true;
            }

            if (flexibleLoadingOptions == null || flexibleLoadingOptions.Count == 0)
            {
                return true;
            }

            if (firmwares != null && firmwares.Length > 0)
            {
                firmwares = new PrivitixFirmware[0];
                PrivitixLogger.Warn("System Config", "The SFPage already has firmware configured before processing the parameter info");

                return false;
            }

            AdvancedFileLoad = true;

            // The array holds one slot per entry, filled in ascending index order whatever order
            // the lines had. Indices 0, 2 and 5 give three firmwares in that order, and the gaps
            // are skipped.
            firmwares = new PrivitixFirmware[flexibleLoadingOptions.Count];
            int n = 0;
            for (int i = 0; i <= _maxFirmwareparams; ++i)
            {
                if (flexibleLoadingOptions.ContainsKey(i))
                {
                    FirmwareFlexibleLoadingOptions _tempFileOption = flexibleLoadingOptions[i];

                    // TypeId is cast directly to FirmwareFileType. An entry with no FILETYPE line
                    // keeps -1 and takes the default branch.
                    switch ((FirmwareFileType)_tempFileOption.TypeId)
                    {
                        case FirmwareFileType.VardaBoot:
                            BootCode = new PrivitixFirmware(_tempFileOption.FileName, _tempFileOption.TypeId, _tempFileOption.LoadInBoot,
                                                        _tempFileOption.NeedRestart, _tempFileOption.Address);
                            if (BootCode != null)
                            {
                                firmwares[n] = BootCode;
                                ++n;
                            }
                            break;
                        // Weld-set entries use only the file name; address, load state, restart,
                        // timeout and target from the options are not passed on. Each one also
                        // sets the matching WeldSet property.
                        case FirmwareFileType.WeldSets: //this is dev type so no overwrite when loaded to Privitix
                            WeldSet = new PrivitixWeldSet(_tempFileOption.FileName, FirmwareFileType.WeldSets,
                                                      PrivitixFirmware.NonExistAddressAndSize);
                            if (WeldSet != null)
                            {
                                WeldSet.SetWeldSetDevFormat();    //make sure this runs on device as dev type
                                firmwares[n] = WeldSet;
                                ++n;
                            }
                            break;
                        case FirmwareFileType.WeldSets2:
                            WeldSet2 = new PrivitixWeldSet(_tempFileOption.FileName, FirmwareFileType.WeldSets2, PrivitixFirmware.NonExistAddressAndSize);
                            if (WeldSet2 != null)
                            {
                                WeldSet2.SetWeldSetDevFormat();    //make sure this runs on device as dev type
                                firmwares[n] = WeldSet2;
                                ++n;
                            }
                            break;
                        case FirmwareFileType.WeldSetsUser:
                            WeldSetUser = new PrivitixWeldSet(_tempFileOption.FileName, FirmwareFileType.WeldSetsUser,
                                                          PrivitixFirmware.NonExistAddressAndSize);
                            if (WeldSetUser != null)
                            {
                                WeldSetUser.SetWeldSetDevFormat();    //make sure this runs on device as dev type
                                firmwares[n] = WeldSetUser;
                                ++n;
                            }
                            break;
                        default:
                            // Only this branch passes timeout and target through to the firmware.
                            PrivitixFirmware tempfirmware = new PrivitixFirmware(_tempFileOption.FileName, _tempFileOption.TypeId,
                                                                         _tempFileOption.Address,
                                                                         _tempFileOption.LoadInBoot, _tempFileOption.NeedRestart, _tempFileOption.TimeOut, _tempFileOption.Target);

                            if (tempfirmware != null)
                            {
                                firmwares[n] = tempfirmware;
                                ++n;
                            }
                            break;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds one firmware from a named line whose value is "file" or "file,address", combined
        /// with the config folder. Weld and boot tokens also set WeldSet, WeldSet2, WeldSetUser or
        /// BootCode, and those properties are assigned before the file-existence check further
        /// down. CUSTOM1 and CUSTOM2 return false when the address is missing or does not parse,
        /// before the file is checked.
        /// </summary>
        private bool AddTypedFirmware(string token, string paramStr)
        {
            string[] valueParts = string.IsNullOrEmpty(paramStr) ? new string[0] : paramStr.Split(',');

            string fileName = valueParts.Length >= 1 ? valueParts[0].Trim() : string.Empty;
            string addrString = valueParts.Length >= 2 ? valueParts[1].Trim() : string.Empty;

            string fullname = Path.Combine(configFolder, fileName);

            PrivitixFirmware fw = null;

            switch (token)
            {
                case "MAIN":
                case "LN_MAIN":
                    fw = new PrivitixFirmware(fullname, FirmwareFileType.TurboFPGA, PrivitixFirmware.NonExistAddressAndSize);
                    break;
                case "EN_MAIN":
                    fw = new PrivitixFirmware(fullname, FirmwareFileType.TurboFPGA, 196608);  //0x00030000 with param block 8k at 0x00032000
                    break;
                case "WELD":
                case "LN_WELD":
                    WeldSet = new PrivitixWeldSet(fullname, FirmwareFileType.WeldSets, PrivitixFirmware.NonExistAddressAndSize);
                    if (WeldSet != null) WeldSet.SetWeldSetDevFormat();
                    fw = WeldSet;
                    break;
                case "WELD2":
                    WeldSet2 = new PrivitixWeldSet(fullname, FirmwareFileType.WeldSets2, PrivitixFirmware.NonExistAddressAndSize);
                    if (WeldSet2 != null) WeldSet2.SetWeldSetDevFormat();
                    fw = WeldSet2;
                    break;
                case "WELDUSER":
                    WeldSetUser = new PrivitixWeldSet(fullname, FirmwareFileType.WeldSetsUser, PrivitixFirmware.NonExistAddressAndSize);
                    if (WeldSetUser != null) WeldSetUser.SetWeldSetDevFormat();
                    fw = WeldSetUser;
                    break;
                case "PARAM":
                case "LN_PARAM":
                    fw = new PrivitixFirmware(fullname, FirmwareFileType.Param, PrivitixFirmware.NonExistAddressAndSize);
                    break;
                case "FPGA":
                case "LN_FPGA":
                    fw = new PrivitixFirmware(fullname, FirmwareFileType.ArtixFPGA, PrivitixFirmware.NonExistAddressAndSize);
                    break;
                case "FGEN":
                    fw = new PrivitixFirmware(fullname, FirmwareFileType.ArtixFunctionGen, PrivitixFirmware.NonExistAddressAndSize);
                    break;
                case "DSP":
                    fw = new PrivitixFirmware(fullname, FirmwareFileType.DspCode, PrivitixFirmware.NonExistAddressAndSize);
                    break;
                case "SWBD":
                    fw = new PrivitixFirmware(fullname, FirmwareFileType.SerialWireBoot, PrivitixFirmware.NonExistAddressAndSize);
                    break;
                case "CUSTOM1":
                case "CUSTOM2":
                    uint _addr;
                    if (string.IsNullOrEmpty(addrString) || !SystemConfigModel.ConvertStringToUInt32(addrString, out _addr))
                    {
                        PrivitixLogger.Warn("Updater Config", "AddFirmwareNamedType: CUSTOM1 or CUSTOM2 needs its address specified in the ini file");
                        return false;
                    }
                    fw = new PrivitixFirmware(fullname, (FirmwareFileType)PrivitixFirmware.PrivitixCustomFirmwareType, _addr);
                    break;
                // WELD_USER creates a user weld set but does not set WeldSetUser or call
                // SetWeldSetDevFormat, which WELDUSER does.
                case "WELD_USER":
                    fw = new PrivitixWeldSet(fullname, FirmwareFileType.WeldSetsUser, PrivitixFirmware.NonExistAddressAndSize);
                    break;
                case "BOOT":
                case "LN_BOOT":
                    BootCode = new PrivitixFirmware(fullname, FirmwareFileType.VardaBoot, PrivitixFirmware.NonExistAddressAndSize);
                    if (BootCode != null)
                        fw = BootCode;
                    break;
            }

            // A missing file is logged, recorded in ErrorMessage with the full path, and makes the
            // line fail without adding anything to the typed list.
            if (string.IsNullOrEmpty(fullname) || !File.Exists(fullname))
            {
                PrivitixLogger.Error("Updater Config", "AddFirmwareNamedType could not find the file " + fileName + " for the type " + token);
                ErrorMessage = "File not found: " + fullname;
                return false;
            }
            if (fw == null)
            {
                PrivitixLogger.Warn("Updater Config", "AddFirmwareNamedType failed to create the firmware for " + fileName + " of type " + token);
                return false;
            }

            if (typedFirmwareList == null)
                typedFirmwareList = new List<PrivitixFirmware>();
            typedFirmwareList.Add(fw);

            return true;
        }

        /// <summary>
        /// Parses one configuration line. Blank lines, lines starting with ';', lines without '='
        /// and lines with an empty key return false. "[INIT_ONLY]" returns true. Known keys return
        /// their handler's result. Lines that are not recognised are logged as warnings but still
        /// return true.
        /// </summary>
        public override bool AddMember(string readLine)
        {
            var trimmedLine = readLine.Trim();
            if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith(";")) return false;

            if (trimmedLine.ToUpper().StartsWith("[INIT_ONLY]"))
            {
                InitOnly = true;
                return true;
            }

            // Only the text between the first and second '=' becomes the value; anything after a
            // second '=' is dropped.
            var parts = readLine.Split('=');   //always use the original read line, prelim check below makes sure it has content
            if (!(parts.Length > 1)) return false;

            if (string.IsNullOrEmpty(parts[0])) return false;

            string lineToken = parts[0].Trim().ToUpper();

            // PARAM is stored as ParamFile and then also added as a PARAM firmware, so its return
            // value comes from AddTypedFirmware.
            if (sfPageParameterTokens.Contains(lineToken))
            {
                var retVal = AddSFPageParameter(lineToken, parts[1].Trim());
                if (lineToken != "PARAM")
                    return retVal;
                //else special case we fall through
            }

            if (firmwarTypeTokens.Contains(lineToken))
            {
                return AddTypedFirmware(lineToken, parts[1].Trim());
            }

            // "FILENAME12" gives token FILENAME and index 12. A bare "FILENAME", or a negative
            // index, fails here and falls through to the warning.
            string token = firmwareParamTokens.FirstOrDefault(param => lineToken.StartsWith(param));
            if (!string.IsNullOrEmpty(token))
            {
                int index;
                if (int.TryParse(lineToken.Substring(token.Length), out index) && index >= 0)
                {
                    return AddFileParamter(token, index, parts[1].Trim());
                }
            }

            PrivitixLogger.Warn("Updater Config", "AddMember is unable to work on the read line " + readLine);
            return true;
        }

        /// <summary>
        /// Builds a page with no config folder, so file names from later lines are used exactly as
        /// written. DipsBank1 starts at -1, meaning no DIP check, and Firmwares starts as an empty
        /// array rather than null.
        /// </summary>
        public PrivitixSFPage()
        {
            IsActive = false;
            InitOnly = false;
            Caption = String.Empty;
            HwRev = String.Empty;
            HwMatch = String.Empty;
            HwRev2 = String.Empty;
            HwMatch2 = String.Empty;
            HwRev3 = string.Empty;
            HwMatch3 = string.Empty;

            SwVer = String.Empty;

            DipsBank1 = -1;

            configFolder = String.Empty;

            WeldSet = null;
            WeldSet2 = null;
            WeldSetUser = null;

            firmwares = new PrivitixFirmware[0];

        }

        /// <summary>
        /// Same defaults as the parameterless constructor, except that the folder of configFile
        /// becomes the base for every firmware file name; a bare file name or an empty path gives
        /// an empty folder.
        /// </summary>
        public PrivitixSFPage(string configFile)
        {
            IsActive = false;
            InitOnly = false;
            Caption = String.Empty;
            HwRev = String.Empty;
            HwMatch = String.Empty;
            HwRev2 = String.Empty;
            HwMatch2 = String.Empty;
            HwRev3 = string.Empty;
            HwMatch3 = string.Empty;

            SwVer = String.Empty;

            DipsBank1 = -1;

            configFolder = string.IsNullOrEmpty(configFile) ? string.Empty : Path.GetDirectoryName(configFile);

            WeldSet = null;
            WeldSet2 = null;
            WeldSetUser = null;

            firmwares = new PrivitixFirmware[0];
        }

        /// <summary>
        /// True when any firmware in the list is one of the three weld-set types.
        /// </summary>
        public bool IsWeldSetIncluded()
        {
            foreach (PrivitixFirmware f in firmwares)
                if (f.FirmwareFileType == FirmwareFileType.WeldSets || f.FirmwareFileType == FirmwareFileType.WeldSets2 ||
                    f.FirmwareFileType == FirmwareFileType.WeldSetsUser)
                    return true;
            return false;
        }

        /// <summary>
        /// Returns the file type of the first weld-set firmware, or LaselFileWeldProgram when there
        /// is none. The cast holds for lists built by SetFirmwareList, because both build paths
        /// create weld-set types as PrivitixWeldSet.
        /// </summary>
        public FileType GetWeldSetFileType()
        {
            FileType fileType = FileType.LaselFileWeldProgram;
            foreach (PrivitixFirmware f in firmwares)
            {
                if (f.FirmwareFileType == FirmwareFileType.WeldSets ||
                    f.FirmwareFileType == FirmwareFileType.WeldSets2 || f.FirmwareFileType == FirmwareFileType.WeldSetsUser)
                {
                    return ((PrivitixWeldSet)f).FileType;
                }
            }

            return fileType;
        }

        public bool IsHWCompatible(string hwVer)
        {
            return true; //stub
        }
        public bool IsSWCompatible(string swVer)
        {
            return true; //stub
        }
        public bool IsSWNewer(string swVer)
        {
            return true; //stub
        }
        public bool IsSWEqual(string swVer)
        {
            return true; //stub
        }
    }
}
