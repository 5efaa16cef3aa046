using System;
using Microsoft.Win32;
using DraveTec;
using PrivitixWindowControls;

namespace DraveTecUI
{
    /// <summary>
    /// The start-up checks of the desktop applications: the updater's base registry key and the
    /// end-user license agreement.
    /// </summary>
    public static class TorreNixUtilitiesUI
    {
        private const string EulaValueName = "EULAAccepted";
        private const string EulaVersion = "1";
        private static readonly string BaseRegistryKey = PrivitixWeldCommonParams.DefaultStrParms["SystemUpdateRegistryKey"];

        private const string EulaText =
            "END-USER LICENSE AGREEMENT\n\n" +
            "This software updates the firmware of Northwind Welding systems. It is licensed, not sold, for use with " +
            "Northwind Welding equipment only. You may not copy, modify, distribute or reverse engineer it, nor use it to " +
            "install firmware that Northwind Welding has not released for your system.\n\n" +
            "Updating firmware changes how the welding system works. Follow the instructions of the release notes, keep the " +
            "system powered and connected during an update, and back up your custom weld sets. The software is provided " +
            "as is, to the extent the law allows, without warranty of any kind.\n\n" +
            "Select Accept to agree to these terms and use the software, or Decline to close it.";

        /// <summary>
        /// Makes sure the updater's base registry key (SystemUpdateRegistryKey) exists under the
        /// current user, creating it when it is missing.
        /// </summary>
        public static void CheckBaseRegistryKey()
        {
            try
            {
                using RegistryKey? existing = Registry.CurrentUser.OpenSubKey(BaseRegistryKey);
                if (existing != null)
                {
                    PrivitixLogger.Info("Registry", "Found the registry key HKCU\\" + BaseRegistryKey);
                    return;
                }
                using RegistryKey created = Registry.CurrentUser.CreateSubKey(BaseRegistryKey);
                PrivitixLogger.Info("Registry", "Created the registry key HKCU\\" + BaseRegistryKey);
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception("Registry", "Failed to open or create the registry key HKCU\\" + BaseRegistryKey + ": ", ex);
            }
        }

        /// <summary>
        /// Shows the end-user license agreement until the user accepts it; the acceptance is kept
        /// under the base registry key, so it is asked once per user and agreement version. When
        /// the user declines, the application ends.
        /// </summary>
        public static void CheckEULARead()
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(BaseRegistryKey);
                if (EulaVersion.Equals(key?.GetValue(EulaValueName) as string))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception("EULA", "Failed to read the license acceptance: ", ex);
            }

            if (TorreNixControls.PopupChoice("End-User License Agreement", EulaText, "Accept", "Decline") != 0)
            {
                PrivitixLogger.Info("EULA", "The end-user license agreement was not accepted, STOP");
                Environment.Exit((int)SystemUpdateStatus.Cancelled);
            }

            PrivitixLogger.Info("EULA", "The end-user license agreement was accepted");
            try
            {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(BaseRegistryKey);
                key.SetValue(EulaValueName, EulaVersion);
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception("EULA", "Failed to record the license acceptance: ", ex);
            }
        }
    }
}
