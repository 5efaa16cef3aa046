using System;
using DraveTec;

namespace TorreNix.UpdaterModels
{
    /// <summary>
    /// The [SETUP] section of a configuration file: the updater revision the file is written for,
    /// the number of SF pages, the transfer retries, the key file and whether the module order
    /// matters. It must come before any [SFPAGEn] section.
    /// </summary>
    [Serializable]
    public class PrivitixSetup : PrivitixConfigBase
    {
        /// <summary>
        /// UPDATER_REV: must name a supported updater, e.g. "LEALGO VERSION 3.0".
        /// </summary>
        public string UpdaterRevision { get; private set; } = string.Empty;

        /// <summary>
        /// SF_PAGES: the number of [SFPAGEn] sections; SF pages are read only when it is positive.
        /// </summary>
        public int SfPages { get; private set; }

        /// <summary>
        /// SF_RETRIES: retries for each firmware file transfer.
        /// </summary>
        public int SfRetries { get; private set; } = 3;

        /// <summary>
        /// UPDATER_KEY: the key file, relative to the configuration folder; empty for the default name.
        /// </summary>
        public string UpdaterKey { get; private set; } = string.Empty;

        /// <summary>
        /// ORDER_MATTERS: "TRUE" when modules are updated in the order of their SF pages.
        /// </summary>
        public string OrderMatters { get; private set; } = "FALSE";

        /// <summary>
        /// Takes one key=value line of the section; a number that does not parse fails the line.
        /// </summary>
        public override bool AddMember(string readLine)
        {
            var sa = readLine.Split('=');
            if (sa.Length != 2) return true;

            string value = sa[1].Trim();
            switch (sa[0].Trim().ToUpper())
            {
                case "UPDATER_REV":
                    UpdaterRevision = value;
                    break;
                case "SF_PAGES":
                    if (!int.TryParse(value, out int pages)) return false;
                    SfPages = pages;
                    break;
                case "SF_RETRIES":
                    if (!int.TryParse(value, out int retries)) return false;
                    SfRetries = retries;
                    break;
                case "UPDATER_KEY":
                    UpdaterKey = value;
                    break;
                case "ORDER_MATTERS":
                    OrderMatters = value;
                    break;
                default:
                    PrivitixLogger.Warn("Updater Config", "The SETUP section does not use the line " + readLine);
                    break;
            }
            return true;
        }
    }
}
