using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TSoloManager.Communication;

namespace TSoloManager.SoloDevice
{
    /// <summary>
    /// The device's requests. Each is one line, answered by one line in the forms that
    /// Settings.UpdateByMessage parses: "FIELD:value", "SERVICE Mode on|off", "CW Mode on|off" or
    /// "got it" after a write.
    /// </summary>
    class Common
    {
        private static readonly string[] ReadFields = { "SERIAL", "SSID", "PW", "IP", "PORT", "FW", "HW", "SERVICE", "CW" };

        private const int PortCheckInterval = 500;

        private ComPort _port;

        public Common(ComPort port)
        {
            _port = port;
        }

        /// <summary>
        /// A resetting device sends no reply line, so this returns whether the request went out.
        /// </summary>
        public bool ResetDevice()
        {
            ComMessage message = new ComMessage() { Request = "RESET\n", IgnoreRequest = true };
            return _port.TrySendReceive(ref message);
        }

        public bool ReadSettings(ComMessageQueue queue, Settings settings)
        {
            return SendAll(queue, settings, ReadFields.Select(x => $"GET {x}\n"));
        }

        /// <summary>
        /// Writes the Wi-Fi values; with UseAdvanced on, also the serial number and hardware version.
        /// </summary>
        public bool WriteSettings(ComMessageQueue queue, Settings settings)
        {
            var values = new List<string>()
            {
                "SSID:" + settings.SSID,
                "PW:" + settings.Password,
                "IP:" + settings.IpAddress,
                "PORT:" + settings.Port,
                "CW:" + (settings.CustomWifiEnabled ? "on" : "off")
            };
            if (settings.UseAdvanced)
            {
                values.Add("SERIAL:" + settings.SerialNumber);
                values.Add("HW:" + settings.HardwareVersion);
            }
            return SendAll(queue, settings, values.Select(x => $"SET {x}\n"));
        }

        /// <summary>
        /// Queues the requests one at a time, each followed by a message that sends nothing and needs
        /// no reply, whose OnReceive runs once the queue has got through the request. Stops with false
        /// at the first request without a reply, or when the port closes.
        /// </summary>
        private bool SendAll(ComMessageQueue queue, Settings settings, IEnumerable<string> requests)
        {
            foreach (var request in requests)
            {
                bool answered = false;
                var done = new ManualResetEventSlim();
                queue.Send(new ComMessage()
                {
                    Request = request,
                    OnReceive = x =>
                    {
                        settings.UpdateByMessage(x);
                        answered = true;
                    }
                });
                queue.Send(new ComMessage() { Request = "", IgnoreRequest = true, OnReceive = x => done.Set() });

                while (!done.Wait(PortCheckInterval))
                {
                    if (!_port.SerialPort.IsOpen)
                        return false;
                }
                if (!answered)
                    return false;
            }
            return true;
        }
    }
}
