using System;
using System.IO;
using DraveTec;
using WeldingSystem;
using Xunit;
using Runner = SystemUpdaterCmdStd.SystemUpdaterCmdStd;

namespace SystemUpdate.Tests
{
    /// <summary>
    /// The command-line runner, called as App calls it, on a copy of the example configuration and
    /// against the welding-system stand-in started in-process with the example system.
    /// </summary>
    public class CmdStdTests : IDisposable
    {
        /// <summary>
        /// A validation section expecting module 0x10's attribute 8 to read S40100-1.3.0, the
        /// version the example update installs.
        /// </summary>
        internal const string UpdatedVersion = "[VALIDATE1]\nSW=0x10,8,S40100-1.3.0\n";

        private static readonly string Example = TestSystem.Example();
        private readonly string folder = TestSystem.CopyOf(Example, "cmdstd");
        /// <summary>
        /// Port 0 lets the system pick a free port, so parallel instances never collide; Port below
        /// reads the chosen one after Start.
        /// </summary>
        private readonly WeldingSystemServer device = new WeldingSystemServer(Path.Combine(Example, "system.json"), 0).Start();

        public CmdStdTests()
        {
            PrivitixLogger.SetAppName("SystemUpdate", true);
        }

        public void Dispose()
        {
            device.Dispose();
            Directory.Delete(folder, true);
        }

        private string Ini => Path.Combine(folder, "Aurex500.ini");

        private string Port => device.Port.ToString();

        [Fact]
        public void WithoutKeyFileTheRunStopsAtTheCheck()
        {
            // Called directly rather than through RunCmdBehindCheck, the configuration loads but
            // is not validated, so the run ends with NoConfiguration.
            int code = new Runner("SystemUpdate", new[] { "-CMD", "-IP", "127.0.0.1", "-TCP", Port, "-INI", Ini }).StartUpdate();

            Assert.Equal((int)SystemUpdateStatus.NoConfiguration, code);
            Assert.Contains($"Configuration {Ini}: ready and not validated", TestSystem.Log());
        }

        [Fact]
        public void WithoutIpOrComPortTheUsageIsPrinted()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Console output is captured to read the usage text; the finally restores the original
            // writer so later output from other code does not land in this StringWriter.
            Console.SetOut(output);
            int code;
            try
            {
                code = new Runner("SystemUpdate", new[] { "-CMD", "-INI", Ini }).StartUpdate();
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Equal((int)SystemUpdateStatus.NotStarted, code);
            Assert.Contains("Must use -IP or -COMPORT", output.ToString());
            Assert.Contains("Usage: SystemUpdate -IP host", output.ToString());
        }

        [Fact]
        public void CmdUpdatesTheExampleSystem()
        {
            int code = TestSystem.RunCmdBehindCheck(Ini, string.Empty, "-CMD", "-IP", "127.0.0.1", "-TCP", Port);

            Assert.Equal((int)SystemUpdateStatus.Succeeded, code);
            Assert.Equal((int)SystemUpdateStatus.Succeeded, TestSystem.RunCmdBehindCheck(Ini, UpdatedVersion, "-VALIDATEONLY", "-IP", "127.0.0.1", "-TCP", Port));
        }

        [Fact]
        public void ValidateOnlyFailsNamingTheAttributeThatDiffers()
        {
            // The device in this test has not been updated and still reports 1.2.0, so the log
            // line names attribute 8 with both values.
            int code = TestSystem.RunCmdBehindCheck(Ini, UpdatedVersion, "-VALIDATEONLY", "-IP", "127.0.0.1", "-TCP", Port);

            Assert.Equal((int)SystemUpdateStatus.Failed, code);
            Assert.Contains("8, Expected=S40100-1.3.0  Actual=S40100-1.2.0", TestSystem.Log());
        }

        /// <summary>
        /// A configured hardware revision whose sub revision is a letter ("P30100-B") does not match the
        /// controller's "P30100-2": only the controller is left out, and the run goes on.
        /// </summary>
        [Fact]
        public void HardwareRevisionEndingInALetterLeavesThatModuleOut()
        {
            // Only the controller's configured revision changes; the rest of the copied
            // configuration stays as in the example.
            File.WriteAllText(Ini, File.ReadAllText(Ini).Replace("HW_REV=P30100-2", "HW_REV=P30100-B"));

            Assert.Equal((int)SystemUpdateStatus.Succeeded, TestSystem.RunCmdBehindCheck(Ini, string.Empty, "-VALIDATEONLY", "-IP", "127.0.0.1", "-TCP", Port));
            Assert.Contains("Module hardware revision P30100-2 is not compatible with software S40100-1.3.0", TestSystem.Log());
        }

        [Theory]
        [InlineData(null, SystemUpdateStatus.Failed)]
        [InlineData("0x10:257", SystemUpdateStatus.Succeeded)]
        public void ValidateOnlyPassesOnMatchingAttributesAndSkipsExcludedOnes(string exclusions, SystemUpdateStatus expected)
        {
            string sections = "[VALIDATE1]\nHW=0x10,9,P30100-2\n[EEINITFACTORY1]\nSN=0x10,257,U0000000000\n";
            // The extra "0x10:257" argument follows -VALIDATEONLY and names module 0x10's
            // attribute 257, the SN entry above; the theory shows the run fails with it checked
            // and succeeds with it excluded.
            string[] args = exclusions is null
                ? new[] { "-VALIDATEONLY", "-IP", "127.0.0.1", "-TCP", Port }
                : new[] { "-VALIDATEONLY", exclusions, "-IP", "127.0.0.1", "-TCP", Port };

            Assert.Equal((int)expected, TestSystem.RunCmdBehindCheck(Ini, sections, args));
        }
    }
}
