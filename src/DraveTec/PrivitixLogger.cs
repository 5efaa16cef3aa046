/*
 * Static logging for the update tools: timestamped .log and .rpt files, an in-memory cache for
 * lines logged before any log file exists, optional console echo in command-line mode, and
 * per-machine files keyed by a csn string. Until SetAppName (through InitLogging) creates a log
 * file, Log keeps lines in memory; SetFilePath then flushes them into the file. InitReporting must
 * run before Report has a file to write. Main-log writes share lockLogObj, and report writes share
 * lockRptObj.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

#endregion

namespace DraveTec
{
    public class PrivitixLogger
    {
        /// <summary>
        /// Session number printed in each log line whose caller passes 0; SetSessionId changes it.
        /// </summary>
        private static int _sessionId = 0;

        /// <summary>
        /// Gates Debug output and, if it is set before SetAppName, the NLog setup done there.
        /// </summary>
        public static bool DebugLogging { get; set; } = false;
        /// <summary>
        /// When true, InitLogging returns at once, so no log file is made and Log keeps appending
        /// lines to cachedLog.
        /// </summary>
        public static bool LoggingDisabled { get; set; } = false;
        /// <summary>
        /// Set by SetAppName. It turns on console echo in Log, the Cmd console helpers, stderr
        /// reporting of directory failures, and the "_cmd" part of file names.
        /// </summary>
        private static bool cmdLogging = false;
        /// <summary>
        /// Prefix of every main log line; it also chooses the file prefix through
        /// AppNameToFilename.
        /// </summary>
        private static string _appName = "TorreNix";
        /// <summary>
        /// Initialised from the defaults table, so PrivitixWeldCommonParams must be usable before
        /// this class is first touched.
        /// </summary>
        public static string LogDirectory { get; set; } = PrivitixWeldCommonParams.DefaultStrParms["SystemUpdateLogLocation"];
        public static string ReportDirectory { get; set; } = PrivitixWeldCommonParams.DefaultStrParms["SystemUpdateReportLocation"];

        /// <summary>
        /// Empty until SetFilePath creates the log file; while it is empty, Log writes to cachedLog
        /// instead of disk.
        /// </summary>
        private static string logFilePath = String.Empty;
        public static string ReportFilePath { get; private set; } = String.Empty;

        // put in-memory log in case log file can't be created
        private static StringBuilder cachedLog = new StringBuilder();

        private static readonly object lockLogObj = new object();
        private static readonly object lockRptObj = new object();

        /// <summary>
        /// Invoked by TryCreateDirectory outside command-line mode, just before the process exits;
        /// null means no notice is shown.
        /// </summary>
        public static Action<string/*caption*/, string/*message*/> FatalErrorNotifier { get; set; } = null;

        /// <summary>
        /// Only the three update app names share the "SystemUpdate" file prefix; every other name
        /// logs under "TorreNix".
        /// </summary>
        private static string AppNameToFilename()
        {
            // The comparison ignores case through ToUpper: "lealgos" gives "SystemUpdate", while
            // "LinkWeldApps" keeps this default.
            var filename = "TorreNix";
            var uName = _appName.ToUpper();
            if ((uName == "SYSTEMUPDATE") || (uName == "LEALGOS") || (uName == "LEALGOSSUPER"))
            {
                filename = "SystemUpdate";
            }
            return filename;
        }

        public static void SetAppName(string appName, bool cmd = false)
        {
            // A null or empty name falls back to "LinkWeldApps", which AppNameToFilename maps to
            // the "TorreNix" file prefix.
            _appName = string.IsNullOrEmpty(appName) ? "LinkWeldApps" : appName;
            cmdLogging = cmd;
            // Logging is set up only when no log file exists yet or the file was removed. A later
            // call with a new name keeps the current file and only changes the line prefix and
            // console mode.
            if (string.IsNullOrEmpty(logFilePath) || !File.Exists(logFilePath))
            {
                InitLogging("");
                try
                {
                    // NLog shares the file only when DebugLogging was set before this call. Any
                    // failure in that setup is swallowed, so logging itself continues.
                    if (DebugLogging)
                    {
                        NLogging.ConfigureNLogTargets();
                        LEAL.Support.LEAL_Logger.LoggingEnabled = true;
                    }
                }
                catch { }
            }
        }

        private static void InitLogging(string logDir = "")
        {
            if (LoggingDisabled)
            {
                return;
            }
            // The name is the prefix, then "_cmd." or ".", then a 14-digit local timestamp, then
            // ".log". For example, app "SystemUpdate" in command mode yields
            // SystemUpdate_cmd.<yyyyMMddHHmmss>.log.
            string localFileName = AppNameToFilename() + (cmdLogging ? "_cmd." : ".") + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
            // The directory is chosen in this order: the argument, LogDirectory, the defaults
            // table, then a Logs folder beside the entry assembly.
            if (string.IsNullOrEmpty(logDir))
            {
                logDir = LogDirectory;
            }
            if (string.IsNullOrEmpty(logDir))
            {
                logDir = PrivitixWeldCommonParams.DefaultStrParms["SystemUpdateLogLocation"];
            }
            if (string.IsNullOrEmpty(logDir))
            {
                var exePath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()?.Location);
                if (!string.IsNullOrEmpty(exePath))
                {
                    logDir = Path.Combine(exePath, "Logs");
                }
            }

            // Override settings for Linux
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // On Linux this replaces every earlier choice with a folder under the system temp
                // path.
                logDir = Path.Combine(Path.GetTempPath(), "TorreNixLogs");
            }

            if (string.IsNullOrEmpty(logDir))
            {
                // Reached only off Linux when every source was empty. Error then goes to the cache
                // unless an earlier log path is still set.
                Error("Logger Init", "Failed to find or set the logging directory", null);
                return;
            }

            // create the directory if it doesn't exist
            TryCreateDirectory(logDir, LogFileType.Log);


            // Creates the empty log file and flushes any cached lines into it.
            SetFilePath(logDir, localFileName);
            // LogDirectory records the chosen folder whatever SetFilePath returned.
            LogDirectory = logDir;
        }

        /// <summary>
        /// Follows InitLogging's directory order with a Reports folder and the same Linux temp
        /// override, but does not check LoggingDisabled.
        /// </summary>
        public static void InitReporting(string reportDir = "")
        {
            string localFileName = AppNameToFilename() + (cmdLogging ? "_cmd." : ".") + DateTime.Now.ToString("yyyyMMddHHmmss") + ".rpt";
            if (string.IsNullOrEmpty(reportDir))
            {
                reportDir = ReportDirectory;
            }
            if (string.IsNullOrEmpty(reportDir))
            {
                reportDir = PrivitixWeldCommonParams.DefaultStrParms["SystemUpdateReportLocation"];
            }
            if (string.IsNullOrEmpty(reportDir))
            {
                var exePath = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly()?.Location);
                if (!string.IsNullOrEmpty(exePath))
                {
                    reportDir = Path.Combine(exePath, "Reports");
                }
            }

            // Override settings for Linux
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                reportDir = Path.Combine(Path.GetTempPath(), "TorreNixReports");
            }

            if (string.IsNullOrEmpty(reportDir))
            {
                Error("Logger Init", "Failed to find or set the reporting directory", null);
                return;
            }

            // create the directory if it doesn't exist
            TryCreateDirectory(reportDir, LogFileType.Report);

            // Something must have gone wrong creating the directory
            if (!Directory.Exists(reportDir) || !SetFilePath(reportDir, localFileName, LogFileType.Report))
            {
                // Leaves ReportFilePath and ReportDirectory unchanged when the folder is missing
                // or the file could not be made.
                return;
            }

            ReportDirectory = reportDir;
            // Each new report opens with a title line and then a timestamp line.
            Report("Northwind Tools Welder System Update Report");
            Report(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public static void SetSessionId(int sessionId)
        {
            _sessionId = sessionId;
        }

        public static string LogFileName()
        {
            // Empty before the log file is created; NLogging reads this to point NLog at the same
            // file.
            return logFilePath;
        }

        private static void TryCreateDirectory(string path, LogFileType fileType)
        {
            try
            {
                // create the directory if it doesn't exist
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                // Any failure to create the folder ends the process with exit code 1. This inner
                // catch keeps a failing notice from preventing that exit.
                try
                {
                    string msgTitle = "Error during logger initialization";
                    string msg = $"Failed to create {fileType} directory '{path}' due to {ex.GetType().Name}: '{ex.Message}'\n\nThe application will exit.";
                    if (cmdLogging)
                    {
                        Console.Error.WriteLine($"{msgTitle}: {msg}");
                        Console.Error.WriteLine($"Additional details:\n{ex.ToString()}");
                    }
                    else
                    {
                        FatalErrorNotifier?.Invoke(msgTitle, msg);
                    }
                }
                catch { }

                Environment.Exit(1);
            }
        }

        private static bool SetFilePath(string fileDir, string localFileName, LogFileType fileType = LogFileType.Log)
        {
            if (string.IsNullOrEmpty(fileDir) || !Directory.Exists(fileDir))
            {
                // Failures are logged through Log, which writes to the current log file or, if
                // none is set yet, to the cache.
                Log("Logger Init", "ERROR", "The directory " + fileDir + " does not exist and " + fileType.ToString() + " file could not be created", 0, null);
                return false;
            }

            try
            {
                string fullFile = Path.Combine(fileDir, localFileName);
                if (fileType == LogFileType.Report)
                {
                    lock (lockRptObj)
                    {
                        if (File.Exists(fullFile))
                        {
                            // there should not be a file since the file name has a date tag
                            File.Delete(fullFile);
                        }
                        // Opens and closes at once, leaving an empty file that later appends
                        // extend.
                        File.Open(fullFile, FileMode.OpenOrCreate, FileAccess.ReadWrite).Close();
                        if (!File.Exists(fullFile))
                        {
                            Log("Logger Init", "ERROR", "Failed to create the report fie " + fullFile, 0, null);
                            return false;
                        }
                        // Assigned only after the new file is confirmed to exist.
                        ReportFilePath = fullFile;
                    }
                }
                else if (fileType == LogFileType.Log)
                {
                    // The log lock also covers the cache flush, so no line is appended to the cache
                    // while it is written out and replaced.
                    lock (lockLogObj)
                    {
                        if (File.Exists(fullFile))
                        {
                            // there should not be a file since the file name has a date tag
                            File.Delete(fullFile);
                        }
                        File.Open(fullFile, FileMode.OpenOrCreate, FileAccess.ReadWrite).Close();
                        if (!File.Exists(fullFile))
                        {
                            // Log takes lockLogObj again on this same thread, which a Monitor lock
                            // allows, so this call does not block.
                            Log("Logger Init", "ERROR", "Failed to create the log fie " + fullFile, 0, null);
                            return false;
                        }
                        // Setting the path before the flush makes later Log calls write to the
                        // file rather than the cache.
                        logFilePath = fullFile;

                        // write out cached log
                        if (cachedLog.Length > 0)
                        {
                            using (TextWriter textWriter = new StreamWriter(logFilePath, true))
                            {
                                // The cache already ends with a newline, and WriteLine adds one
                                // more, so the flushed block ends with a blank line.
                                textWriter.WriteLine(cachedLog.ToString());
                            }
                            // A fresh builder drops the flushed lines so they are not written
                            // again.
                            cachedLog = new StringBuilder();
                        }
                    }

                }
                else
                {
                    // Reached only for a LogFileType value other than Log or Report, such as an
                    // integer cast to the enum.
                    Log("Logger Init", "ERROR", "The type" + fileType.ToString() + " is not a supported file type", 0, null);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log("Logger Init", "ERROR", "Setting Logger path caused an exception " + ex.Message, 0, null);
                return false;
            }
            return true;
        }

        public static string CmdPrompt(string promptString)
        {
            // Outside command-line mode nothing is printed and an empty string is returned. In
            // that mode the result of Console.ReadLine passes through, and it is null at end of
            // input.
            if (cmdLogging)
            {
                Console.Write(promptString + " => ");
                return Console.ReadLine();
            }
            return string.Empty;
        }

        public static void CmdOutput(string outputString)
        {
            if (cmdLogging)
            {
                Console.Write(outputString + "\n");
            }
        }

        public static void CmdProgress(string outputString, bool rollBack, bool nextLine)
        {
            if (cmdLogging)
            {
                // With rollBack true, "\r" and the text overwrite the current console line; with
                // rollBack false, no text is printed. nextLine adds a newline, so ("50%", true,
                // true) writes "\r50%\n".
                Console.Write((rollBack ? "\r" + outputString : "") + (nextLine ? "\n" : ""));
            }
        }

        private static void WriteToReport(string message)
        {
            // Makes up to five attempts, sleeping attempt² × 100 ms after each failure but the
            // last: 100, 400, 900 and 1600 ms, 3 s in all.
            const int maxAttempts = 5;
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // Append creates the file if needed, and the wide FileShare lets other handles
                    // read, write or delete meanwhile. An empty ReportFilePath makes every attempt
                    // throw.
                    using (var fileStream = new FileStream(ReportFilePath, FileMode.Append, FileAccess.Write, FileShare.Write | FileShare.ReadWrite | FileShare.Delete))
                    using (TextWriter textWriter = new StreamWriter(fileStream))
                    {
                        textWriter.WriteLine(message);
                    }
                    break;
                }
                catch (Exception ex)
                {
                    // Each failure goes to the main log, not the report, with its attempt number.
                    Exception("PrivitixLogger.WriteToReport", $"{ex.GetType().Name} was thrown when writing message \"{message}\" to report file (attempt {attempt} of {maxAttempts}): ", ex, null);
                    if (attempt < maxAttempts ) 
                    {
                        const int factor = 100;
                        System.Threading.Thread.Sleep(attempt * attempt * factor); 
                    }
                }
            }
        }

        public static void Report(string message)
        {
            // Holding lockRptObj stops lines from different threads from interleaving in the
            // report.
            lock (lockRptObj)
                WriteToReport(message);
        }

        public static void Report(List<string> reportStrings)
        {
            // The lock is held across the whole list, so its lines stay together.
            lock (lockRptObj)
                foreach (string s in reportStrings)
                    WriteToReport(s);
        }

        /// <summary>
        /// Line format is prefix | local time | session | severity | section | message, and
        /// sessionId 0 falls back to _sessionId. For example, Info("Init", "ok") with session 7
        /// gives &lt;appName&gt; | &lt;time&gt; | 7 | INFO | Init | ok.
        /// </summary>
        private static void Log(string section, string severity, string message, int sessionId = 0, string csn = null)
        {
            // A csn routes to a machine file only once at least one machine logger exists; csn
            // must then be a registered key, or the dictionary indexer throws. That path takes no
            // lock, has no try/catch and never echoes to the console.
            if (csn != null && machineLoggers.Count > 0)
            {
                // logPath is a bare file name, so the file resolves against the current directory
                // and is created on the first append.
                using (TextWriter textWriter = new StreamWriter(machineLoggers[csn].logPath, true))
                {
                    textWriter.WriteLine("Multi updater | " + DateTime.Now.ToString() + " | " + (sessionId == 0 ? _sessionId : sessionId) + " | " + severity + " | " + section + " | " + message);
                }
            }
            else
            {
                lock (lockLogObj)
                {
                    try
                    {
                        // Before a log file exists, lines gather in cachedLog, and SetFilePath
                        // flushes them later.
                        if (string.IsNullOrEmpty(logFilePath))
                        {
                            cachedLog.Append(_appName + " | " + DateTime.Now.ToString() + " | " + (sessionId == 0 ? _sessionId : sessionId) + " | " + severity + " | " + section + " | " + message);
                            cachedLog.Append(Environment.NewLine);
                        }
                        else
                        {
                            using (TextWriter textWriter = new StreamWriter(logFilePath, true))
                            {
                                textWriter.WriteLine(_appName + " | " + DateTime.Now.ToString() + " | " + (sessionId == 0 ? _sessionId : sessionId) + " | " + severity + " | " + section + " | " + message);
                            }
                        }
                    }
                    catch (Exception) { }

                    // The console echo runs even when the file write failed, because the catch
                    // above swallows write errors.
                    if (cmdLogging)
                    {
                        if (severity == "STACKTRACE")
                        {
                            // Stack traces stay in the file only.
                            return;
                        }
                        // An empty section and message print a blank line; an empty section alone
                        // prints just the message, as Info(message) produces.
                        if (section == string.Empty && message == string.Empty)
                        {
                            Console.Write("\n");
                        }
                        else if (section == string.Empty)
                        {
                            Console.Write(message + "\n");
                        }
                        else
                        {
                            Console.Write(section + " | " + message + "\n");
                        }
                    }
                }
            }
        }

        public static void Debug(string section, string message = null, string csn = null)
        {
            // Without DebugLogging the call does nothing; a null message becomes empty.
            if (DebugLogging)
            {
                if (csn != null)
                {
                    Log(section, "DEBUG", message ?? string.Empty, 0, csn);
                }
                else
                {
                    Log(section, "DEBUG", message ?? string.Empty);
                }
            }
        }

        public static void Info(string section, string message, string csn = null)
        {
            if (csn != null)
            {
                Log(section, "INFO", message, 0, csn);
            }
            else
            {
                Log(section, "INFO", message);
            }
        }

        public static void Info(string message)
        {
            // Passes an empty section, so the console shows only the message.
            Log(string.Empty, "INFO", message);
        }

        public static void Warn(string section, string message, string csn = null)
        {
            if (csn != null)
            {
                Log(section, "WARNING", message, 0, csn);
            }
            else
            {
                Log(section, "WARNING", message);
            }
        }

        public static void Error(string section, string message, string csn = null)
        {
            if (csn != null)
            {
                Log(section, "ERROR", message, 0, csn);
            }
            else
            {
                Log(section, "ERROR", message);
            }
        }

        public static void Fatal(string section, string message, string csn = null)
        {
            if (csn != null)
            {
                Log(section, "FATAL", message, 0, csn);
            }
            else
            {
                Log(section, "FATAL", message);
            }
        }

        public static void Exception(string section, string message, Exception ex, string csn = null)
        {
            // ex.Message is appended straight after message with no separator, so callers end
            // message with their own, and a null ex throws. The trace is a separate STACKTRACE
            // line that the console never shows.
            if (csn != null)
            {
                Log(section, "EXCEPTION", message + ex.Message, 0, csn);
                Log(section, "STACKTRACE", ex.StackTrace, 0, csn);
            }
            else
            {
                Log(section, "EXCEPTION", message + ex.Message);
                Log(section, "STACKTRACE", ex.StackTrace);
            }
        }

        /// <summary>
        /// These four only log at their level; none of them calls FatalErrorNotifier.
        /// </summary>
        public static void WarnNotify(string section, string message)
        {
            Warn(section, message);
        }
        public static void ErrorNotify(string section, string message)
        {
            Error(section, message);
        }
        public static void FatalNotify(string section, string message)
        {
            Fatal(section, message);
        }
        public static void ExceptionNotify(string section, string message, Exception ex)
        {
            Exception(section, message, ex);
        }

        /// <summary>
        /// reminder isn't read and userInput is always false, so callers always take their negative
        /// branch.
        /// </summary>
        public static void WarnWithResponse(string section, string message, string reminder, out bool userInput)
        {
            Warn(section, message);
            userInput = false;
        }
        public static void ErrorWithResponse(string section, string message, string reminder, out bool userInput)
        {
            Error(section, message);
            userInput = false;
        }
        public static void FatalWithResponse(string section, string message, string reminder, out bool userInput)
        {
            Fatal(section, message);
            userInput = false;
        }
        public static void ExceptionWithResponse(string section, string message, Exception ex, string reminder, out bool userInput)
        {
            Exception(section, message, ex);
            userInput = false;
        }

        /// <summary>
        /// Static and shared by every instance, keyed by csn; Log switches to these files once any
        /// entry exists.
        /// </summary>
        public static Dictionary<string, MachineLogger> machineLoggers = new Dictionary<string, MachineLogger>();
        public void AddMachineLogger(string CSN)
        {
            // Add throws on a csn that is already registered. The file name is csn plus
            // "_log.txt", with no folder.
            MachineLogger machineLogger = new MachineLogger(CSN + "_log.txt");
            machineLoggers.Add(CSN, machineLogger);
        }
    }

    public class MachineLogger 
    {
        public string logPath;
        public string reportPath;

        public MachineLogger(string fileName) 
        {
            // A relative path, appended to by Log for this machine.
            logPath = fileName;
        }
    }
}
