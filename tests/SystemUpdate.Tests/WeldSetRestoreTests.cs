using System;
using System.IO;
using LEAL;
using TorreNix.UpdaterModels;
using WeldingSystem;
using Xunit;

namespace SystemUpdate.Tests
{
    /// <summary>
    /// The weld-set restore as the System Update screen joins it (SystemConnectModel and
    /// BackupRestoreModel on a TCP connection), against the welding-system stand-in started
    /// in-process with the example system.
    /// </summary>
    public class WeldSetRestoreTests : IDisposable
    {
        private static readonly string Example = TestSystem.Example();
        private readonly string folder = Directory.CreateTempSubdirectory("weldset").FullName;
        private readonly WeldingSystemServer device = new WeldingSystemServer(Path.Combine(Example, "system.json"), 0).Start();

        public void Dispose()
        {
            device.Dispose();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Backs up the custom weld set, restores another one and then the backup, each after reading
        /// the weld sets as the screen does; the controller's flash holds each restored file.
        /// </summary>
        [Fact]
        public void RestoreWritesTheFileIntoTheControllersFlash()
        {
            var connection = new LEAL_TcpConnection("127.0.0.1", device.Port);
            connection.Connect();
            var connect = new SystemConnectModel(connection);
            connect.UpdateConnectionStatus(connection);
            var restore = new BackupRestoreModel(connect);
            string backup = Path.Combine(folder, "backup.weldsetv10");
            Assert.True(restore.ReadWeldSets());
            Assert.True(restore.BackupCustomWeldSet(backup));
            Assert.Equal(File.ReadAllBytes(Path.Combine(Example, "flash", "controller_weldset_user.bin")), File.ReadAllBytes(backup));

            foreach (string file in new[] { Path.Combine(Example, "ShopSet-B.weldsetv10"), backup })
            {
                Assert.True(restore.ReadWeldSets() && restore.CanRestoreWeldSetUser);
                Assert.True(restore.RestoreWeldSetFromFile(file, new Progress<double>()));
                byte[] expected = File.ReadAllBytes(file);
                // Leaving bootstrap restarts the controller, which carries the connection: the flash
                // is read once the connection is back.
                connect.WaitForSystemConnectedAndBusAvailable(10);
                Assert.True(connect.ReadMemory(connect.SystemControllerId, restore.WeldSetUser.Address, (uint)expected.Length, out byte[] flash));
                Assert.Equal(expected, flash);
            }
            connection.Disconnect();
        }
    }
}
