/*
 * Starts the program in one of three modes chosen from the command-line arguments: console help,
 * unattended command-line update, or the interactive window. Before any mode runs, the constructor
 * loads the DLLs embedded as resources and hooks assembly resolution so that requests for those
 * DLLs are answered from memory. OnStartup then applies the logging and folder switches and picks
 * the mode. Each mode ends the process through Environment.Exit, so OnStartup does not return
 * normally. The exit code is the update status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using DraveTec;
using DraveTecUI;
using TorreNix.UpdaterViews;

using PrivitixWindowControls;
using SystemUpdaterCmdStd;
using System.Diagnostics;

namespace TorreNix
{
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public partial class App
    {
        /// <summary>
        /// Keyed by the full manifest resource name of each embedded DLL, such as "Foo.dll"; filled
        /// once by LoadAssemblies and read by ResolveAssembly.
        /// </summary>
        Dictionary<string, Assembly> _assemblies;

        /// <summary>
        /// Holds the command-line update's result so it can be logged, printed and used as the exit
        /// code.
        /// </summary>
        private static int updateResult;

        public App()
        {
            // The dictionary is filled before the handler is attached, so the first resolve
            // request already sees every embedded DLL.
            LoadAssemblies();
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }

        private void LoadAssemblies()
        {
            _assemblies = new Dictionary<string, Assembly>();

            Assembly myAssembly = Assembly.GetExecutingAssembly();
            // Any resource whose name contains ".dll" anywhere is treated as an assembly to load.
            IEnumerable<string> assemblyList = myAssembly.GetManifestResourceNames().Where(n => n.Contains(".dll"));
            foreach (string assemblyName in assemblyList)
            {
                Stream? manifestResourceStream = myAssembly.GetManifestResourceStream(assemblyName);
                if (manifestResourceStream == null) { continue; }

                using (manifestResourceStream)
                {
                    var buffer = new Byte[manifestResourceStream.Length];
                    // The whole resource is read into a buffer sized to the stream length, because
                    // Assembly.Load takes a byte array.
                    _ = manifestResourceStream.Read(buffer, 0, buffer.Length);

                    try
                    {
                        // A resource that fails to load is reported in a message box and skipped,
                        // so later resources still load and the failed one is simply absent at
                        // resolve time.
                        _assemblies.Add(assemblyName, Assembly.Load(buffer));
                    }
                    catch (Exception e)
                    {
                        _ = MessageBox.Show(@"Loading " + assemblyName + @" caused an exception: " + e.Message);
                    }
                }
            }
        }

        private Assembly? ResolveAssembly(object sender, ResolveEventArgs args)
        {
            // Returning null tells the runtime this handler cannot supply the assembly, so normal
            // resolution failure follows.
            if (args == null || string.IsNullOrEmpty(args.Name)) { return null; }

            var requiredAssembly = new AssemblyName(args.Name);
            string requiredAssemblyLookup = requiredAssembly.Name + ".dll";
            return (!string.IsNullOrEmpty(requiredAssemblyLookup) && _assemblies.ContainsKey(requiredAssemblyLookup)) ? _assemblies[requiredAssemblyLookup] : null;
        }

        /// <summary>
        /// Loads a single named resource as an assembly, returning null when the resource does not
        /// exist.
        /// </summary>
        static Assembly? LoadAssembly(Assembly executingAssembly, string loadingAssemblyName)
        {
            using Stream? manifestResourceStream = executingAssembly.GetManifestResourceStream(loadingAssemblyName);
            if (manifestResourceStream == null) { return null; }

            var buffer = new Byte[manifestResourceStream.Length];
            _ = manifestResourceStream.Read(buffer, 0, buffer.Length);
            return Assembly.Load(buffer);
        }

        /// <summary>
        /// Win32 console functions that let a WPF process write to the console it was started from.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern bool AllocConsole();
        [DllImport("Kernel32.dll")]
        private static extern bool FreeConsole();
        [DllImport("Kernel32.dll")]
        private static extern bool AttachConsole(Int32 procId);
        [DllImport("Kernel32.dll")]
        private static extern nint GetConsoleWindow();
        [STAThread]
        protected override void OnStartup(StartupEventArgs e)
        {
            // Set up the notification for fatal errors
            PrivitixLogger.FatalErrorNotifier = (title, message) =>
            {
                // Routes fatal errors reported by the logger to a popup, so they are visible in
                // every mode.
                TorreNixControls.PopupMessage(title, message);
            };
            CheckDotNet.Log();
            // The executable's name up to its first dot, for example "TorreNix.exe" gives
            // "TorreNix". This name selects the application later.
            string appName = AppDomain.CurrentDomain.FriendlyName.Split('.')[0];
            var args = e.Args;

            // Process logging flags to be sent to PrivitixLogger
            if (args.Contains("-NOLOG", StringComparer.OrdinalIgnoreCase) || args.Contains("/NOLOG", StringComparer.OrdinalIgnoreCase))
            {
                // The logging switches are read before the mode is chosen, so they apply to help,
                // command and window modes alike.
                PrivitixLogger.LoggingDisabled = true;
            }
            if (args.Contains("-DEBUG", StringComparer.OrdinalIgnoreCase) || args.Contains("/DEBUG", StringComparer.OrdinalIgnoreCase))
            {
                PrivitixLogger.DebugLogging = true;
            }

            // -LogFolder and -ReportFolder override default log and report folders
            if (args.Any(a => a.StartsWith("-LOGFOLDER=", StringComparison.OrdinalIgnoreCase) || a.StartsWith("/LOGFOLDER=", StringComparison.OrdinalIgnoreCase)))
            {
                int index = Array.FindIndex(args, arg => arg.StartsWith("-LOGFOLDER=", StringComparison.OrdinalIgnoreCase) || arg.StartsWith("/LOGFOLDER=", StringComparison.OrdinalIgnoreCase));
                // Both prefixes have the same length, so one Substring call strips either
                // "-LOGFOLDER=" or "/LOGFOLDER=". Surrounding quotes are then trimmed. Only the
                // first matching argument is used.
                PrivitixLogger.LogDirectory = args[index].Substring("-LOGFOLDER=".Length).Trim('"');
            }

            if (args.Any(a => a.StartsWith("-REPORTFOLDER=", StringComparison.OrdinalIgnoreCase) || a.StartsWith("/REPORTFOLDER=", StringComparison.OrdinalIgnoreCase)))
            {
                int index = Array.FindIndex(args, arg => arg.StartsWith("-REPORTFOLDER=", StringComparison.OrdinalIgnoreCase) || arg.StartsWith("/REPORTFOLDER=", StringComparison.OrdinalIgnoreCase));
                // Uses the same prefix-stripping as the log folder. "/REPORTFOLDER=\"C:\\R\""
                // yields C:\R.
                PrivitixLogger.ReportDirectory = args[index].Substring("-REPORTFOLDER=".Length).Trim('"');
            }

            // User asks for command line options
            if (args.Contains("-H", StringComparer.OrdinalIgnoreCase) || args.Contains("/H", StringComparer.OrdinalIgnoreCase) ||
                args.Contains("-HELP", StringComparer.OrdinalIgnoreCase) || args.Contains("/HELP", StringComparer.OrdinalIgnoreCase) ||
                args.Contains("/?") || args.Contains("-?"))
            {
                // -1 attaches to the parent process's console, so the help text appears in the
                // shell that launched the program.
                _ = AttachConsole(-1);
                TorreNixUtilities.CommandHelp(appName);
                FreeConsole();
                // Help mode exits with the NotStarted status, because no update was attempted.
                Environment.Exit((int)SystemUpdateStatus.NotStarted);
                
            }
            // User start command line mode
            else if (args.Contains("-CMD", StringComparer.OrdinalIgnoreCase) || args.Contains("/CMD", StringComparer.OrdinalIgnoreCase) || 
                     args.Contains("-COMMAND", StringComparer.OrdinalIgnoreCase) || args.Contains("/COMMAND", StringComparer.OrdinalIgnoreCase) ||
                     args.Contains("-VALIDATEONLY", StringComparer.OrdinalIgnoreCase) || args.Contains("/VALIDATEONLY", StringComparer.OrdinalIgnoreCase))
            {
                // Command mode writes to the launching console instead of opening a window.
                _ = AttachConsole(-1);
                PrivitixLogger.SetAppName(appName, true);
                // Preset so that the variable holds NotStarted until StartUpdate returns.
                updateResult = (int)SystemUpdateStatus.NotStarted;
                var systemUpdaterCmd = new SystemUpdaterCmdStd.SystemUpdaterCmdStd(appName, args);
                updateResult = systemUpdaterCmd.StartUpdate();
                PrivitixLogger.Info("App", $"SystemUpdater.StartUpdate() completed with exit code: {updateResult}");
                Console.WriteLine($"System Update result: {updateResult}");
                PrivitixLogger.Info("App", $"Calling Environment.Exit()...");
                // The update result becomes the process exit code, so scripts can test it.
                Environment.Exit(updateResult);
            }
            // Normal GUI mode
            else
            {
                PrivitixLogger.SetAppName(appName);
                // The registry and EULA checks run only in window mode, before the WPF base
                // startup and the main window.
                TorreNixUtilitiesUI.CheckBaseRegistryKey();
                TorreNixUtilitiesUI.CheckEULARead();
                base.OnStartup(e);
                var mainWindow = new MainWindow( appName, args);
                // Blocks until the window is closed. StartMainWindow shows the window modally.
                mainWindow.StartMainWindow();

                // UpdateStatus is set when the hosted application is stopped during window
                // closing, so it reflects the last application that ran.
                Environment.Exit(mainWindow.UpdateStatus);
            }
        }
    }

}
