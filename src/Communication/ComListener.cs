/*
 * Polls once a second on a background thread for a serial port belonging to a Silicon Labs CP210x
 * USB-to-UART bridge, found by a WMI query over plug-and-play devices. When presence changes, it
 * flips the shared State and raises ComPortStateChange with that same object. One lazily created
 * instance holds the worker thread and State, and StartListen and StopListen switch the polling
 * loop on and off.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;

namespace TSoloManager.Communication
{
    internal class ComListener
    {
        private Thread _worker;

        private bool _threadRunning;

        public EventHandler<ComPortChangeEventArgs> ComPortStateChange;

        private static ComListener _instance;

        public static ComListener Instance()
        {
            if (_instance == null)
            {
                _instance = new ComListener();
            }
            return _instance;
        }

        /// <summary>
        /// The same object is updated and passed to every event, so handlers that keep it see later
        /// changes. PortName is not cleared when the device goes away.
        /// </summary>
        public ComPortChangeEventArgs State = new ComPortChangeEventArgs();

        private ComListener()
        {

        }

        public void StartListen()
        {
            _threadRunning = true;
            _worker = new Thread(DoWork);
            _worker.IsBackground = true;
            _worker.Start();
        }
        public void StopListen()
        {
            // The loop sees this flag only between sleeps, so this waits up to a second for it to
            // stop before a new StartListen can start another.
            _threadRunning = false;
            _worker?.Join();
        }

        public void DoWork()
        {
            while (_threadRunning)
            {
                if (_threadRunning)
                {
                    // The event fires only when presence changes between checks, not on every
                    // poll.
                    if (State.IsPresent != CheckComPort())
                    {
                        State.IsPresent = !State.IsPresent;
                        // Handlers run on the worker thread, not the caller's thread.
                        OnComPortStateChange(State);
                    }
                }
                Thread.Sleep(1000);
            }
            _threadRunning = false;
        }

        protected bool CheckComPort()
        {
            using (var searcher = new ManagementObjectSearcher("root\\cimv2",
             "SELECT Name FROM Win32_PnPEntity WHERE Description LIKE '%Silicon Labs CP210x USB to UART Bridge%'"))
            using (var collection = searcher.Get())
            {
                IEnumerable<ManagementObject> devices = collection.Cast<ManagementObject>();
                if (devices.Any())
                {
                    foreach(var port in System.IO.Ports.SerialPort.GetPortNames())
                    {
                        Regex r = new Regex("COM\\d+");
                        Match m = r.Match(port);
                        // A port such as "COM3" matches a device whose Name ends in "(COM3)". The
                        // first matching port wins and becomes State.PortName.
                        if (m.Success && devices.Any(x => x["Name"].ToString().EndsWith(string.Format("({0})", m.Value))))
                        {
                            State.PortName = m.Value;
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        protected void OnComPortStateChange(ComPortChangeEventArgs args)
        {
            // The field is null when no handler is attached.
            if (ComPortStateChange != null)
            {
                ComPortStateChange.Invoke(this, args);
            }
        }
    }
}
