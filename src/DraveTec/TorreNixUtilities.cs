/*
 * Static helpers for the update tools, plus the defaults table. CalculateChecksum returns an
 * additive byte sum, and BatchFormatting formats a validated drive by writing, running and
 * deleting a temporary batch file. CommandHelp prints the command-line usage from HelpList.
 * PrivitixWeldCommonParams holds string and integer defaults looked up by key. PrivitixLogger and
 * HelpList read its folder entries when their statics first initialise, so a missing key there
 * throws during type initialisation.
 */
#region Using Directives

using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

#endregion

namespace DraveTec
{
    public static class TorreNixUtilities
    {
        /// <summary>
        /// Set by CommandHelp for its usage line.
        /// </summary>
        private static string appName;

        /// <summary>
        /// Adds the first length bytes into a uint, which wraps past 4294967295 in the default
        /// unchecked context. A length of 0 or less returns 0, and a length beyond the array
        /// throws. For example, {0xFF, 0x01} with length 2 gives 256.
        /// </summary>
        public static uint CalculateChecksum(Byte[] bytes, int length)
        {
            uint sum = 0;
            for (int i = 0; i < length; i++)
            {
                sum = sum + bytes[i];
            }
            return sum;
        }

        #region Private methods
        /// <summary>
        /// Accepts only a letter and a colon with an optional trailing backslash, such as "E:" or
        /// "E:\", so nothing else reaches the command. Returns true once the batch process exits,
        /// whatever its exit code.
        /// </summary>
        private static bool BatchFormatting(string driveName, bool quickFormat)
        {
            /*
             * Format Volume: C:\> format <volume> [/FS:file-system][/V:label][/Q][/A:size][/C][/X]
                Remarks:
                /FS:file-system: Specifies the file system to use for the file system volume.
                /V:label: Specifies the volume label for the volume.
                /Q: Performs a quick format.
                /A:size: Overrides the default cluster size. For details about supported values for the size parameter,
                         see Remarks.
                /C: Files that are created on the new volume will be compressed by default.

             */
            if (string.IsNullOrEmpty(driveName) || !Regex.IsMatch(driveName, @"^[A-Za-z]:\\?$"))
            {
                PrivitixLogger.Error("Module Updater", "BatchFormatting was given an invalid drive name");
                return false;
            }

            // A relative name, so the batch file is written to, run from and deleted in the
            // current directory.
            string batFile = "batch_formatting.bat";
            StreamWriter streamWriter = null;
            try
            {
                //Create the batch file
                streamWriter = File.CreateText(batFile);
                // /X forces a dismount first. /Q is appended only when quickFormat is true;
                // otherwise the line ends in a trailing space.
                streamWriter.WriteLine("format " + driveName + " /FS:NTFS /y /X " + (quickFormat ? "/Q" : ""));
                streamWriter.WriteLine("Northwind");

                // Closing before the run flushes the file, so the process sees both lines.
                streamWriter.Close();

                //execute process
                Process process = new Process();
                process.StartInfo.FileName = batFile;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.Start();
                // Blocks until the batch process ends, with no timeout.
                process.WaitForExit();

                File.Delete(batFile);

                return true;
            }
            catch (Exception ex)
            {
                streamWriter?.Dispose();
                PrivitixLogger.Error("Module Updater", "BatchFormatting caused an exception " + ex.Message);
            }
            // Disposing after Close has no further effect, so the writer is released on every
            // path.
            streamWriter?.Dispose();
            return false;
        }
        #endregion

        // Help message
        public static void CommandHelp(string app = "SystemUpdate")
        {
            appName = app;
            Console.WriteLine("");
            Console.WriteLine("");
            // HelpList[0] continues the Usage line after the app name, and later entries print as
            // they are. For example, CommandHelp("LEALGOS") starts with "Usage: LEALGOS -IP host".
            Console.WriteLine("Usage: " + appName + " " + HelpList[0]);
            for (int i = 1; i < HelpList.Length; i++)
            {
                Console.WriteLine(HelpList[i]);
            }
        }

