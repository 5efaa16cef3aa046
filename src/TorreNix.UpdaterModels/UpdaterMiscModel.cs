using System.Runtime.CompilerServices;

using DraveTec;
using System.IO;

namespace TorreNix.UpdaterModels
{
    /// <summary>
    /// This model gives access to the log and report files
    /// </summary>
    public class UpdaterMiscModel
    {
        public ModuleUpdaterModel ModuleUpdater { get; private set; }

        /// <summary>
        /// Returns the LOG file name and full path.
        /// </summary>
        /// <returns></returns>
        public string LogFileName() => PrivitixLogger.LogFileName();

        /// <summary>
        /// Returns the PRIVITIX.RPT file name and full path.  This report records
        /// lightweight events that can be used to monitor the software.
        /// </summary>
        /// <returns></returns>
        public string RptFileName() => PrivitixLogger.ReportFilePath;

        /// <summary>
        /// Returns the content of the LOG file
        /// </summary>
        /// <returns></returns>
        public string LogFileContent()
        {
            string logFilePath = PrivitixLogger.LogFileName();
            // A missing or unset path gives an empty string instead of an exception.
            if (string.IsNullOrEmpty(logFilePath) || !File.Exists(logFilePath))
                return string.Empty;
            try
            {
                return File.ReadAllText(logFilePath);
            }
            catch
            {
                // Read errors, such as the file being locked by the logger, are reported as empty
                // content.
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the content of the PRIVITIX.RPT file
        /// </summary>
        /// <returns></returns>
        public string RptFileContent()
        {
            string reportFilePath = PrivitixLogger.ReportFilePath;
            if (string.IsNullOrEmpty(reportFilePath) || !File.Exists(reportFilePath))
                return string.Empty;
            // Unlike LogFileContent, read errors here are not caught and reach the caller.
            return File.ReadAllText(reportFilePath);
        }

        public UpdaterMiscModel(ModuleUpdaterModel moduleUpdater)
        {
            this.ModuleUpdater = moduleUpdater;
        }

        public void Close()
        {
        }
    }
}
