/*
 * Builds configuration folders in a temporary directory and reads them through SystemConfigModel,
 * checking readiness, validation and the firmware details parsed from each page. WriteFirmware
 * writes firmware files in the header layout the reader parses, so tests can compare the checksum
 * and size it reports with known values. No test supplies a key file, so none expects a validated
 * configuration.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;
using DraveTec;
using TorreNix.UpdaterModels;
using Xunit;

namespace SystemUpdate.Tests
{
    /// <summary>
    /// Configurations read through SystemConfigModel, as the service reads the one in its folder.
    /// </summary>
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own temporary folder, removed with every file in it by
        /// Dispose.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("config").FullName;

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Writes a firmware file with an LE header; returns the byte sum of its payload.
        /// </summary>
        internal static uint WriteFirmware(string path, string version, int length)
        {
            // Payload bytes depend on the index and the version length, wrapped to a byte; for
            // "S10001_2.1.0" (12 characters) they start 12, 19, 26.
            var payload = Enumerable.Range(0, length).Select(i => (byte)(i * 7 + version.Length)).ToArray();
            // The byte sum fits a uint for the lengths used here: 500 bytes of at most 255 give at
            // most 127500.
            uint checksum = (uint)payload.Sum(b => b);
            var header = new byte[64];
            header[0] = (byte)'L';
            header[1] = (byte)'E';
            // Header layout: "LE" at bytes 0 and 1, payload length big-endian at 4, checksum
            // big-endian at 8, ASCII version from 12; the rest of the 64 bytes stays zero.
            BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), (uint)length);
            BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8), checksum);
            Encoding.ASCII.GetBytes(version).CopyTo(header, 12);
            File.WriteAllBytes(path, header.Concat(payload).ToArray());
            return checksum;
        }

        private SystemConfigModel Read(string ini, GetUserPassword prompt = null)
        {
            string path = Path.Combine(folder, "system.ini");
            // Every call overwrites the same system.ini, so a test reading twice sees only the
            // second text.
            File.WriteAllText(path, ini);
            var config = new SystemConfigModel();
            config.SetPromptUserPassword(prompt);
            config.ReadAndValidateConfigFile(path, false);
            return config;
        }

        private const string Setup = "[SETUP]\nUPDATER_REV=LEALGO VERSION 3.0\nSF_PAGES=2\n";

        [Fact]
        public void PagesAreReadWithTheirFirmwareButRefusedWithoutKeyFile()
        {
            uint psSum = WriteFirmware(Path.Combine(folder, "ps_main.bin"), "S10001_2.1.0", 300);
            uint ctrlSum = WriteFirmware(Path.Combine(folder, "ctrl_main.bin"), "S10002_1.5.0", 500);

            var config = Read(Setup +
                "[SFPAGE1]\nCAPTION=Power source\nHW_REV=L10001-1\nSOFT_REV=S10001_2.1.0\nMODULE_ID=3\nMAIN=ps_main.bin\n" +
                "[SFPAGE2]\nCAPTION=Controller\nHW_REV=L10002-1\nSOFT_REV=S10002_1.5.0\nLN_MAIN=ctrl_main.bin\n");

            Assert.True(config.ConfigReady);
            Assert.False(config.ConfigValidated);
            var records = config.FileConfig.ConfigRecordList;
            Assert.Equal(new[] { "S10001_2.1.0", "S10002_1.5.0" }, records.Select(r => r.SfPage.SwVer));
            // The second page sets no MODULE_ID and reads back as 0.
            Assert.Equal(new[] { 3, 0 }, records.Select(r => r.SfPage.ModuleId));
            var firmware = records.Select(r => r.SfPage.Firmwares.Single()).ToArray();
            Assert.All(firmware, f => Assert.True(f.FileValid));
            Assert.Equal(new[] { "S10001_2.1.0", "S10002_1.5.0" }, firmware.Select(f => f.FirmwareVersion));
            Assert.Equal(new[] { psSum, ctrlSum }, firmware.Select(f => f.Checksum));
            // Sizes include the 64-byte header, 300 + 64 = 364 and 500 + 64 = 564, while the
            // checksums cover the payload only.
            Assert.Equal(new uint[] { 364, 564 }, firmware.Select(f => f.Size));
        }

        [Fact]
        public void LegoConfigurationUsesTheIniFilesItNames()
        {
            WriteFirmware(Path.Combine(folder, "a.bin"), "S1_1.0", 10);
            WriteFirmware(Path.Combine(folder, "b.bin"), "S2_2.0", 10);
            File.WriteAllText(Path.Combine(folder, "a.ini"), Setup + "[SFPAGE1]\nSOFT_REV=S1_1.0\nMAIN=a.bin\n");
            File.WriteAllText(Path.Combine(folder, "b.ini"), Setup + "[SFPAGE1]\nSOFT_REV=S2_2.0\nMAIN=b.bin\n");
            string lego = Path.Combine(folder, "system.lego");
            // The lego file lists one ini file per line; the line starting with ";" yields no
            // record, and the records follow the listed order.
            File.WriteAllText(lego, "; the modules' configurations\na.ini\nb.ini\n");

            var config = new SystemConfigModel();
            config.ReadAndValidateConfigFile(lego, false);

            Assert.True(config.ConfigReady);
            Assert.False(config.ConfigValidated);
            Assert.Equal(new[] { "S1_1.0", "S2_2.0" }, config.FileConfig.ConfigRecordList.Select(r => r.SfPage.SwVer));
        }

        [Fact]
        public void SfPageBeforeSetupIsNotReady()
        {
            // The same keys with SFPAGE1 placed ahead of SETUP leave the configuration not ready.
            var config = Read("[SFPAGE1]\nSOFT_REV=S1_1.0\n" + Setup);

            Assert.False(config.ConfigReady);
            Assert.False(config.ConfigValidated);
        }

        [Fact]
        public void MissingFirmwareFileIsNotReadyAndNamed()
        {
            var config = Read(Setup + "[SFPAGE1]\nSOFT_REV=S1_1.0\nMAIN=missing.bin\n");

            Assert.False(config.ConfigReady);
            Assert.Contains("missing.bin", config.FileConfig.ErrorMessage);
        }

        [Fact]
        public void UnsupportedUpdaterRevisionIsRefusedBeforeTheKeyFileIsLookedFor()
        {
            WriteFirmware(Path.Combine(folder, "main.bin"), "S1_1.0", 10);
            const string page = "SF_PAGES=1\n[SFPAGE1]\nSOFT_REV=S1_1.0\nMAIN=main.bin\n";
            int prompts = 0;
            // The prompt counts its calls and returns an empty password, so the count shows
            // whether the access check was reached.
            GetUserPassword prompt = (title, message) => { prompts++; return string.Empty; };

            Read("[SETUP]\nUPDATER_REV=LEALGO VERSION 3.0\n" + page, prompt);
            Assert.Equal(1, prompts);   // no key file: the access check asks for a password

            // With revision 9.0 the configuration still reports ready but not validated, and the
            // prompt count stays at 1, showing the read stops before the key-file lookup.
            var config = Read("[SETUP]\nUPDATER_REV=LEALGO VERSION 9.0\n" + page, prompt);
            Assert.True(config.ConfigReady);
            Assert.False(config.ConfigValidated);
            Assert.Equal(1, prompts);
        }
    }
}
