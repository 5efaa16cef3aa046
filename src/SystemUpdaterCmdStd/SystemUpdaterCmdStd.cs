using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraveTec;
using LEAL;
using TorreNix.UpdaterModels;

namespace SystemUpdaterCmdStd
{
    /// <summary>
    /// Runs System Update from the command line (-CMD, -COMMAND, -VALIDATEONLY) with no user
    /// interaction, with the options TorreNixUtilities.HelpList documents. StartUpdate returns a
    /// SystemUpdateStatus as the process exit code; Succeeded (0) is success.
    /// </summary>
    public class SystemUpdaterCmdStd
    {
        /// <summary>
        /// Defines the default TCP and UDP port
        /// </summary>
        private const int DefaultPort = 4321;

        /// <summary>
        /// Defines the default serial baud rate
        /// </summary>
        private const int DefaultBaudRate = 19200;

        /// <summary>
        /// Defines the default number of file transfer retries
        /// </summary>
        private const int DefaultSendRetries = 3;

        /// <summary>
        /// The option names, given with "-" or "/" in any case
        /// </summary>
        private static readonly string[] OptionNames = { "IP", "TCP", "UDP", "COMPORT", "BAUD", "INI", "SFRETRY", "CMD", "COMMAND", "SKIPBACKUP",
                                                         "AUTO", "NOLOG", "DEBUG", "ALL", "UPDATESONLY", "VALIDATEONLY", "LOGFOLDER", "REPORTFOLDER" };

        private readonly string appName;
        private readonly string[] args;
        private readonly TorreNixAccess appsAccess;

        private string ipAddress;
        private int tcpPort = DefaultPort;
        private int udpPort;
        private string comPort;
        private int baudRate = DefaultBaudRate;
        private string iniFile;
        private int sendRetries = DefaultSendRetries;
        private bool skipBackup;
        private bool autoRun;
        private bool updateAll;
        private bool validateOnly;
        private List<string> validateExclusions;

        private SystemConfigModel systemConfig;
        private SystemConnectModel systemConnect;
        private ModuleUpdaterModel moduleUpdater;

        /// <summary>
        /// Initializes a new instance of the <see cref="SystemUpdaterCmdStd"/> class.
        /// </summary>
        /// <param name="appName">The application name; it sets the access level as in the app's window</param>
        /// <param name="args">The command line arguments</param>
        public SystemUpdaterCmdStd(string appName, string[] args)
        {
            this.appName = appName;
            this.args = args ?? Array.Empty<string>();

            switch ((appName ?? string.Empty).Replace(" ", string.Empty).ToUpper())
            {
                case "LEALGOS":
                    appsAccess = TorreNixAccess.Factory;
                    break;
                case "LEALGOSSUPER":
                    appsAccess = TorreNixAccess.Full;
                    break;
                default:
                    appsAccess = TorreNixAccess.Limited;
                    break;
            }
        }

        /// <summary>
        /// Runs with a configuration the caller has already loaded instead of reading one; the run
        /// still stops unless that configuration is ready and has passed its access check.
        /// </summary>
        internal SystemUpdaterCmdStd(string appName, string[] args, SystemConfigModel loadedConfig) : this(appName, args)
        {
            systemConfig = loadedConfig;
        }

