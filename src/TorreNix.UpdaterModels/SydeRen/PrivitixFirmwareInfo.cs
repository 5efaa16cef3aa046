/*
 * Serializable snapshot of a firmware file's name, type string, target and flags, built by
 * PrivitixFirmware.SetFirmwareInfo.
 */
using System;

namespace SydeRen
{
    [Serializable]
    public class PrivitixFirmwareInfo
    {
        public string FileName { get; set; }
        public string FirmwareName { get; set; }
        public string FirmwareType { get; set; }
        public uint Target { get; set; }
        public bool CheckFlag { get; set; }
        /// <summary>
        /// Kept in step with PrivitixFirmware.KeepCount through that property's setter.
        /// </summary>
        public int KeepCount { get; set; }
        /// <summary>
        /// Set true whenever PrivitixFirmware builds this snapshot, whatever that object's own
        /// InstallFile holds.
        /// </summary>
        public bool InstallFile { get; set; }

        public void SetKeepCount(int count) => KeepCount = count;
    }
}
