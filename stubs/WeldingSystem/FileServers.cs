// Stand-in for the welding system (the device): the servers a module receives update files from. FTP (FubarDev.FtpServer)
// on 127.0.0.1:21, user root with the password FTPManager holds, open while a presence manager receives files; HTTP
// POST /upload (multipart, part "file") on 127.0.0.1:8080 for the module receiving files, and the controller's proxy on
// 127.0.0.1:80 that hands a request for a module's own address (its Ethernet.IPAddress) to that module.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.FileSystem.DotNet;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace WeldingSystem
{
    /// <summary>The FTP and HTTP servers of a system whose description has network update targets.</summary>
    internal sealed class FileServers : IDisposable
    {
        private const string FtpUser = "root";
        private const string FtpPassword = "<FTP_PASSWORD>";   // as FTPManager's FTP_PWD stands in the code
        private const int FtpPort = 21, UploadPort = 8080, ProxyPort = 80;

        private readonly SystemModel model;
        private ServiceProvider ftpServices;
        private IFtpServerHost ftp;
        private WebApplication http;

        private FileServers(SystemModel model)
        {
            this.model = model;
        }

        /// <summary>Starts the servers the description asks for.</summary>
        public static FileServers Start(SystemModel model)
        {
            var s = new FileServers(model);
            try
            {
                s.StartFtp();
                s.StartHttp();
            }
            catch (Exception)
            {
                s.Dispose();
                throw;
            }
            return s;
        }

        private void StartFtp()
        {
            if (model.TakesFtp)
            {
                model.FtpFolder = Directory.CreateTempSubdirectory("weldingsystem-ftp").FullName;
                var services = new ServiceCollection().AddLogging();
                services.Configure<DotNetFileSystemOptions>(o => o.RootPath = model.FtpFolder);
                services.Configure<FtpServerOptions>(o => { o.ServerAddress = "127.0.0.1"; o.Port = FtpPort; });
                services.AddFtpServer(b => b.UseDotNetFileSystem());
                services.AddSingleton<IMembershipProvider>(new Members(model));
                ftpServices = services.BuildServiceProvider();
                ftp = ftpServices.GetRequiredService<IFtpServerHost>();
                ftp.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
        }

        private void StartHttp()
        {
            if (model.TakesHttp)
            {
                var b = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
                b.Services.AddSingleton<IHostLifetime, NoLifetime>();   // the program's own Ctrl+C and SIGTERM stop it
                b.WebHost.UseKestrelCore().ConfigureKestrel(k =>
                {
                    k.Listen(IPAddress.Loopback, UploadPort);
                    k.Listen(IPAddress.Loopback, ProxyPort);
                });
                http = b.Build();
                http.Run(Upload);
                http.StartAsync().GetAwaiter().GetResult();
            }
        }

        // POST /upload: the file is received and installed; the answer comes once the install has ended.
        private async Task Upload(HttpContext c)
        {
            bool proxied = c.Connection.LocalPort == ProxyPort;
            IPAddress module = null;
            if (c.Request.Method != "POST" || c.Request.Path != "/upload" || (proxied && !IPAddress.TryParse(c.Request.Host.Host, out module)))
            {
                c.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            UpdateTarget t;
            lock (model)
            {
                t = model.HttpTarget(module);
            }
            var file = t == null || !c.Request.HasFormContentType ? null : (await c.Request.ReadFormAsync()).Files.GetFile("file");
            if (file == null)
            {
                c.Response.StatusCode = t == null ? (proxied ? StatusCodes.Status502BadGateway : StatusCodes.Status409Conflict) : StatusCodes.Status400BadRequest;
                await c.Response.WriteAsync(t == null ? "no module receiving files there" : "no file part");
                return;
            }
            var data = new MemoryStream();
            await file.CopyToAsync(data);
            Console.WriteLine($"[device] {t.Obj.Module.Name}: received {file.FileName} ({data.Length} bytes) over HTTP{(proxied ? " through the proxy" : string.Empty)}");
            bool installing = true;
            lock (model)
            {
                model.StartInstall(t, new() { (file.FileName, data.ToArray()) });
            }
            while (installing)
            {
                await Task.Delay(100);
                lock (model)
                {
                    model.AdvanceInstalls();
                    installing = t.Installing;
                }
            }
            c.Response.StatusCode = t.Error.Length == 0 ? StatusCodes.Status200OK : StatusCodes.Status500InternalServerError;
            await c.Response.WriteAsync(t.Error.Length == 0 ? file.FileName + " installed" : t.Error);
        }

        /// <summary>Stops the servers and removes the received files.</summary>
        public void Dispose()
        {
            ftp?.StopAsync(CancellationToken.None).GetAwaiter().GetResult();
            ftpServices?.Dispose();
            http?.StopAsync().GetAwaiter().GetResult();
            (http as IDisposable)?.Dispose();
            if (model.FtpFolder != null && Directory.Exists(model.FtpFolder))
            {
                Directory.Delete(model.FtpFolder, true);
            }
        }

        // A host lifetime that leaves the process's signals alone.
        private sealed class NoLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }

        // The one FTP account: root with FTPManager's password, while a presence manager receives files.
        private sealed class Members : IMembershipProvider
        {
            private readonly SystemModel model;

            public Members(SystemModel model)
            {
                this.model = model;
            }

            public Task<MemberValidationResult> ValidateUserAsync(string username, string password)
            {
                if (username != FtpUser || password != FtpPassword || !model.FtpReceiving)
                {
                    return Task.FromResult(new MemberValidationResult(MemberValidationStatus.InvalidLogin));
                }
                var user = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, username) }, "ftp"));
                return Task.FromResult(new MemberValidationResult(MemberValidationStatus.AuthenticatedUser, user));
            }
        }
    }
}
