/*
 * Unit tests of rules that Settings and FirmwareUpdate keep without a device: how response text
 * updates settings, how the current mode is named, how presets load, and which hex files are
 * refused.
 */
using System;
using System.IO;
using TSoloManager.Communication;
using TSoloManager.SoloDevice;
using Xunit;

namespace TSoloManager.Tests
{
    public class SettingsRuleTests
    {
        private readonly Settings _settings = new Settings();

        private bool Update(string response)
        {
            return _settings.UpdateByMessage(new ComMessage() { Response = response });
        }

        [Fact]
        public void UpdateByMessageTakesOnlyAValueAfterASingleColon()
        {
            Assert.True(Update("IP:10.1.2.3"));
            Assert.Equal("10.1.2.3", _settings.IpAddress);
            // A value holding a second colon clears the IP to empty rather than keeping the old
            // one.
            Update("IP:10.1.2.3:80");
            Assert.Equal("", _settings.IpAddress);

            Update("CW Mode on");
            // After CW Mode on, unrelated replies still return true and leave custom Wi-Fi on and
            // the IP empty.
            Assert.True(Update("got it"));
            Assert.True(Update("HELLO:1"));
            Assert.True(_settings.CustomWifiEnabled);
            Assert.Equal("", _settings.IpAddress);
        }

        [Fact]
        public void CurrentModeFollowsCustomWifiAndTheMatchingPreset()
        {
            _settings.SetParams("SN1", "Any", "pw", "10.9.9.9", "1", false, "1.0");
            Assert.Equal("Standalone", _settings.CurrentMode);

            _settings.SetOperationMode(_settings.AvailableWifiSettings.Find(x => x.Mode == "S10"));
            Assert.Equal("S10", _settings.CurrentMode);

            // With custom Wi-Fi on, the mode is unknown, even with the SSID the S10 preset joins.
            _settings.SetParams("SN1", "BranoZaTargets", "pw", "192.168.0.48", "9999", true, "1.0");
            Assert.Equal("unknown", _settings.CurrentMode);
        }

        [Fact]
        public void AMissingOrBrokenPresetFileLeavesThePresets()
        {
            File.WriteAllText("broken.json", "[ { \"Mode\": ");

            Assert.False(_settings.LoadWifiSettingsFromFile("missing.json"));
            Assert.False(_settings.LoadWifiSettingsFromFile("broken.json"));
            // Both failures return false, and the three built-in presets stay.
            Assert.Equal(3, _settings.AvailableWifiSettings.Count);
        }
    }

    public class HexFileRuleTests
    {
        private static string Refused(params string[] records)
        {
            var file = HexFile.Write("refused.hex", records);
            // The update gets no port, so each file has to be refused with the expected message
            // before the port is needed.
            return Assert.ThrowsAny<Exception>(() => new FirmwareUpdate(null).Run(file)).Message;
        }

        [Fact]
        public void FilesOutsideTheRulesAreRefusedBeforeTheDeviceIsTouched()
        {
            var record = HexFile.DataRecords(new byte[16])[0];

            Assert.Equal("The EOF-Record does not match with physical Filelength!", Refused(record));
            // An end record placed before the data is refused just like a missing one.
            Assert.Equal("The EOF-Record does not match with physical Filelength!", Refused(HexFile.EndOfFile, record));
            Assert.Equal("Extended segment addresses not implemented yet!", Refused(":020000021000EC", HexFile.EndOfFile));
            Assert.Equal("Firmware content don't fit into the flash!", Refused(":20FFF000" + new string('0', 64) + "F1", HexFile.EndOfFile));
        }
    }
}