        /// <summary>
        /// Reads the options, loads and checks the configuration, connects to the system and then
        /// either validates it (-VALIDATEONLY) or updates it.
        /// </summary>
        /// <returns>The SystemUpdateStatus of the run, as an int</returns>
        public int StartUpdate()
        {
            LEAL_Connection lealConnection = null;
            try
            {
                if (!ReadArguments())
                {
                    TorreNixUtilities.CommandHelp(appName);
                    return (int)SystemUpdateStatus.NotStarted;
                }

                if (!LoadConfigurationFile())
                {
                    return (int)SystemUpdateStatus.NoConfiguration;
                }

                lealConnection = OpenConnection();
                if (!lealConnection.ModuleManager.CheckSystemConnected())
                {
                    PrivitixLogger.Error("Updater", "Failed to establish connection to the target.");
                    return (int)SystemUpdateStatus.SystemFault;
                }

                InitializeModels(lealConnection);
                if (moduleUpdater is null)
                {
                    return (int)SystemUpdateStatus.SystemFault;
                }

                if (validateOnly)
                {
                    bool valid = moduleUpdater.Validate(validateExclusions);
                    PrivitixLogger.Info("Updater", "Validation " + (valid ? "passed." : "failed."));
                    return (int)(valid ? SystemUpdateStatus.Succeeded : SystemUpdateStatus.Failed);
                }

                moduleUpdater.UpdateAllFirmware = updateAll;
                if (moduleUpdater.PrepareSystemForUpdate())
                {
                    moduleUpdater.PerformSoftwareUpdateAsync().GetAwaiter().GetResult();
                }

                PrivitixLogger.Info("Updater", string.Format("Status: {0} {1}", moduleUpdater.UpdateStatus, moduleUpdater.LastFailureReason));
                return (int)moduleUpdater.UpdateStatus;
            }
            catch (Exception ex)
            {
                PrivitixLogger.Exception("Updater", ex.GetType().Name + " stopped the update: ", ex);
                return (int)SystemUpdateStatus.Failed;
            }
            finally
            {
                lealConnection?.Disconnect();
            }
        }

