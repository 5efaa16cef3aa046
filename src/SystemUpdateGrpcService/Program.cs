/*
 * Starts the gRPC web host with settings read from a JSON file embedded in the assembly rather
 * than from disk. Main loads that resource into a configuration object. It then passes it to the
 * default host builder, which layers it over the default sources and configures the web host
 * through Startup.
 */
using System;
using System.Reflection;
using DraveTec;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace SystemUpdateGrpcService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var assembly = typeof(Program).Assembly;
            // The resource name is the default namespace plus the file name; a file not built as
            // an embedded resource yields a null stream.
            using var stream = assembly.GetManifestResourceStream("SystemUpdateGrpcService.appsettings.json");

            if (stream == null)
                throw new Exception("Embedded appsettings.json not found. Make sure it is marked as EmbeddedResource.");

            var config = new ConfigurationBuilder()
                .AddJsonStream(stream)
                .Build();

            CreateHostBuilder(args, config).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args, IConfiguration config) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration((hostingContext, builder) =>
                {
                    // Added after the default sources, so its keys override same-named keys from
                    // them, command-line arguments included.
                    builder.AddConfiguration(config);
                })
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>();
                });
    }
}
