/*
 * Sends update files to a controller over FTP and drives their installation through update
 * attributes on a presence manager object. Construction finds the presence manager that exposes
 * the update state and completion attributes, then the Ethernet and WiFi objects sharing its kind
 * ID. To choose a server address, the code reads each object's IP and prefers one equal to the
 * current connection address. Otherwise it probes each address by commanding ReceiveFiles and
 * opening an FTP connection. Uploads fill the progress bar up to 50 per file, and installation
 * then polls completion, error and state once a second, adding up to 25 more.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;
using LEAL;
using LEAL.ArcLink;
using SydeRen;
using DraveTec;


namespace TorreNix.UpdaterModels
{
    public class FTPManager : TCPManagerBase
    {
        /// <summary>
        /// These attribute ids are stored in the inherited Update*Attribute properties, which the
        /// inherited command and state methods use.
        /// </summary>
        private const UInt16 FTP_UPDATE_STATE_ATTR = 0x7C00;
        private const UInt16 FTP_UPDATE_CMD_ATTR = 0x7C01;
        private const UInt16 FTP_UPDATE_COMPLETION_ATTR = 0x7C02;
        private const UInt16 FTP_UPDATE_ERROR_ATTR = 0x7C03;
        private const string FTP_USER = "root";
        private const string FTP_PWD = "<FTP_PASSWORD>";
        /// <summary>
        /// Null when no matching object was found; GetServerIPAddress also tests for -1.
        /// </summary>
        private int? ftpServerEthernetObject;
        private int? ftpServerWifiObject;
        public FTPManager(SystemConnectModel systemConnect) : base(systemConnect) 
        {   
            UpdateCommandAttribute = FTP_UPDATE_CMD_ATTR;
            UpdateStateAttribute = FTP_UPDATE_STATE_ATTR;
            UpdateCompletionAttribute = FTP_UPDATE_COMPLETION_ATTR;
            UpdateErrorAttribute = FTP_UPDATE_ERROR_ATTR;

            // Without a presence manager, both interface objects stay null.
            updateObj = GetPMObjectForFTP();
            if (updateObj.HasValue)
            {
                ftpServerEthernetObject = GetEthernetObjectForFTP(updateObj);
                ftpServerWifiObject = GetWiFiObjectForFTP(updateObj);
            }
        }
        /// <summary>
        /// Reads the IP attribute as network byte order and converts it to dotted text, giving an
        /// empty string on any error. For example, on a little-endian host 0xC0A80001 becomes
        /// 0x0100A8C0, whose bytes C0 A8 00 01 read as 192.168.0.1.
        /// </summary>
        private string GetFTPServerAddress(int ftpObj)
        {
            string strIP = string.Empty;
            try
            {
                if (systemConnect.LEALConnection != null && ftpObj != -1)
                    strIP = new IPAddress(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)
                        systemConnect.LEALConnection.ReadLongAttribute(ftpObj, Attributes.Ethernet.IPAddress)))).ToString();
            }
            catch (Exception) { }
            return strIP;
        }

        protected override string GetServerIPAddress()
        {
            // Two null (not found) objects do not throw here; the reads are skipped and the code
            // falls through to the probes and the final exception.
            if (ftpServerEthernetObject == -1 && ftpServerWifiObject == -1) throw new NotSupportedException("Could not locate Ethernet or WiFi FTP server. Cannot send FTP Files");
            var ethernetIPAdress = string.Empty;
            if (ftpServerEthernetObject != null)
                ethernetIPAdress = new IPAddress(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)
                    systemConnect.LEALConnection.ReadLongAttribute((int)ftpServerEthernetObject, Attributes.Ethernet.IPAddress)))).ToString();
            var wifiIPAdress = string.Empty;
            if (ftpServerWifiObject != null)
                wifiIPAdress = new IPAddress(BitConverter.GetBytes(IPAddress.NetworkToHostOrder((int)
                    systemConnect.LEALConnection.ReadLongAttribute((int)ftpServerWifiObject, Attributes.Wifi.IPAddress)))).ToString();
            // A match with the address already in use returns at once without a probe, leaving the
            // module's update state untouched.
            if (systemConnect.LEALConnection.Address == ethernetIPAdress || systemConnect.LEALConnection.Address == wifiIPAdress)
                return systemConnect.LEALConnection.Address;
            // Ethernet is probed before WiFi, and the first one that accepts an FTP connection
            // wins.
            if (IsFTPServerConnected(ethernetIPAdress)) return ethernetIPAdress;
            if (IsFTPServerConnected(wifiIPAdress)) return wifiIPAdress;
            throw new NotSupportedException("FTP Server not found. Cannot send File(s)");
        }
        /// <summary>
        /// Probes a server by setting the module to Idle, then ReceiveFiles, waiting up to about 5
        /// x 500 ms for the ReceivingFiles state, and connecting with a 3 s timeout. Idle is sent
        /// again afterwards, also when the probe fails.
        /// </summary>
        bool IsFTPServerConnected(string ipAddress)
        {
            bool isConnected = false;
            try
            {
                SendUpdateCommand(TCPUpdateCommand.Idle);
                Thread.Sleep(500);

                if (!SendUpdateCommand(TCPUpdateCommand.ReceiveFiles))
                    return false;
                int retries = 5;
                // Waits for at most 5 more polls, then tries to connect whatever state was
                // reached.
                while (GetUpdateState() != TCPUpdateState.ReceivingFiles && retries-- > 0)
                {
                    Thread.Sleep(500);
                }

                using (FtpClient ftp = new FtpClient(ipAddress, FTP_USER, FTP_PWD))
                {
                    ftp.ConnectTimeout = 3000;
                    ftp.Connect();
                    isConnected = ftp.IsConnected;
                }
                SendUpdateCommand(TCPUpdateCommand.Idle);
            }
            catch (Exception ex)
            {
                PrivitixLogger.Warn("FTP Probe", "FTP server " + ipAddress + " is not reachable: " + ex.Message);
                SendUpdateCommand(TCPUpdateCommand.Idle);
            }
            return isConnected;
        }

        /// <summary>
        /// The result is false once a file fails to upload; the files after it are not sent. A
        /// cancelled upload puts the module back into Idle.
        /// </summary>
        protected async override Task<bool> UploadFilesAsync(List<string> filesToSend,  CancellationToken token, string server = null)
        {
            // Stays false for an empty list or for a cancellation before the first upload
            // finishes.
            var success = false;
            using (FtpClient ftp = new FtpClient(server, FTP_USER, FTP_PWD))
            {
                await ftp.ConnectAsync(token);
                OnSetProgressBar(0);

                ftp.UploadDataType = FtpDataType.Binary;
                // If passive mode is refused, the module goes back to Idle and the exception
                // reaches the caller.
                var reply = await ftp.ExecuteAsync("PASV",token);// switch to passive
                if (!reply.Success)
                {
                    SendUpdateCommand(TCPUpdateCommand.Idle);
                    throw new FtpCommandException(reply);
                }
                foreach (var fileToSend in filesToSend)
                {
                    if (token.IsCancellationRequested)
                        break;
                    LogStatus("Connected...Uploading File <" + fileToSend + ">");
                    TotalProgress = 0;//reset on a per file basis
                    OnSetProgressBar(TotalProgress);
                    int ctr = 0;
                    var progress = new Progress<FtpProgress>(p =>
                    {
                        if (!ftp.IsConnected) LogStatus("FTP connection lost");
                        if (token.IsCancellationRequested) return;
                        if (p.Progress == 100)
                        {
                           LogStatus("Upload complete");
                           return;
                        }
                        {
                            // Uploading fills only the first half of the bar, so 60 % uploaded
                            // shows 30. InstallFiles adds completion/4 on top of this.
                            TotalProgress = Math.Min(50, (int)p.Progress / 2);
                            OnSetProgressBar(TotalProgress);

                            // Logs on the 10th progress callback and on every 1200th one.
                            if (++ctr % 1200 == 0 || ctr == 10)
                                LogStatus("Uploading..." + p.TransferredBytes
                                + " bytes transferred, ETA: [" + p.ETA + "]");
                        }
                    });

                    if (token.IsCancellationRequested)
                        break;

                    var destinationFile = Path.GetFileName(fileToSend);
                    // Only the file name is kept, so the file lands in the server's current
                    // directory and overwrites any file of the same name there.
                    var status =  await ftp.UploadFileAsync(fileToSend,  destinationFile,
                        FtpRemoteExists.Overwrite, false, FtpVerify.None, progress, token);
                    success = status == FtpStatus.Success;
                    if (!success)
                        break;
                }
                if (token.IsCancellationRequested)
                    SendUpdateCommand(TCPUpdateCommand.Idle);
            }
            return success;
        }
        /// <summary>
        /// Reconnects once if the connection has dropped, sends InstallUpdate, then polls once a
        /// second. It returns true only if completion reached 100 while the last state read was
        /// InstallingUpdate. A change to any state other than InstallingUpdate or Unknown ends the
        /// loop with false.
        /// </summary>
        protected override bool InstallFiles(CancellationToken token)
        {
            var completion = 0;
            var startPercentage = TotalProgress;
            try
            {
                if (!systemConnect.LEALConnection.Connected)
                {
                    LogStatus("Lost LEAL connection, reconnecting");
                    systemConnect.ResetConnection();
                }
                if (systemConnect.LEALConnection.Connected)
                {
                    if (!SendUpdateCommand(TCPUpdateCommand.InstallUpdate))
                    {
                        LogStatus("Failed to Install Update, cannot continue Installation");
                        return false;
                    }
                }
                else
                {
                    LogStatus("No LEAL connection, cannot continue Installation");
                    return false;
                }
                LogStatus("Waiting for Server to finish installing updates");

                Thread.Sleep(1000);
                // The count goes down only on polls that report no progress since the last one, so
                // this is about 180 s without any progress rather than a fixed total time.
                int retries = 180; // 3 mins
                TCPUpdateState state = GetUpdateState();
                while (state == TCPUpdateState.InstallingUpdate || state == TCPUpdateState.Unknown)
                {
                    if (token.IsCancellationRequested)
                    {
                        SendUpdateCommand(TCPUpdateCommand.Idle);
                        return false;
                    }
                    var previousCompletion = completion;
                    completion = GetUpdateCompletion();
                    if (completion == previousCompletion)
                        retries--;
                    if (retries <= 0)
                    {
                        LogStatus("Timeout waiting for Update completion. Failed to Install files.");
                        SendUpdateCommand(TCPUpdateCommand.Idle);
                        return false;
                    }
                    // Adds a quarter of completion to the upload progress and caps the bar at 90.
                    // For example, a start of 50 and completion 80 give 70.
                    TotalProgress = startPercentage + (completion / 4);
                    OnSetProgressBar(Math.Min(TotalProgress, 90));

                    if (completion == 100)
                    {
                        LogStatus("Installation of files complete");
                        break;
                    }
                    var error = GetUpdateError();
                    if (!string.IsNullOrEmpty(error))
                    {
                        LogStatus("Update Error>" + error);
                        SendUpdateCommand(TCPUpdateCommand.Idle);
                        return false;
                    }
                    Thread.Sleep(1000);
                    state = GetUpdateState();
                }
                var err = GetUpdateError();
                if (!string.IsNullOrEmpty(err))
                {
                    LogStatus("Update Error>" + err);
                    SendUpdateCommand(TCPUpdateCommand.Idle);
                    return false;
                }
                return state == TCPUpdateState.InstallingUpdate;
            }
            catch (Exception e)
            {
                // Exceptions are logged and give false without sending Idle.
                PrivitixLogger.Exception("FTP Install", "InstallFiles exception: ",e);
            }
            return false;
        }
        /// <summary>
        /// Returns the first presence manager object on which both update attributes can be read.
        /// </summary>
        int? GetPMObjectForFTP()
        {
            try
            {
                if (systemConnect.LEALConnection == null) return null;
                int[] leal_objects = systemConnect.LEALConnection.SearchObjects();
                for (var i = 0; i < leal_objects.Length; i++)
                {
                    var attr = systemConnect.LEALConnection.ReadShortAttribute(leal_objects[i], Attributes.General.ClassID, true);
                    if (attr == (UInt16)ObjectClass.ArcLinkPresenceManager ||
                        attr == (UInt16)ObjectClass.ArcLinkPresenceManagerWD)
                    {
                        var isFTPPM = false;
                        try
                        {
                            systemConnect.LEALConnection.ReadByteAttribute(leal_objects[i], FTP_UPDATE_STATE_ATTR, true);
                            systemConnect.LEALConnection.ReadByteAttribute(leal_objects[i], FTP_UPDATE_COMPLETION_ATTR, true);
                            isFTPPM = true;
                        }
                        catch { }
                        if (isFTPPM)
                            return leal_objects[i];
                    }
                }
            }
            catch (Exception) { }
            return null;
        }
        int? GetWiFiObjectForFTP(int? ftpPM)
        {
            return GetIOTModuleObject(ftpPM, ObjectClass.Wifi);
        }
        /// <summary>
        /// Returns the first object with the requested class ID whose KindID equals the presence
        /// manager's KindID, or null on any exception.
        /// </summary>
        int? GetIOTModuleObject(int? ftpPM, ObjectClass classID)
        {
            try
            {
                if (ftpPM == null || systemConnect.LEALConnection == null)
                    return null;
                int[] leal_objects = systemConnect.LEALConnection.SearchObjects();
                if (leal_objects == null || leal_objects.Length == 0)
                    return null;

                if (ftpPM != null)
                {
                    var pmKind = systemConnect.LEALConnection.ReadShortAttribute((int)ftpPM, Attributes.General.KindID, true);
                    for (var i = 0; i < leal_objects.Length; i++)
                    {
                        if (systemConnect.LEALConnection.ReadShortAttribute(leal_objects[i],
                            Attributes.General.ClassID, true) == (UInt16)classID
                            && pmKind == systemConnect.LEALConnection.ReadShortAttribute(leal_objects[i]
                            , Attributes.General.KindID, true))
                            return leal_objects[i];
                    }
                }
            }
            catch (Exception) { }
            return null;
        }
        int? GetEthernetObjectForFTP(int? ftpPM)
        {
            return GetIOTModuleObject(ftpPM, ObjectClass.Ethernet);
        }
    }
}
