/*
 * End-to-end tests drive one shared Program, built by ProgramFixture with its console captured,
 * against a python3 script serving COM7 that each test starts and stops. Commands go through
 * Execute as if typed. Checks read the text printed since the command began, or read the device
 * again into a fresh Settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TSoloManager.Communication;
using TSoloManager.SoloDevice;
using Xunit;

namespace TSoloManager.Tests
{
    /// <summary>
    /// One program, started as Main starts it, with its console captured.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        internal readonly Program Program;
        private readonly StringWriter _output = new StringWriter();
        private readonly TextWriter _console;

        public ProgramFixture()
        {
            // Set before the Program exists so its first connect message is captured; the wrapper
            // serialises writes from port events and from the test thread.
            _console = TextWriter.Synchronized(_output);
            Console.SetOut(_console);
            Program = new Program();
            Program.Start();
        }

        public string Output
        {
            get
            {
                // The synchronized wrapper locks on itself for each write, so this lock reads the
                // buffer between whole writes.
                lock (_console)
                {
                    return _output.ToString();
                }
            }
        }

        public string WaitFor(string text, int from)
        {
            // Polls every 100 ms, up to 300 times (about 30 s), looking only past from; the assert
            // then fails with what was seen.
            for (int i = 0; i < 300 && !Output.Substring(from).Contains(text); i++)
                Thread.Sleep(100);
            Assert.Contains(text, Output.Substring(from));
            return Output.Substring(from);
        }

        public void Dispose()
        {
            Program.Stop();
        }
    }

    /// <summary>
    /// Each test plugs in a new device stand-in on COM7 and unplugs it after.
    /// </summary>
    public class DeviceJobTests : IClassFixture<ProgramFixture>, IDisposable
    {
        private const string PortName = "COM7";
        private readonly ProgramFixture _fixture;
        private Process _device;

        public DeviceJobTests(ProgramFixture fixture)
        {
            _fixture = fixture;
            // xUnit builds this class for every test, so each test deletes the old flash image and
            // starts a new device process.
            File.Delete(PortName + ".img");
            Plug();
        }

        public void Dispose()
        {
            Unplug();
        }

        private void Plug(string options = "")
        {
            int from = _fixture.Output.Length;
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/solo_device.py");
            _device = Process.Start(new ProcessStartInfo("python3", $"{script} {PortName} {options}") { UseShellExecute = false });
            // Mode: is the last line ShowInfo prints, so the connect report and its read are done
            // before the test runs.
            Assert.Contains("Device connected on " + PortName, _fixture.WaitFor("Mode: ", from));
        }

        private void Unplug()
        {
            // Nothing to stop if the test already unplugged.
            if (_device.HasExited)
                return;
            int from = _fixture.Output.Length;
            // Sends SIGTERM, waits for kill and the script to end, then waits for the disconnect
            // to be printed.
            Process.Start("kill", $"-TERM {_device.Id}").WaitForExit();
            _device.WaitForExit();
            _fixture.WaitFor("Device disconnected", from);
        }

        private string Run(string command)
        {
            int from = _fixture.Output.Length;
            // Execute is synchronous, so the output is complete on return; the command must not be
            // quit.
            Assert.True(_fixture.Program.Execute(command));
            return _fixture.Output.Substring(from);
        }

        private Settings ReadBack()
        {
            // Reads through the program's own queue into a fresh Settings, so checks see what the
            // device holds, not what was last printed.
            var device = new Settings();
            Assert.True(_fixture.Program.Common.ReadSettings(_fixture.Program.Queue, device));
            return device;
        }

        [Fact]
        public void TheDeviceComingAndGoingIsReported()
        {
            ComPortStateChangeEventArgs last = null;
            // Keeps the latest event; SpinUntil gives each change 5 s.
            _fixture.Program.Port.ComPortStateChange += (sender, args) => last = args;

            Unplug();
            Assert.True(SpinWait.SpinUntil(() => last != null && !last.IsConnected, 5000));
            Plug();
            Assert.True(SpinWait.SpinUntil(() => last.IsConnected, 5000));
            Assert.Equal(PortName, last.PortName);
        }

        [Fact]
        public void InfoShowsWhatTheDeviceHolds()
        {
            var shown = Run("info");

            Assert.Contains("Serial number: SN0042", shown);
            Assert.Contains("Firmware: 1.4.2, hardware: 2.1", shown);
            Assert.Contains("SSID: Solo_SN0042, password: solo0042", shown);
            Assert.Contains("IP: 10.0.0.1, port: 5000", shown);
            Assert.Contains("Service mode: False, custom Wi-Fi: False", shown);
            Assert.Contains("Mode: Standalone", shown);
        }

        [Fact]
        public void ModesListsThePresetsForThisDevice()
        {
            var listed = Run("modes");

            Assert.Contains("1. Standalone: own access point Solo_SN0042", listed);
            Assert.Contains("2. Server: Solo SN0042 joins ServerUplink", listed);
            Assert.Contains("3. S10: Solo SN0042 joins BranoZaTargets", listed);
        }

        [Fact]
        public void ModeWritesThePresetToTheDevice()
        {
            // mode 4 is refused since only three presets exist, so the device keeps the Server
            // preset and its password.
            Assert.Contains("Mode: Server", Run("mode 2"));
            Assert.Contains("No preset 4", Run("mode 4"));

            var device = ReadBack();
            Assert.Equal("Server", device.CurrentMode);
            Assert.Equal("uplink-pass", device.Password);
        }

        [Fact]
        public void SetWritesEveryValueToTheDevice()
        {
            Assert.Contains("Mode: unknown", Run("set SN77 MyNet secret 10.1.2.3 6000 on 3.0"));

            var device = ReadBack();
            Assert.Equal(
                new[] { "SN77", "MyNet", "secret", "10.1.2.3", "6000", "3.0" },
                new[] { device.SerialNumber, device.SSID, device.Password, device.IpAddress, device.Port, device.HardwareVersion });
            Assert.True(device.CustomWifiEnabled);
        }

        [Fact]
        public void UpdateFlashesEachRecordAtItsAddressPaddedToWholePages()
        {
            // Bytes 80 to 95 are 0xFF, so after their record is removed the gap must still read
            // 0xFF. Reversing the records checks that each lands at its address, not in file
            // order.
            var data = Enumerable.Range(0, 600).Select(x => x / 16 == 5 ? (byte)0xFF : (byte)(x * 7)).ToArray();
            var records = HexFile.DataRecords(data);
            records.RemoveAt(5);
            records.Reverse();

            // Without an end record the file is refused before any image is written.
            Assert.Contains("Error: The EOF-Record does not match", Run("update " + HexFile.Write("noend.hex", records)));
            Assert.False(File.Exists(PortName + ".img"));

            records.Add(HexFile.EndOfFile);
            var shown = Run("update " + HexFile.Write("update.hex", records));
            // The 600 bytes are rounded up to 768, and the 168 bytes after the data read 0xFF.
            Assert.Contains("100% (768 of 768 bytes)", shown);
            Assert.Contains("Firmware update succeeded.", shown);
            Assert.Equal(data.Concat(Enumerable.Repeat((byte)0xFF, 168)), File.ReadAllBytes(PortName + ".img"));
        }

        [Fact]
        public void UpdateFailsWhenTheBootloaderDoesNotAnswer()
        {
            var records = HexFile.DataRecords(new byte[16]);
            records.Add(HexFile.EndOfFile);

            var shown = Run($"update {HexFile.Write("small.hex", records)} noreset");
            Assert.Contains("Error: Unable to enter the bootloader!", shown);
            Assert.Contains("Firmware update failed.", shown);

            Unplug();
            // Restarted with --no-echo; the update runs on a task so a hang fails after 60 s
            // instead of blocking the test.
            Plug("--no-echo");
            var update = Task.Run(() => Run("update " + HexFile.Write("small.hex", records)));
            Assert.True(update.Wait(60000));
            Assert.Contains("Error: Unable to write the firmware update!", update.Result);
        }
    }
}
