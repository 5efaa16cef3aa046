using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using MivaVio.SystemUpdate.Proto;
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
        /// <summary>
        /// Behind the check (marked by the test's own call), connects, starts the update and polls until it ends;
        /// returns the final state and the software revisions reported on connecting again.
        /// </summary>
        private static async Task<(State, string[])> UpdateThroughService(string example, Action<string> change = null)
        {
            string folder = TestSystem.CopyOf(TestSystem.Example(example), "SystemUpdateNet");
            change?.Invoke(folder);
            using var device = new WeldingSystemServer(Path.Combine(folder, "system.json"), 0).Start();
            using (IHost host = TestSystem.BuildHost(folder, true))
            {
                await host.StartAsync();
                using var channel = TestSystem.Channel(host);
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
