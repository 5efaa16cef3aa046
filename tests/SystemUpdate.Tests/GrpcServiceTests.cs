using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MivaVio.SystemUpdate.Proto;
using Xunit;

namespace SystemUpdate.Tests
{
    /// <summary>
    /// Tests that change the process working folder; run alone, after the parallel tests.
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
            string previous = Directory.GetCurrentDirectory();
            using Stream settings = typeof(SystemUpdateGrpcService.Program).Assembly.GetManifestResourceStream("SystemUpdateGrpcService.appsettings.json");
            IConfiguration config = new ConfigurationBuilder()
                .AddJsonStream(settings)
                .AddInMemoryCollection(new Dictionary<string, string> { ["Kestrel:Endpoints:Grpc:Url"] = "http://127.0.0.1:0" })
                .Build();

            IHost host;
            Directory.SetCurrentDirectory(folder);
            try
            {
                // The service reads the configuration of the working folder while the host is built.
                host = SystemUpdateGrpcService.Program.CreateHostBuilder(new string[0], config).Build();
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
            }

            using (host)
            {
                await host.StartAsync();
                string address = host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.Single();
                using GrpcChannel channel = GrpcChannel.ForAddress(address);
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
