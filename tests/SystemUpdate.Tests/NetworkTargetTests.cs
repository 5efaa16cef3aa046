using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MivaVio.SystemUpdate.Proto;
using SystemUpdaterService;
using TorreNix.UpdaterModels;
using WeldingSystem;
using Xunit;
using State = MivaVio.SystemUpdate.Proto.StatusResponse.Types.State;

namespace SystemUpdate.Tests
{
    /// <summary>
    /// Updates of modules whose files go over FTP or HTTP, through the gRPC service started as Program starts it in
    /// a copy of example/ftp or example/http, against the stand-in with that system. The stand-in's FTP and HTTP
    /// ports are the fixed ones the updater uses, so these tests run in the serial collection.
    /// </summary>
    [Collection("WorkingFolder")]
    public class NetworkTargetTests
    {
        private static string ExampleFolder(string name)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "SystemUpdate.slnx")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "example", name);
        }

        /// <summary>
        /// Behind the check (marked by the test's own call), connects, starts the update and polls until it ends;
        /// returns the final state and the software revisions reported on connecting again.
        /// </summary>
        private static async Task<(State, string[])> UpdateThroughService(string example, Action<string> change = null)
        {
            string folder = Directory.CreateTempSubdirectory("SystemUpdateNet").FullName;
            foreach (var file in Directory.GetFiles(ExampleFolder(example)))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            change?.Invoke(folder);
            using var device = new WeldingSystemServer(Path.Combine(folder, "system.json"), 0).Start();
            using Stream settings = typeof(SystemUpdateGrpcService.Program).Assembly.GetManifestResourceStream("SystemUpdateGrpcService.appsettings.json");
            IConfiguration config = new ConfigurationBuilder().AddJsonStream(settings)
                .AddInMemoryCollection(new Dictionary<string, string> { ["Kestrel:Endpoints:Grpc:Url"] = "http://127.0.0.1:0" }).Build();
            string previous = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            IHost host;
            try
            {
                host = SystemUpdateGrpcService.Program.CreateHostBuilder(new string[0], config).Build();
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
            }
            using (host)
            {
                var systemConfig = (SystemConfigModel)typeof(SystemUpdater).GetField("systemConfig", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(host.Services.GetRequiredService<SystemUpdater>());
                typeof(PrivitixFileConfig).GetProperty(nameof(PrivitixFileConfig.ConfigFileValid)).SetValue(systemConfig.FileConfig, true);
                typeof(PrivitixFileConfig).GetProperty(nameof(PrivitixFileConfig.Access)).SetValue(systemConfig.FileConfig, SystemConfigAccess.Basic);
                await host.StartAsync();
                using var channel = GrpcChannel.ForAddress(host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.Single());
                var client = new Updater.UpdaterClient(channel);

                await client.ConnectAsync(new ConnectRequest { Host = "127.0.0.1", Port = device.Port });
                Assert.Equal(State.ConnectedIdle, await PollWhile(client, State.Connecting));
                await client.StartUpdateAsync(new StartUpdateRequest());
                State end = await PollWhile(client, State.Updating);
                // the revisions as the system reports them when connected anew
                await client.ConnectAsync(new ConnectRequest { Host = "127.0.0.1", Port = device.Port });
                await PollWhile(client, State.Connecting);
                var revisions = (await client.GetSystemInfoAsync(new GetSystemInfoRequest())).ModuleUpdateData.Select(m => m.ModuleInfo.SoftwareRevision).ToArray();
                await host.StopAsync();
                Directory.Delete(folder, true);
                return (end, revisions);
            }
        }

        private static async Task<State> PollWhile(Updater.UpdaterClient client, State state)
        {
            var until = DateTime.UtcNow.AddMinutes(6);
            State now;
            do
            {
                await Task.Delay(200);
                now = (await client.GetStatusAsync(new StatusRequest())).CurrentState;
            }
            while (now == state && DateTime.UtcNow < until);
            return now;
        }

        /// <summary>
        /// The gateway's package goes over FTP; the panel's over HTTP to the module, the pendant's through the
        /// controller's proxy: each installs, switches and comes back with the version of the file it received.
        /// </summary>
        [Theory]
        [InlineData("ftp", new[] { "S40700-3.1.0" })]
        [InlineData("http", new[] { "S40200-2.1.0", "S40600-1.4.0" })]
        public async Task BehindCheck_NetworkTargetsUpdateToComplete(string example, string[] revisions)
        {
            var (end, after) = await UpdateThroughService(example);

            Assert.Equal(State.Complete, end);
            Assert.Equal(revisions, after);
        }

        /// <summary>A received file whose content no longer matches its header's checksum: the module reports an
        /// install error and the update fails.</summary>
        [Theory]
        [InlineData("ftp")]
        [InlineData("http")]
        public async Task DamagedFile_ModuleReportsInstallError_UpdateFails(string example)
        {
            var (end, _) = await UpdateThroughService(example, folder =>
            {
                string file = Directory.GetFiles(folder, "*.bin").Order().First();
                byte[] data = File.ReadAllBytes(file);
                data[^1] ^= 0x5A;
                File.WriteAllBytes(file, data);
            });

            Assert.Equal(State.Failed, end);
        }
    }
}
