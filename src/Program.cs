/*
 * A console tool for one device on a ComPort. The queue and Common wrap the same port, and Execute
 * turns each line read from standard input into reads or writes of the shared Settings. Start must
 * run first: it starts the queue before the port listens, and a connect event prints the device's
 * values at once. Firmware updates get their own FirmwareUpdate on the same port.
 */
using System;
using System.Linq;
using TSoloManager.Communication;
using TSoloManager.SoloDevice;

namespace TSoloManager
{
    class Program
    {
        public readonly ComPort Port = new ComPort();
        public readonly Settings Settings = new Settings();
        public readonly ComMessageQueue Queue;
        public readonly Common Common;

        /// <summary>
        /// Attached before Start, so the first connection raised once the port listens is reported.
        /// </summary>
        public Program()
        {
            Queue = new ComMessageQueue(Port);
            Common = new Common(Port);
            Port.ComPortStateChange += OnComPortStateChange;
        }

        static void Main()
        {
            var program = new Program();
            program.Start();
            Console.WriteLine("Commands: info, modes, mode N, set SERIAL SSID PW IP PORT on|off HW, update FILE [noreset], quit");
            string line;
            // Stops on end of input or on quit, and Stop runs either way.
            while ((line = Console.ReadLine()) != null && program.Execute(line))
            {
            }
            program.Stop();
        }

        public void Start()
        {
            // The queue starts first because a connection runs ShowInfo, which reads through the
            // queue.
            Queue.Start();
            Port.StartListen();
        }

        public void Stop()
        {
            Port.StopListen();
            Port.ClosePort();
        }

        public bool Execute(string line)
        {
            // Empty words are dropped, so a blank line has no first word and matches case null. A
            // wrong word count fails the when guard and falls to default, so mode alone is
            // reported as an unknown command.
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words.FirstOrDefault())
            {
                case "quit":
                    return false;
                case "info":
                    ShowInfo();
                    break;
                case "modes":
                    ListModes();
                    break;
                case "mode" when words.Length == 2:
                    SetMode(words[1]);
                    break;
                case "set" when words.Length == 8:
                    Settings.UseAdvanced = true;
                    // Only the exact word on enables custom Wi-Fi.
                    Settings.SetParams(words[1], words[2], words[3], words[4], words[5], words[6] == "on", words[7]);
                    WriteSettings();
                    break;
                case "update" when words.Length > 1:
                    // Any word equal to noreset sets IgnoreReset.
                    Update(words[1], words.Contains("noreset"));
                    break;
                case null:
                    break;
                default:
                    Console.WriteLine("Unknown command: " + line);
                    break;
            }
            return true;
        }

        private void OnComPortStateChange(object sender, ComPortStateChangeEventArgs args)
        {
            if (args.IsError)
                Console.WriteLine($"Unable to open {args.PortName}: {args.ErrorMessage}");
            else if (!args.IsConnected)
                Console.WriteLine("Device disconnected");
            else
            {
                Console.WriteLine($"Device connected on {args.PortName}");
                ShowInfo();
            }
        }

        private void ShowInfo()
        {
            // A false result still prints whatever Settings holds.
            if (!Common.ReadSettings(Queue, Settings))
                Console.WriteLine("The device did not answer every request.");
            // Ties each preset to the serial number, which is how modes shows names like
            // Solo_SN0042; an empty serial leaves the presets as they were.
            if (!string.IsNullOrEmpty(Settings.SerialNumber))
                Settings.AvailableWifiSettings.ForEach(x => x.SetSoloId(Settings.SerialNumber));

            Console.WriteLine($"Serial number: {Settings.SerialNumber}");
            Console.WriteLine($"Firmware: {Settings.FirmwareVersion}, hardware: {Settings.HardwareVersion}");
            Console.WriteLine($"SSID: {Settings.SSID}, password: {Settings.Password}");
            Console.WriteLine($"IP: {Settings.IpAddress}, port: {Settings.Port}");
            Console.WriteLine($"Service mode: {Settings.ServiceModeEnabled}, custom Wi-Fi: {Settings.CustomWifiEnabled}");
            Console.WriteLine($"Mode: {Settings.CurrentMode}");
        }

        private void ListModes()
        {
            for (int i = 0; i < Settings.AvailableWifiSettings.Count; i++)
                Console.WriteLine($"{i + 1}. {Settings.AvailableWifiSettings[i]}");
        }

        private void SetMode(string number)
        {
            int index;
            // Only 1 to Count is accepted, matching the numbering ListModes prints; with three
            // presets, mode 4 prints this and writes nothing.
            if (!int.TryParse(number, out index) || index < 1 || index > Settings.AvailableWifiSettings.Count)
            {
                Console.WriteLine($"No preset {number}; modes lists them.");
                return;
            }
            Settings.SetOperationMode(Settings.AvailableWifiSettings[index - 1]);
            WriteSettings();
        }

        private void WriteSettings()
        {
            if (!Common.WriteSettings(Queue, Settings))
                Console.WriteLine("The device did not confirm every value.");
            // Reading back means the printed values are the device's, not what was sent.
            ShowInfo();
        }

        private void Update(string filename, bool ignoreReset)
        {
            var update = new FirmwareUpdate(Port) { IgnoreReset = ignoreReset };
            // Starts at -1 so the first report, even 0%, prints.
            int percent = -1;
            update.MessageHandler += (sender, args) => Console.WriteLine((args.IsError ? "Error: " : "") + args.Message);
            update.ProgressHandler += (sender, args) =>
            {
                // Whole percent, printed only on change: 384 of 768 bytes gives 50, and later
                // reports still at 50 are skipped.
                int now = args.BytesWritten * 100 / args.BytesTotal;
                if (now == percent)
                    return;
                percent = now;
                Console.WriteLine($"{percent}% ({args.BytesWritten} of {args.BytesTotal} bytes)");
            };
            try
            {
                Console.WriteLine(update.Run(filename) ? "Firmware update succeeded." : "Firmware update failed.");
            }
            catch (Exception e)
            {
                // Exceptions from Run, such as one for a hex file without an end record, print
                // after Error: and leave the command loop running.
                Console.WriteLine("Error: " + e.Message);
            }
        }
    }
}