        /// <summary>
        /// Built once when the class first initialises, embedding the default log and report
        /// folders the table held at that moment; later changes to the table don't show here.
        /// </summary>
        readonly static string[] HelpList = new string[]
                        {
                             "-IP host [-TCP port | -UDP port ] | -COMPORT port -BAUD baudrate [-INI filepath]",
                             "                   [-SFRETRY retries] [-CMD] [-SKIPBACKUP] [-AUTO] [-NOLOG] [-ALL | -UPDATESONLY]",
                             "                   [-VALIDATEONLY][class1:attribute1,class2:attribute2,... | filepath]",
                             "                   [-LOGFOLDER filepath] [-REPORTFOLDER filepath]",
                             "",
                             "Options:",
                             "",
                             "   Note: Must use -IP or -COMPORT to specify connection.",
                             "",
                             "   -IP host                Machine IP address or host name.",
                             "   -TCP port               TCP (default) used for communication.  Default port is 4321.",
                             "   -UDP port               UDP used for communication. Default port is 4321.",
                             "   -COMPORT port           Communication protocol and port (COMx for serialm ENx for ethernet).",
                             "   -BAUD rate              Baud rate for serial communication: 19200 (default), 38400, or 57600.",
                             "   -INI filepath           Specify configuration file (extension .ini or .lego)",
                             "                           Use full file path or the relative file path to the running directory.",
                             "                           (If not specified, there must one and only one configuration file in the running directory).",
                             "   -CMD                    Command line mode with no user interaction.",
                             "   -SFRETRY retries        Maximum retries for transferring firmware file to target (Default is 3).",
                             "   -SKIPBACKUP             Skip user weld set backup.",
                             "   -AUTO                   Display application GUI, with no user interaction required.",
                             "   -NOLOG                  Disable error logging.",
                             "   -ALL                    Install/reinstall all firmware.",
                             "   -UPDATESONLY            Install updates only (default).",
                             "   -VALIDATEONLY           Validate attributes, software versions, and checksums indicated in configuration file.",
                             "                           May include an optional list or text file specifying attributes to exclude.",
                             "   -LOGFOLDER filepath     Specify the folder to create log files in (Default is " + PrivitixWeldCommonParams.DefaultStrParms["SystemUpdateLogLocation"] + ").",
                             "   -REPORTFOLDER filepath  Specify the folder to create report files in (Default is " + PrivitixWeldCommonParams.DefaultStrParms["SystemUpdateReportLocation"] + ").",
                             "",
                        };

    }

    /// <summary>
    /// Public mutable tables, so a caller can change entries before PrivitixLogger first loads to
    /// alter its default folders.
    /// </summary>
    public class PrivitixWeldCommonParams
    {
        /// <summary>
        /// String defaults by key; the indexer throws KeyNotFoundException on a missing key.
        /// Boolean settings are stored as the text "true" or "false".
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, string> DefaultStrParms = new System.Collections.Generic.Dictionary<string, string>()
        {
            { "SystemUpdateRegistryKey"                     ,  "SOFTWARE\\Northwind Tools\\System Updater\\"},
            { "SystemUpdateRegistryLocationKey"             ,  "SOFTWARE\\Northwind Tools\\System Updater\\Locations\\"},
            { "SystemUpdateBackUpLocation"                  ,  @"C:\Software\NorthwindTools\SystemUpdate\Backups"},
            { "SystemUpdateLogLocation"                     ,  @"C:\Software\NorthwindTools\SystemUpdate\Logs"},
            { "SystemUpdateReportLocation"                  ,  @"C:\Software\NorthwindTools\SystemUpdate\Reports"},
            { "SystemUpdateRegistryEnablerKey"              ,  "SOFTWARE\\Northwind Tools\\System Updater\\Enablers\\"},
            { "SystemUpdateAutoBackupEnabled"               ,  "true"},
            { "SystemUpdateEnforceDIPSMatch"                ,  "false"},
        };
        /// <summary>
        /// Integer defaults, looked up by key the same way.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, int> DefaultIntParms = new System.Collections.Generic.Dictionary<string, int>()
        {
            { "SystemUpdateMaximumRetries"             ,   3},
            { "SystemUpdateEthernetFactor"             ,   1},
            { "SystemUpdateWiFiFactor"                 ,   5},
            { "SystemUpdateSerialFactor"               ,  30},
            { "SystemUpdateRebootMaxSeconds"           , 300},
            { "SystemUpdatePFCTrueRebootMaxSeconds"    , 300},
            { "SystemUpdateFileTransferPageMilliSeconds", 500},
        };
    }


}
