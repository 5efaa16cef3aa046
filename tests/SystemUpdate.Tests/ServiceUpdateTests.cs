using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DraveTec;
using Grpc.Net.Client;
using Microsoft.Extensions.Hosting;
using MivaVio.SystemUpdate.Proto;
using WeldingSystem;
using Xunit;
using State = MivaVio.SystemUpdate.Proto.StatusResponse.Types.State;

namespace SystemUpdate.Tests
{
    /// <summary>
    /// The gRPC service, started as Program starts it in a copy of the example folder, against the
    /// welding-system stand-in running the example system in-process.
    /// </summary>
    [Collection("WorkingFolder")]
    public class ServiceUpdateTests : IDisposable
    {
        private static readonly string Example = TestSystem.Example();
        private readonly string folder = TestSystem.CopyOf(Example, "SystemUpdateService");
        private readonly WeldingSystemServer device = new WeldingSystemServer(Path.Combine(Example, "system.json"), 0).Start();
        private IHost host;
        private GrpcChannel channel;
        private Updater.UpdaterClient client;

        public void Dispose()
        {
            channel?.Dispose();
            host?.StopAsync().Wait();
            host?.Dispose();
            device.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Builds the host as Program does in the copied folder and starts it; behind the check, the test marks
        /// the service's loaded configuration as checked by its own call.
        /// </summary>
        private async Task StartService(bool behindCheck)
        {
            host = TestSystem.BuildHost(folder, behindCheck);
            await host.StartAsync();
            channel = TestSystem.Channel(host);
            client = new Updater.UpdaterClient(channel);
        }

        /// <summary>Polls GetStatus every 100 ms while the answer keeps to the condition; returns every answer seen.</summary>
        private async Task<List<StatusResponse>> PollWhile(Func<StatusResponse, bool> condition)
        {
            var seen = new List<StatusResponse>();
            var until = DateTime.UtcNow.AddMinutes(3);
            do
            {
                await Task.Delay(100);
                seen.Add(await client.GetStatusAsync(new StatusRequest()));
            }
            while (condition(seen[^1]) && DateTime.UtcNow < until);
            return seen;
        }

        private async Task<State> Connect(int port)
        {
            await client.ConnectAsync(new ConnectRequest { Host = "127.0.0.1", Port = port });
            return (await PollWhile(s => s.CurrentState == State.Connecting))[^1].CurrentState;
        }

        [Fact]
        public async Task WithoutKeyFile_ConnectEndsIdleAndSystemInfoIsEmpty()
        {
            int logged = string.IsNullOrEmpty(PrivitixLogger.LogFileName()) ? 0 : TestSystem.Log().Length;
            await StartService(false);

            Assert.Equal(State.Idle, await Connect(device.Port));
            Assert.Empty((await client.GetSystemInfoAsync(new GetSystemInfoRequest())).ModuleUpdateData);
            Assert.Contains("The config key file is missing", TestSystem.Log().Substring(logged));
            Assert.Contains("System Configuration file is not validated.", TestSystem.Log().Substring(logged));
        }

        /// <summary>A Connect where nothing listens ends in IDLE, also after an earlier Connect that succeeded.</summary>
        [Fact]
        public async Task ConnectWhereNothingListens_EndsIdle()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            await StartService(true);

            Assert.Equal(State.Idle, await Connect(port));
            Assert.Equal(State.ConnectedIdle, await Connect(device.Port));
            Assert.Equal(State.Idle, await Connect(port));
        }

        [Fact]
        public async Task StartUpdateBeforeConnect_EndsFailed()
        {
            await StartService(true);

            await client.StartUpdateAsync(new StartUpdateRequest());

            Assert.Equal(State.Failed, (await PollWhile(s => s.CurrentState == State.Updating))[^1].CurrentState);
        }