        /// <summary>
        /// Reads the options. Returns false, after saying why, when neither -IP nor -COMPORT is
        /// given.
        /// </summary>
        private bool ReadArguments()
        {
            for (int i = 0; i < args.Length; i++)
            {
                string name = OptionName(args[i]);
                if (name is null)
                {
                    PrivitixLogger.Warn("Updater", "Unknown argument ignored: " + args[i]);
                    continue;
                }

                // A value is given as "-OPTION value" or as "-OPTION=value".
                int equals = args[i].IndexOf('=');
                string value = equals > 0 ? args[i].Substring(equals + 1).Trim('"') : null;
                if (value is null && i + 1 < args.Length && OptionName(args[i + 1]) is null)
                {
                    value = args[++i];
                }

                switch (name)
                {
                    case "IP":
                        ipAddress = value;
                        break;
                    case "TCP":
                        tcpPort = int.TryParse(value, out int tcp) ? tcp : DefaultPort;
                        break;
                    case "UDP":
                        udpPort = int.TryParse(value, out int udp) ? udp : DefaultPort;
                        break;
                    case "COMPORT":
                        comPort = value;
                        break;
                    case "BAUD":
                        baudRate = int.TryParse(value, out int baud) ? baud : DefaultBaudRate;
                        break;
                    case "INI":
                        iniFile = value;
                        break;
                    case "SFRETRY":
                        sendRetries = int.TryParse(value, out int retries) ? retries : DefaultSendRetries;
                        break;
                    case "SKIPBACKUP":
                        skipBackup = true;
                        break;
                    case "AUTO":
                        autoRun = true;
                        break;
                    case "NOLOG":
                        PrivitixLogger.LoggingDisabled = true;
                        break;
                    case "ALL":
                        updateAll = true;
                        break;
                    case "UPDATESONLY":
                        updateAll = false;
                        break;
                    case "VALIDATEONLY":
                        validateOnly = true;
                        validateExclusions = ReadExclusions(value);
                        break;
                    case "LOGFOLDER":
                        PrivitixLogger.LogDirectory = value;
                        break;
                    case "REPORTFOLDER":
                        PrivitixLogger.ReportDirectory = value;
                        break;
                }
            }

            if (string.IsNullOrEmpty(ipAddress) && string.IsNullOrEmpty(comPort))
            {
                PrivitixLogger.Error("Updater", "Must use -IP or -COMPORT to specify connection.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gives the upper-case name of an option argument such as "-IP", "/ip" or
        /// "-LOGFOLDER=path", or null when the argument is not an option.
        /// </summary>
        private static string OptionName(string arg)
        {
            if (string.IsNullOrEmpty(arg) || (arg[0] != '-' && arg[0] != '/'))
            {
                return null;
            }
            string name = arg.Substring(1).Split('=')[0].ToUpper();
            return OptionNames.Contains(name) ? name : null;
        }

        /// <summary>
        /// Reads the -VALIDATEONLY exclusion list, "class1:attribute1,class2:attribute2,..." or a
        /// text file of such entries (separated by commas or line breaks).
        /// </summary>
        private static List<string> ReadExclusions(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            string list = File.Exists(value) ? File.ReadAllText(value) : value;
            return list.Split(new[] { ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        /// <summary>
        /// Loads the configuration given by -INI, else the one configuration in the running folder,
        /// and checks it. Returns false, after saying why, when it is not ready or not validated.
        /// </summary>
        private bool LoadConfigurationFile()
        {
            if (systemConfig is null)
            {
                string path = Directory.GetCurrentDirectory();
                string filename = string.IsNullOrEmpty(iniFile) ? SystemConfigModel.FindConfigFile(path) : Path.GetFullPath(iniFile, path);

                if (string.IsNullOrEmpty(filename) || !File.Exists(filename))
                {
                    PrivitixLogger.Error("Updater", string.Format("The configuration file, {0} is not defined or does not exist, STOP", string.IsNullOrEmpty(filename) ? "null" : filename));
                    return false;
                }

                systemConfig = new SystemConfigModel();
                systemConfig.ReadAndValidateConfigFile(filename, false);
            }

            if (!systemConfig.ConfigReady || !systemConfig.ConfigValidated)
            {
                PrivitixLogger.Error("Updater", string.Format("Configuration {0}: {1}ready and {2}validated (its key file is missing or does not grant access), STOP",
                    systemConfig.ConfigFileName, systemConfig.ConfigReady ? string.Empty : "not ", systemConfig.ConfigValidated ? string.Empty : "not "));
                return false;
            }
            PrivitixLogger.Info("Updater", $"File {systemConfig.ConfigFileName} is valid.");
            return true;
        }

        /// <summary>
        /// Opens the connection the options name: -IP host with -UDP port or -TCP port, else
        /// -COMPORT port.
        /// </summary>
        private LEAL_Connection OpenConnection()
        {
            LEAL_Connection lealConnection;
            if (!string.IsNullOrEmpty(ipAddress))
            {
                lealConnection = udpPort > 0 ? new LEAL_UdpConnection(ipAddress, udpPort) : new LEAL_TcpConnection(ipAddress, tcpPort);
                PrivitixLogger.Info("Updater", string.Format("Connecting to {0} : {1} ({2})", ipAddress, udpPort > 0 ? udpPort : tcpPort, udpPort > 0 ? "UDP" : "TCP"));
            }
            else
            {
                lealConnection = new LEAL_SerialConnection(comPort, baudRate);
                PrivitixLogger.Info("Updater", string.Format("Connecting to {0} at {1} baud", comPort, baudRate));
            }

            lealConnection.Connect();
            return lealConnection;
        }

        /// <summary>
        /// Creates the connection and updater models and reads the system's modules.
        /// </summary>
        private void InitializeModels(LEAL_Connection lealConnection)
        {
            systemConnect = new SystemConnectModel(lealConnection)
            {
                IsSerialConnection = !string.IsNullOrEmpty(comPort) && string.IsNullOrEmpty(ipAddress)
            };
            systemConnect.UpdateConnectionStatus(lealConnection);

            if (!systemConnect.CheckSystemConnected(true))
            {
                PrivitixLogger.Error("Updater", "System is not connected to the target.");
                return;
            }

            PrivitixLogger.Info("Updater", "Updating the system at " + (string.IsNullOrEmpty(systemConnect.LEALConnection.Address) ? comPort : systemConnect.LEALConnection.Address) + " using config " + systemConfig.ConfigFileName);

            moduleUpdater = new ModuleUpdaterModel(systemConnect, systemConfig, appsAccess, autoRun, skipBackup, sendRetries)
            {
                CLIMode = true
            };
            moduleUpdater.SetConfigAndActionForModules(null);
        }
    }
}
