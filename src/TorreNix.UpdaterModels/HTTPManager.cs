/*
 * Uploads update files to a module over HTTP, watches the module's progress and then asks it to
 * install. The constructor gives the base class the four HTTP attribute numbers and decides
 * whether uploads go through a proxy at the connect address on port 80. UploadFilesAsync posts
 * each file as multipart form data while MonitorUploadProgress polls the completion and error
 * attributes on a pool thread. The two share the monitorProgress flag, and either side clears it
 * to stop polling. A successful factory-test POST sets BypassRestart, which makes InstallFiles
 * return at once.
 */
using CommunityToolkit.Mvvm.Messaging;
using DraveTec;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace TorreNix.UpdaterModels
{
    public class HTTPManager : TCPManagerBase
    {
        /// <summary>
        /// HTTP Server State  Attribute Number
        /// </summary>
        private const ushort HTTP_UPDATE_STATE_ATTR = 0x7780;

        /// <summary>
        /// HTTP Update Command Attribute Number
        /// </summary>
        private const ushort HTTP_UPDATE_CMD_ATTR = 0x7781;

        /// <summary>
        /// HTTP Update Completion Attribute Number
        /// </summary>
        private const ushort HTTP_UPDATE_COMPLETION_ATTR = 0x7782;

        /// <summary>
        /// HTTP Update Error Attribute Number
        /// </summary>
        private const ushort HTTP_UPDATE_ERROR_ATTR = 0x7783;

        /// <summary>
        /// Set only under factory-testing access for model numbers starting with "3D70";
        /// CheckHttpResponse then sets BypassRestart after a successful POST.
        /// </summary>
        private bool FactoryTestCode;

        /// <summary>
        /// Read by the polling loop and written by the upload path, CheckHttpResponse and the loop
        /// itself; clearing it ends the loop after its current pass.
        /// </summary>
        private bool monitorProgress;

        protected string proxyUrl;       // HTTP proxy server address 

        /// <summary>
        /// UploadFilesAsync sets this to "8080" when it is still null.
        /// </summary>
        protected string port;

        public HTTPManager(SystemConnectModel systemConnect, PrivitixUpdaterModule module, TorreNixAccess? access, bool proxyRequired = false) :
            base(systemConnect, module.ModuleId, access)
        {
            UpdateCommandAttribute = HTTP_UPDATE_CMD_ATTR;
            UpdateStateAttribute = HTTP_UPDATE_STATE_ATTR;
            UpdateCompletionAttribute = HTTP_UPDATE_COMPLETION_ATTR;
            UpdateErrorAttribute = HTTP_UPDATE_ERROR_ATTR;
            FactoryTestCode = AppAccess == TorreNixAccess.Access_Factory_Testing && module.ModuleModelNumber.StartsWith("3D70");
            proxyUrl = proxyRequired ? string.Format("http://" + systemConnect.CurrentConnectAddress + ":80/") : null;
        }

        /// <summary>
        /// Without a proxy the upload goes to the connect address itself; with one, the target is
        /// the address systemConnect maps from updateObj, or null if no update object is set.
        /// </summary>
        protected override string GetServerIPAddress()
        {
            if (proxyUrl == null)
                return systemConnect.CurrentConnectAddress;
            if (!updateObj.HasValue)
                return null;
            return systemConnect.GetALXTIPAddress(updateObj.Value).ToString();
        }

        protected override async Task<bool> UploadFilesAsync(List<string> filesToSend, CancellationToken token, string server)
        {
            // Stays false when the list is empty or cancellation comes before the first file.
            bool uploaded = false;
            OnSetProgressBar(0);
            foreach (string f in filesToSend)
            {
                if (token.IsCancellationRequested)
                    break;

                LogStatus(string.Format("Connected...Uploading File <{0}>", f));
                OnSetProgressBar(0);

                HttpClient httpClient = null;
                // A new client is built for each file, so the proxy choice and the ten-minute
                // timeout apply per file.
                if (proxyUrl != null)
                {
                    PrivitixLogger.Info("Updating Module", "Upload through proxy: " + proxyUrl);
                    var httpClientHandler = new HttpClientHandler
                    {
                        Proxy = new WebProxy(proxyUrl),
                        UseProxy = true
                    };

                    // The client disposes the handler when it is disposed.
                    httpClient = new HttpClient(httpClientHandler, true);
                }
                else
                {
                    httpClient = new HttpClient();
                }

                if (port == null)
                    port = "8080";
                var content = new MultipartFormDataContent();
                FileStream fileStream = null;
                StreamContent streamContent = null;
                try
                {

                    // Opens the file for asynchronous reads with an 81920-byte buffer; a missing
                    // file throws into the catch below.
                    fileStream = new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);

                    // Attach the file content to the form data
                    streamContent = new StreamContent(fileStream);
                    streamContent.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data");
                    content.Add(streamContent, "file", System.IO.Path.GetFileName(f));

                    string url = string.Format($"http://{server}:{port}/upload");

                    httpClient.Timeout = TimeSpan.FromMinutes(10); // Or whichever time period is desired

                    // Blocks the calling thread for five seconds before each POST instead of
                    // awaiting.
                    Thread.Sleep(5000);
                    // Cleared for each file, so only the last successful response decides whether
                    // the install is skipped.
                    BypassRestart = false;
                    LogStatus("POST sent");
                    // Set before the monitor starts, so a POST that fails first still ends it.
                    monitorProgress = true;
                    // Start a task to monitor the progress
                    var progressTask = Task.Run(() => MonitorUploadProgress(token));
                    var httpTask = httpClient.PostAsync(url, content, token);

                    var completedTask = await Task.WhenAny(progressTask, httpTask);

                    // When the POST finishes first and succeeds, monitorProgress stays set. The
                    // await on progressTask then lasts until the loop sees 100%, a drop, an error
                    // or cancellation.
                    if (completedTask == httpTask)
                    {
                        await CheckHttpResponse(httpTask);
                        await progressTask; // let progressTask stop
                    }
                    else if (completedTask == progressTask)
                    {
                        // A failed POST throws here straight into the catch, skipping
                        // CheckHttpResponse's logging.
                        await httpTask; // let httpTask complete                                              
                        await CheckHttpResponse(httpTask);
                    }
                }
                catch (Exception)
                {
                    // Any failure, such as a missing file, a bad status, a timeout or cancellation
                    // of the POST, disposes this file's resources and abandons the remaining files
                    // with false.
                    httpClient.Dispose();
                    fileStream?.Dispose();
                    content.Dispose();
                    return false;
                }
                    
                httpClient.Dispose();
                fileStream?.Dispose();
                content.Dispose();

                monitorProgress = false;
                uploaded = true;
                fileStream = null;
            }
            
            // On cancellation the module is set idle; the result can still be true if an earlier
            // file finished.
            if (token.IsCancellationRequested)
                SendUpdateCommand(TCPUpdateCommand.Idle);
            PrivitixLogger.Debug("Updating Module", "UploadFilesAsync complete");
            return uploaded;
        }

        /// <summary>
        /// Logs a failure, clears monitorProgress so polling stops, and rethrows when the POST
        /// faults or returns a non-success status. Awaiting the finished task again later yields
        /// the same response for reading the body.
        /// </summary>
        private async Task CheckHttpResponse(Task<HttpResponseMessage> httpTask)
        {

            try
            {
                LogStatus("Response received.");
                HttpResponseMessage response = await httpTask;
                response.EnsureSuccessStatusCode();

                if (FactoryTestCode)
                {
                    LogStatus("Bypass restart for factory update.");
                    BypassRestart = true;
                }
            }
            catch (Exception ex)
            {
                LogStatus("HTTP failed: " + ex.Message);
                monitorProgress = false;
                throw;
            }
            // Read and display response content
            HttpResponseMessage successfulResponse = await httpTask;
            string responseContent = await successfulResponse.Content.ReadAsStringAsync();
            LogStatus("Success! Result: " + responseContent);
            
        }

        /// <summary>
        /// Polls once per second; each pass reads completion, then the error attribute, and ends on
        /// a drop, on 100% or on an error.
        /// </summary>
        private int MonitorUploadProgress(CancellationToken token)
        {
            int completion = 0;
            int prevCompletion = 0;
            int deltaTime = 1000;
            bool initProgressCheck = true;
            bool progressSent = false;
            LogStatus("Start monitoring progress");
            while(monitorProgress && !token.IsCancellationRequested)
            {
                
                Thread.Sleep(deltaTime);
                completion = GetUpdateCompletion();
                // While no nonzero reading has been seen, a reading of 100 or more is only logged.
                // The continue skips the error check and the prevCompletion update, and the flag
                // stays set.
                if (initProgressCheck && completion > 0)
                {
                    LogStatus(string.Format("Initial Progress = {0}.", completion));
                    if (completion >= 100)
                        continue;
                    initProgressCheck = false;
                }
                // Logs 99% once, however many passes report it.
                if (!progressSent && completion == 99)
                {
                    LogStatus(string.Format("Progress = {0}%", completion));
                    progressSent = true;
                }
                // A reading below the previous one ends the loop, for example 80 followed by 5.
                if (completion < prevCompletion)
                {
                    LogStatus("Stop monitoring progress");
                    monitorProgress = false;
                    break;
                }

                if (completion > 0)
                {
                    // Upload progress fills half the bar: 60 gives 30, 100 gives 50, and 1 gives 0
                    // through integer division.
                    TotalProgress = Math.Min(50, completion / 2);
                    // Update progress UI
                    OnSetProgressBar(TotalProgress);
                }

                // Clearing the flag ends the loop after this pass, so the error check below still
                // runs once.
                if (completion == 100)
                {
                    LogStatus("File Update/Install complete");
                    monitorProgress = false;
                }

                var error = GetUpdateError();
                if (!string.IsNullOrEmpty(error))
                {
                    LogStatus("Update Error: " + error);
                    // An error sets the module idle and leaves the loop at once.
                    SendUpdateCommand(TCPUpdateCommand.Idle);
                    break;
                }
                prevCompletion = completion;
            }
            LogStatus(string.Format($"Monitoring complete. Progress = {completion}%"));
            return completion;
        }

        /// <summary>
        /// Every path returns true, including after an exception, so a failed install shows only in
        /// the log. Install is skipped when BypassRestart is set or the LEAL connection is down;
        /// otherwise InstallUpdate is sent and the thread waits five seconds.
        /// </summary>
        protected override bool InstallFiles(CancellationToken token)
        {
            if (BypassRestart)
                return true;

            try
            {
                if (!systemConnect.LEALConnection.Connected) return true;
                if (!SendUpdateCommand(TCPUpdateCommand.InstallUpdate))
                    LogStatus("Failed to set command to Install Update");
                LogStatus("Waiting for Server to finish installing updates");
                Thread.Sleep(5000);
                return true;
            }
            catch(Exception ex)
            {
                PrivitixLogger.Exception("HTTP Install", "InstallFiles exception: ", ex);
            }
            return true;
        }
    }
}
