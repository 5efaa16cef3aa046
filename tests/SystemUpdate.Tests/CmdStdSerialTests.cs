using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using DraveTec;
using WeldingSystem;
using Xunit;

namespace SystemUpdate.Tests
{
    /// <summary>
    /// Runs only where socat is installed (.ci/run installs it).
    /// </summary>
    public sealed class SocatFactAttribute : FactAttribute
    {
        public SocatFactAttribute()
        {
            var path = (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator);
            if (!path.Any(dir => File.Exists(Path.Combine(dir, "socat"))))
            {
                Skip = "socat is not installed (apt-get install socat): the serial test needs its pseudo-terminal";
            }
        }
    }

    /// <summary>
    /// The command-line runner over -COMPORT: a pseudo-terminal from socat, linked to the TCP port of the
    /// welding-system stand-in (started in-process with the example system), stands for the serial line.
    /// </summary>
    public class CmdStdSerialTests
    {
        [SocatFact]
        public void CmdUpdatesTheExampleSystemOverTheComPortAndValidateOnlyPasses()
        {
            string example = TestSystem.Example();
            string folder = TestSystem.CopyOf(example, "cmdserial");
            string tty = Path.Combine(folder, "ttyWELD");
            using var device = new WeldingSystemServer(Path.Combine(example, "system.json"), 0).Start();
            // socat ends when the device drops the connection (a restart); the loop links a new pseudo-terminal then.
            using var socat = Process.Start("bash", new[] { "-c", $"while :; do socat tcp:127.0.0.1:{device.Port} pty,link={tty},raw,echo=0; sleep 0.2; done" });
            try
            {
                for (int i = 0; i < 50 && !File.Exists(tty); i++)
                {
                    Thread.Sleep(100);
                }
                PrivitixLogger.SetAppName("SystemUpdate", true);
                string ini = Path.Combine(folder, "Aurex500.ini");

                Assert.Equal((int)SystemUpdateStatus.Succeeded, TestSystem.RunCmdBehindCheck(ini, string.Empty, "-CMD", "-COMPORT", tty, "-BAUD", "19200"));
                Assert.Equal((int)SystemUpdateStatus.Succeeded, TestSystem.RunCmdBehindCheck(ini, CmdStdTests.UpdatedVersion, "-VALIDATEONLY", "-COMPORT", tty));
            }
            finally
            {
                socat.Kill(true);
                Directory.Delete(folder, true);
            }
        }
    }
}