        /// <summary>
        /// Connect, system info and file names, then the update of both modules to COMPLETE, the custom weld set
        /// backed up first, and the revisions the stand-in took from the files afterwards.
        /// </summary>
        [Fact]
        public async Task BehindCheck_ConnectsListsAndUpdatesEveryModule()
        {
            string backup = Path.GetFullPath(Path.Combine(PrivitixWeldCommonParams.DefaultStrParms["SystemUpdateBackUpLocation"], "ShopSet-A.weldsetv10"));
            File.Delete(backup);
            await StartService(true);

            Assert.Equal(State.ConnectedIdle, await Connect(device.Port));
            var before = (await client.GetSystemInfoAsync(new GetSystemInfoRequest())).ModuleUpdateData
                .Select(m => (m.ModuleInfo.HardwareRevision, m.ModuleInfo.SoftwareRevision, m.SoftwareRevisionAvailable, m.UpdateAvailable));
            Assert.Equal(new[] { ("P30100-2", "S40100-1.2.0", "S40100-1.3.0", true), ("P30200-1", "S40200-2.0.1", "S40200-2.1.0", true) }, before);
            Assert.Equal(new[] { "S40100-1.3.0.bin", "ShopSet-B.weldsetv10", "S40200-2.1.0.bin" }, (await client.GetFileNamesAsync(new FileNamesRequest())).FileNames.OrderBy(f => f == "S40200-2.1.0.bin"));

            await client.StartUpdateAsync(new StartUpdateRequest());
            var seen = await PollWhile(s => s.CurrentState == State.Updating);

            Assert.Equal(State.Complete, seen[^1].CurrentState);
            Assert.All(seen.SkipLast(1), s => Assert.Equal(State.Updating, s.CurrentState));
            Assert.All(seen, s => Assert.InRange(s.CurrentFileIndex, 0, s.TotalFileCount));
            var transfers = seen.Where(s => s.CurrentFileProgress > 0 && s.TotalFileCount > 0).ToList();
            Assert.Equal(new[] { "P30100-2", "P30200-1" }, transfers.Select(s => s.CurrentModule.HardwareRevision).Distinct());
            Assert.Contains(transfers, s => Path.GetFileName(s.CurrentFileName) == "S40200-2.1.0.bin" && s.CurrentFileIndex == 1 && s.TotalFileCount == 1);
            Assert.Equal(State.ConnectedIdle, await Connect(device.Port));
            var after = (await client.GetSystemInfoAsync(new GetSystemInfoRequest())).ModuleUpdateData.Select(m => m.ModuleInfo.SoftwareRevision);
            Assert.Equal(new[] { "S40100-1.3.0", "S40200-2.1.0" }, after);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Example, "flash", "controller_weldset_user.bin")), File.ReadAllBytes(backup));
        }

        /// <summary>
        /// Cancels once the run has gone on while the condition held: GetStatus reports FAILED at once and still
        /// after the run has ended, and the system, connected again, keeps the controller's old revision.
        /// Returns the log written meanwhile.
        /// </summary>
        private async Task<string> CancelWhile(Func<StatusResponse, bool> condition)
        {
            device.PageDelayMs = 300;
            await StartService(true);
            int logged = TestSystem.Log().Length;
            Assert.Equal(State.ConnectedIdle, await Connect(device.Port));

            await client.StartUpdateAsync(new StartUpdateRequest());
            await PollWhile(condition);
            await client.CancelUpdateAsync(new CancelUpdateRequest());

            Assert.Equal(State.Failed, (await PollWhile(s => s.CurrentState == State.Updating))[^1].CurrentState);
            for (int i = 0; i < 600 && !TestSystem.Log().Substring(logged).Contains("| Updater | Status: "); i++)
            {
                await Task.Delay(100);
            }
            Assert.Equal(State.Failed, (await client.GetStatusAsync(new StatusRequest())).CurrentState);
            Assert.Equal(State.ConnectedIdle, await Connect(device.Port));
            Assert.Equal("S40100-1.2.0", (await client.GetSystemInfoAsync(new GetSystemInfoRequest())).ModuleUpdateData[0].ModuleInfo.SoftwareRevision);
            return TestSystem.Log().Substring(logged);
        }

        [Fact]
        public async Task CancelDuringTransfer_StopsItAndReportsFailed()
        {
            Assert.Contains("canceled by the user at step Transferring", await CancelWhile(s => s.CurrentFileProgress == 0));
        }

        [Fact]
        public async Task CancelBeforeAnyTransfer_SendsNothingAndReportsFailed()
        {
            Assert.DoesNotContain("Downloading file", await CancelWhile(s => false));
        }
    }
}
