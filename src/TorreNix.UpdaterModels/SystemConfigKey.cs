using System;
using System.IO;
using DraveTec;

namespace TorreNix.UpdaterModels
{
    /// <summary>
    /// The key file that grants access to one configuration file. It holds key=value lines:
    /// CONFIG names the configuration file it grants (file name, compared without regard to case),
    /// ACCESS the <see cref="SystemConfigAccess"/> granted (names or a number), and an optional
    /// PASSWORD that must then be given as well.
    /// </summary>
    public class SystemConfigKey
    {
        private readonly PrivitixConfigBase keySet = new PrivitixConfigBase();

        /// <summary>
        /// Reads the key file; a key file that cannot be read grants nothing.
        /// </summary>
        public SystemConfigKey(string configFileName, string keyFileName)
        {
            try
            {
                foreach (var line in File.ReadAllLines(keyFileName))
                {
                    keySet.AddReadLine(line);
                }
            }
            catch (Exception ex)
            {
                PrivitixLogger.Error("Updater Config", "Cannot read the key file " + keyFileName + " for " + configFileName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// No password passes the key file check: access is granted by key files alone.
        /// </summary>
        public static bool IsBypassUserPassword(string password)
        {
            return false;
        }

        /// <summary>
        /// The access that the key file grants to the configuration file with this password.
        /// </summary>
        public SystemConfigAccess GetPasswordKeyFileAccessLevel(string configFileName, string password)
        {
            if (!keySet.ConfigSet.TryGetValue("CONFIG", out string config) ||
                !string.Equals(config, Path.GetFileName(configFileName), StringComparison.OrdinalIgnoreCase))
                return SystemConfigAccess.NoAccess;

            if (keySet.ConfigSet.TryGetValue("PASSWORD", out string keyPassword) && keyPassword != password)
                return SystemConfigAccess.NoAccess;

            return keySet.ConfigSet.TryGetValue("ACCESS", out string access) &&
                   Enum.TryParse(access, true, out SystemConfigAccess granted)
                ? granted
                : SystemConfigAccess.NoAccess;
        }
    }
}
