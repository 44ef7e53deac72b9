/*
 * Holds the device settings read back over the serial link and the Wi-Fi presets loaded from
 * settings.json. UpdateByMessage updates one field per response line, while SetParams and
 * SetOperationMode overwrite fields directly. CurrentMode compares the current values with the
 * presets to name the active mode. WifiSettingsItem is one preset, whose '{SOLO_ID}' placeholder
 * SetSoloId fills in per device.
 */
using System;
using System.IO;
using System.Linq;
using TSoloManager.Communication;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TSoloManager.SoloDevice
{
    public class Settings
    {
        public enum OperationModes
        {
            Unknown,
            Standalone,
            Server,
            S10
        }

        private const string SsidServerUplink = "ServerUplink";
        private const string IpS7S25 = "192.168.0.47";
        private const string SsidBranoZaTargets = "BranoZaTargets";
        private const string IpS10 = "192.168.0.48";
        private string _serialNumber;
        private string _ssid;
        private string _password;
        private string _ipAddress;
        private string _port;
        private bool _serviceModeEnabled;
        private bool _customWifiEnabled;
        private string _firmwareVersion;
        private string _hardwareVersion;

        public readonly List<WifiSettingsItem> AvailableWifiSettings = new List<WifiSettingsItem>();

        public Settings()
        {
            // The file name is relative, so it resolves against the current directory. A missing
            // or unreadable file leaves AvailableWifiSettings empty.
            LoadWifiSettingsFromFile("settings.json");
        }

        public bool UseAdvanced { get; set; }

        public string CurrentMode 
        {
            get
            {
                // With custom Wi-Fi off, the mode comes from the first preset that also has it
                // off. First throws InvalidOperationException when no such preset is loaded.
                if (!CustomWifiEnabled)
                    return AvailableWifiSettings.First(x => !x.CustomWifiEnabled).Mode;

                // With custom Wi-Fi on, a preset must match IP address, port and SSID exactly; the
                // password is not compared.
                var current = AvailableWifiSettings.FirstOrDefault(x => x.IpAddress == IpAddress && x.Port == Port && x.SSID == SSID && x.CustomWifiEnabled);
                if (current != null)
                    return current.Mode;
                else
                    return "unknown";
            }
        }

        public string SerialNumber
        {
            get { return _serialNumber; }
        }

        public string SSID
        {
            get { return _ssid; }
        }

        public string Password
        {
            get { return _password; }
        }

        public string IpAddress
        {
            get { return _ipAddress; }
        }

        public string Port
        {
            get { return _port; }
        }

        public bool ServiceModeEnabled
        {
            get { return _serviceModeEnabled; }
        }

        public bool CustomWifiEnabled
        {
            get { return _customWifiEnabled; }
        }

        public string FirmwareVersion
        { 
            get { return _firmwareVersion; }
        }

        public string HardwareVersion
        {
            get { return _hardwareVersion; }
        }

        public bool UpdateByMessage(ComMessage message)
        {
            var response = message.Response;
            if (response == "got it")
                    return true;

            // Exact status lines are tested first, then prefix lines such as 'FW:1.2', whose value
            // follows the colon. Unrecognised lines are ignored and true is still returned. A null
            // Response passes the equality tests and then throws at the first StartsWith.
            if (response == "SERVICE Mode off")
                _serviceModeEnabled = false;

            else if (response == "SERVICE Mode on")
                _serviceModeEnabled = true;

            else if (response == "CW Mode off")
                _customWifiEnabled = false;

            else if (response == "CW Mode on")
                _customWifiEnabled = true;

            else if (response.StartsWith("SERIAL"))
                _serialNumber = ParseResponseValue(response);

            else if (response.StartsWith("SSID"))
                _ssid = ParseResponseValue(response);

            else if (response.StartsWith("PW"))
                _password = ParseResponseValue(response);

            else if (response.StartsWith("IP"))
                _ipAddress = ParseResponseValue(response);

            else if (response.StartsWith("PORT"))
                _port = ParseResponseValue(response);

            else if (response.StartsWith("FW"))
                _firmwareVersion = ParseResponseValue(response);

            else if (response.StartsWith("HW"))
                _hardwareVersion = ParseResponseValue(response);

            return true;
        }

        private string ParseResponseValue(string response)
        {
            // Only a single colon yields a value: 'FW:1.2' gives '1.2', while a line with no colon
            // or two colons gives an empty string. Spaces after the colon are kept.
            var splitted = response.Split(':');
            if(splitted.Count() == 2)
            {
                return splitted[1];
            }

            return string.Empty;
        }

        /// <summary>
        /// Copies only the network fields of the preset; serial number, firmware and hardware
        /// versions stay as they were.
        /// </summary>
        public void SetOperationMode(WifiSettingsItem wifiSetting)
        {
            _customWifiEnabled = wifiSetting.CustomWifiEnabled;
            _ipAddress = wifiSetting.IpAddress;
            _ssid = wifiSetting.SSID;
            _password = wifiSetting.Password;
            _port = wifiSetting.Port;
        }

        public void SetParams(string serial, string ssid, string pw, string ip, string port, bool cw, string hwVersion)
        {
            _serialNumber = serial;
            _ssid = ssid;
            _password = pw;
            _ipAddress = ip;
            _port = port;
            _customWifiEnabled = cw;
            _hardwareVersion = hwVersion;
        }

        public bool LoadWifiSettingsFromFile(string filename)
        {
            try
            {
                // Any exception returns false with the list unchanged, including a file that
                // deserialises to null and so makes AddRange throw. Successful loads append, so
                // loading twice duplicates presets.
                var list = JsonConvert.DeserializeObject<List<WifiSettingsItem>>(File.ReadAllText(filename));
                AvailableWifiSettings.AddRange(list);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public class WifiSettingsItem
    {
        public string SSID;
        public string Password;
        public string IpAddress;
        public string Port;
        public bool CustomWifiEnabled;
        public string Description;
        public string Mode;

        public override string ToString()
        {
            // Description is the preset's text form, and null gives an empty string.
            return Description ?? "";
        }

        /// <summary>
        /// Untyped alias of Mode: setting stores the value's ToString result, and null stores null.
        /// </summary>
        public object Value
        {
            get
            {
                return Mode;
            }
            set
            {
                Mode = value?.ToString();
            }
        }

        /// <summary>
        /// Replaces every '{SOLO_ID}' in SSID, Password and Description with id. A null field
        /// throws NullReferenceException, and a second call finds no placeholder left.
        /// </summary>
        public void SetSoloId(string id)
        {
            SSID = SSID.Replace("{SOLO_ID}", id);
            Password = Password.Replace("{SOLO_ID}", id);
            Description = Description.Replace("{SOLO_ID}", id);
        }
    }
}
