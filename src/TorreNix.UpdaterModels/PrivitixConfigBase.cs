/*
 * Holds the settings of one config section and groups the sections that belong to one software
 * page. PrivitixConfigBase.AddReadLine takes one body line from a file reader. It sends a
 * "key=value" line to addConfigPair and stores any other line in ExtraLines, then calls the
 * virtual AddMember hook so derived section types can pick out their own members.
 * PrivitixConfigRecord links a PrivitixSFPage with optional EE pre-init, init, factory and
 * validate sections, plus the source file name, index and retry count. Its check methods hand the
 * hardware and software tests to the SF page, and DeepCopy clones the record by serializing it and
 * reading it back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DraveTec;

namespace TorreNix.UpdaterModels
{
    [Serializable]
    public class PrivitixConfigBase
    {
        public int ConfigIndex { get; protected set; }

        public List<string> ExtraLines { get; protected set; }

        public Dictionary<string, string> ConfigSet { get; protected set; }

        public PrivitixConfigBase()
        {
            ConfigIndex = 0;
            ExtraLines = new List<string>();
            this.ConfigSet = new Dictionary<string, string>();
        }

        public PrivitixConfigBase(int configIndex)
        {
            ConfigIndex = configIndex;
            ExtraLines = new List<string>();
            ConfigSet = new Dictionary<string, string>();
        }

        /// <summary>
        /// A key that already exists is always overwritten and true is returned. A new key is
        /// rejected when its trimmed value ends in a comma, and nothing is stored. For example, "a"
        /// with "1," gives false if "a" is absent, but replaces the value and gives true if "a" is
        /// present.
        /// </summary>
        public bool addConfigPair(string readKey, string readValue)
        {
            if (this.ConfigSet.ContainsKey(readKey))
                this.ConfigSet[readKey] = readValue;
            else
            {
                if (readValue.Trim().EndsWith(","))
                    return false;
                this.ConfigSet.Add(readKey, readValue);
            }
            return true;
        }

        /// <summary>
        /// This base class method has no member to take the line and does nothing.
        /// Override this virtual method in derived class for specialized setting for its class member
        /// </summary>
        /// <param name="readLine">line to add to the object</param>
        /// <returns>if there is no error return true</returns>
        public virtual bool AddMember(string readLine)
        {
            return true;
        }

        /// <summary>
        /// Null or empty input counts as success and changes nothing, so a caller can pass raw
        /// lines without checking them first.
        /// </summary>
        public virtual bool AddReadLine(string readLine)
        {
            if (!string.IsNullOrEmpty(readLine))
            {
                string trimmedLine = readLine.Trim();

                // Blank and ';' lines return false here, which a caller would read as an error.
                // ReadConfigFile skips those lines before it calls this method, so they never
                // reach it from there.
                if (String.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith(";"))
                    return false;

                // Only a line with exactly one '=' becomes a pair. "a=b=c" splits into three parts
                // and, like a line with no '=', is kept whole in ExtraLines.
                string[] pairs = trimmedLine.Split('=');
                if (pairs.Length == 2)
                {
                    if (!addConfigPair(pairs[0].Trim(), pairs[1].Trim()))
                        return false;
                }
                else
                    ExtraLines.Add(trimmedLine);

                // AddMember receives the original untrimmed line, for both pairs and extra lines.
                // It is only reached if the pair was accepted.
                if (!AddMember(readLine)) return false;
            }
            return true;
        }
    }

    [Serializable]
    public class PrivitixConfigRecord
    {
        /// <summary>
        /// Cleared for every record by ResetRecordList in PrivitixFileConfig.
        /// </summary>
        public bool Referenced;
        private string iniFileName;
        private int iniIndex;
        private int sfRetries;
        private PrivitixSFPage sfPage;
        private PrivitixConfigBase eePreInitFactory;
        private PrivitixConfigBase eePreInit;
        private PrivitixConfigBase eeInitFactory;
        private PrivitixConfigBase eeInit;
        private PrivitixConfigBase validate;

        public PrivitixConfigRecord()
        {
            this.Referenced = false;
            iniFileName = string.Empty;
            iniIndex = 0;
            sfPage = null;
            eePreInitFactory = null;
            eePreInit = null;
            eeInitFactory = null;
            eeInit = null;
            validate = null;
            // Default used until ReadConfigFile copies SfRetries from the setup section through
            // SetSFRetries.
            sfRetries = 3;
        }

        public PrivitixConfigRecord(string fileName, int index)
        {
            this.Referenced = false;
            iniFileName = fileName;
            iniIndex = index;
            sfPage = null;
            eePreInitFactory = null;
            eePreInit = null;
            eeInitFactory = null;
            eeInit = null;
            validate = null;
            sfRetries = 3;
        }

        public PrivitixConfigRecord(string fileName, int index, PrivitixSFPage sfPage)
        {
            this.Referenced = false;
            iniFileName = fileName;
            iniIndex = index;
            this.sfPage = sfPage;
            eePreInitFactory = null;
            eePreInit = null;
            eeInitFactory = null;
            eeInit = null;
            validate = null;
            sfRetries = 3;
        }

        /// <summary>
        /// With no SF page the record proposes no action, so a search can move on to the next
        /// record.
        /// </summary>
        public UpdaterActionEnum CheckActionOnHwRevSwVer(PrivitixUpdaterModule module, TorreNixAccess access)
        {
            if (sfPage == null)
                return UpdaterActionEnum.Action_NO;

            return sfPage.CheckActionForHwRevSwVer(module, access);
        }

        /// <summary>
        /// FindConfigRecord uses this result as the hardware-bypass flag; a missing page gives
        /// false.
        /// </summary>
        public bool CheckHwRev(PrivitixUpdaterModule module, TorreNixAccess access)
        {
            if (sfPage == null)
                return false;

            return sfPage.CheckHwRev(module, access);
        }
        public UpdaterActionEnum CheckActionOnSwVer(PrivitixUpdaterModule module, TorreNixAccess access)
        {
            if (sfPage == null)
                return UpdaterActionEnum.Action_NO;

            return sfPage.CheckActionForSwVer(module, access);
        }
        public string IniFileName
        {
            get { return iniFileName; }
            set { iniFileName = value; }
        }

        public int IniIndex
        {
            get { return iniIndex; }
            set { iniIndex = value; }
        }
        public PrivitixSFPage SfPage
        {
            get { return sfPage; }
            set { sfPage = value; }
        }
        public PrivitixConfigBase EEInitFactory
        {
            get { return eeInitFactory; }
            set { eeInitFactory = value; }
        }
        public PrivitixConfigBase EEPreInitFactory
        {
            get { return eePreInitFactory; }
            set { eePreInitFactory = value; }
        }

        public PrivitixConfigBase EEPreInit
        {
            get { return eePreInit; }
            set { eePreInit = value; }
        }

        public PrivitixConfigBase EEInit
        {
            get { return eeInit; }
            set { eeInit = value; }
        }

        public PrivitixConfigBase Validate
        {
            get { return validate; }
            set { validate = value; }
        }

        /// <summary>
        /// Read-only from outside; the only way to change it is SetSFRetries.
        /// </summary>
        public int SFRetries
        {
            get { return sfRetries; }
        }

        public void SetSFRetries(int retries)
        {
            sfRetries = retries;
        }

        /// <summary>
        /// Builds a new snapshot on every read and dereferences SfPage, so the record must have a
        /// page before this is used.
        /// </summary>
        public DraveTec.CommonDefs.ConfigSFPageInfo SFPageInfo => new DraveTec.CommonDefs.ConfigSFPageInfo
        {
            IniFileName = IniFileName,
            IniIndex = IniIndex,
            Caption = SfPage.Caption,
            HwBase = SfPage.HwBase,
            HwDash = SfPage.HwDash,
            SwVer = SfPage.SwVer,
            ParamFile = sfPage.ParamFile,
        };

        /// <summary>
        ///  returns a deep copy of this PrivitixConfigRecord object
        /// </summary>
        public PrivitixConfigRecord DeepCopy()
        {
            // Stays null if serialization fails, because the catch swallows the exception; callers
            // must check for null.
            PrivitixConfigRecord copy = null;

            // The extra known types let the serializer handle objects of those types held in the
            // record's fields.
            var serializer = new DataContractSerializer(this.GetType(),
                new Type[] { typeof(PrivitixSFPage), typeof(PrivitixConfigBase), typeof(SydeRen.PrivitixWeldSet) });
            try
            {
                using (var stream = new System.IO.MemoryStream())
                {
                    serializer.WriteObject(stream, this);
                    // Rewinds the stream so ReadObject starts from the bytes just written.
                    stream.Position = 0;

                    copy = (PrivitixConfigRecord)serializer.ReadObject(stream);
                }
            }
            catch (Exception)
            {
                //abort
            }

            return copy;
        }
    }
}
