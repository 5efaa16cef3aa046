using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MivaVio.SystemUpdate.Proto;
using SystemUpdaterService;
using TorreNix.UpdaterModels;
using Xunit;

namespace SystemUpdate.Tests
{
    /// <summary>
    /// What the tests share: the example folders, the service's host as Program builds it, and the
    /// access check marked as passed by the test's own call (never through product code).
    /// </summary>
    internal static class TestSystem
    {
        /// <summary>
        /// The repository's example folder, or a folder inside it.
        /// </summary>
        internal static string Example(string name = "")
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "SystemUpdate.slnx")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, "example", name);
        }

        /// <summary>
        /// A new temporary folder holding a copy of the files of an example folder.
        /// </summary>
        internal static string CopyOf(string example, string prefix)
        {
            string folder = Directory.CreateTempSubdirectory(prefix).FullName;
            foreach (var file in Directory.GetFiles(example))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            return folder;
        }

        /// <summary>
        /// Marks a loaded configuration as having passed its access check.
        /// </summary>
        internal static void MarkChecked(SystemConfigModel config)
        {
            typeof(PrivitixFileConfig).GetProperty(nameof(PrivitixFileConfig.ConfigFileValid)).SetValue(config.FileConfig, true);
            typeof(PrivitixFileConfig).GetProperty(nameof(PrivitixFileConfig.Access)).SetValue(config.FileConfig, SystemConfigAccess.Basic);
        }

        /// <summary>
        /// Builds the host as Program does, with its embedded settings on a free loopback port, in the
        /// folder (the service reads the configuration there while the host is built); behind the
        /// check, the service's loaded configuration is marked as checked.
        /// </summary>
        internal static IHost BuildHost(string folder, bool behindCheck)
        {
            using Stream settings = typeof(SystemUpdateGrpcService.Program).Assembly.GetManifestResourceStream("SystemUpdateGrpcService.appsettings.json");
            IConfiguration config = new ConfigurationBuilder()
                .AddJsonStream(settings)
                .AddInMemoryCollection(new Dictionary<string, string> { ["Kestrel:Endpoints:Grpc:Url"] = "http://127.0.0.1:0" })
                .Build();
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
            if (behindCheck)
            {
                var updater = host.Services.GetRequiredService<SystemUpdater>();
                MarkChecked((SystemConfigModel)typeof(SystemUpdater).GetField("systemConfig", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(updater));
            }
            return host;
        }

        /// <summary>
        /// The log the programs have written so far in this process.
        /// </summary>
        internal static string Log()
        {
            using var reader = new StreamReader(new FileStream(DraveTec.PrivitixLogger.LogFileName(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            return reader.ReadToEnd();
        }

        /// <summary>
        /// Appends sections to the configuration, loads it, marks it checked by the test's own call and
        /// runs the command-line runner with it as the app does.
        /// </summary>
        internal static int RunCmdBehindCheck(string ini, string sections, params string[] args)
        {
            File.AppendAllText(ini, "\n" + sections);
            var config = new SystemConfigModel();
            config.ReadAndValidateConfigFile(ini, false);
            Assert.True(config.ConfigReady);
            MarkChecked(config);
            return new SystemUpdaterCmdStd.SystemUpdaterCmdStd("SystemUpdate", args, config).StartUpdate();
        }

        /// <summary>
        /// A gRPC channel to the started host.
        /// </summary>
        internal static GrpcChannel Channel(IHost host)
        {
            return GrpcChannel.ForAddress(host.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.Single());
        }
    }
}
