/*
 * Queues serial requests and sends them one at a time on a background thread through a ComPort.
 * Each ComMessage carries its request text, the response line, timestamps, an optional callback
 * and a total response timeout. Callers may enqueue from any thread, and the worker sends and
 * awaits each message in order, but only while the port is open.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Management;
using System.Threading;

namespace TSoloManager.Communication
{
    public class ComPortChangeEventArgs : EventArgs
    {
        public bool IsPresent = false;
        public string PortName = "";
    };

    public delegate void OnReceiveComMessage(ComMessage message);
    public class ComMessage
    {
        public string Request;
        public string Response;
        public DateTime TsRequest;
        public DateTime TsResponse;
        public OnReceiveComMessage OnReceive;
        public bool IgnoreRequest;
        public string LastError;
        /// <summary>
        /// Total wait for a response in milliseconds. ComPort.TryReceive divides it by the port's
        /// ReadTimeout, so 5000 at 500 ms allows 10 read attempts.
        /// </summary>
        public int ResponseTimeout = 5000;
    };

    class ComMessageQueue
    {
        private Thread _worker;
        private bool _continueWork = false;
        private ConcurrentQueue<ComMessage> _queue = new ConcurrentQueue<ComMessage>();
        private ComPort _port;

        public ComMessageQueue(ComPort port)
        {
            _worker = new Thread(Work);
            _worker.IsBackground = true;
            _port = port;
        }

        public void Start()
        {
            if (!_continueWork)
            {
                _continueWork = true;
                _worker.Start();
            }
        }

        public void Stop()
        {
            _continueWork = false;
        }

        public void Send(string data)
        {
            ComMessage message = new ComMessage();
            message.Request = data;
            message.TsRequest = DateTime.Now;
            Send(message);
        }

        public void Send(ComMessage message)
        {
            _queue.Enqueue(message);
        }

        private void Work()
        {
            while(_continueWork)
            {
                // Messages stay queued while the port is closed. The TrySendReceive result is not
                // checked, so outcomes reach callers only through the message's Response,
                // LastError and OnReceive.
                if(_queue.Count > 0 && _port.SerialPort.IsOpen)
                {
                    _queue.TryDequeue(out var message);
                    _port.TrySendReceive(ref message);
                }
            }
        }
    }
}
