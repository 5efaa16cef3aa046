using System.IO;
using System.Threading.Tasks;
using Grpc.Net.Client;
using Microsoft.Extensions.Hosting;
using MivaVio.SystemUpdate.Proto;
using Xunit;

// Each test holds a thread-pool thread while it runs, and the connections under test complete on that pool;
// run side by side the tests starve it and a loopback connect can outlast LEAL's 2 s timeout.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SystemUpdate.Tests
{
    /// <summary>
    /// Tests that change the process working folder; run alone.
    /// </summary>
    [CollectionDefinition("WorkingFolder", DisableParallelization = true)]
    public class WorkingFolderCollection
    {
    }

    [Collection("WorkingFolder")]
    public class GrpcServiceTests
    {
        /// <summary>
        /// The host as Program builds it, started in an empty folder (no configuration), answers
        /// over a real gRPC channel: state IDLE and no file names.
        /// </summary>
        [Fact]
        public async Task StartedWithoutConfiguration_AnswersIdleAndNoFileNames()
        {
            string folder = Directory.CreateTempSubdirectory("SystemUpdateGrpc").FullName;
            IHost host = TestSystem.BuildHost(folder, false);

            using (host)
            {
                await host.StartAsync();
                using GrpcChannel channel = TestSystem.Channel(host);
                var client = new Updater.UpdaterClient(channel);

                StatusResponse status = await client.GetStatusAsync(new StatusRequest());
                FileNamesResponse files = await client.GetFileNamesAsync(new FileNamesRequest());

                Assert.Equal(StatusResponse.Types.State.Idle, status.CurrentState);
                Assert.Empty(files.FileNames);
                await host.StopAsync();
            }
            Directory.Delete(folder, true);
        }
    }
}
