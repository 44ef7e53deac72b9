/*
 * Wraps one SerialPort that is opened and closed in answer to port presence events from
 * ComListener, and offers send and receive helpers that work on ComMessage objects. Opening sets
 * 115200 baud and 500 ms read and write timeouts, and the receive loop counts its attempts in
 * units of that read timeout. Each presence change is passed on through ComPortStateChange with
 * the port's resulting open state.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Management;
using System.Threading;

namespace TSoloManager.Communication
{
    public class ComPortStateChangeEventArgs : EventArgs
    {
        public bool IsConnected = false;
        public string PortName = "";
        public bool IsError = false;
        public string ErrorMessage = "";
    };

    class ComPort
    {
        public EventHandler<ComPortStateChangeEventArgs> ComPortStateChange;

        public SerialPort SerialPort
        {
            get { return _serialPort; }
        }
        private SerialPort _serialPort = new SerialPort();

        private ComListener _listener;

        public ComPort()
        {
            _listener = ComListener.Instance();
            _listener.ComPortStateChange += OnComPortStateChange;
        }

        ~ComPort()
        {
            _listener.ComPortStateChange -= OnComPortStateChange;
        }

        public void StartListen()
        {
            _listener.StartListen();
        }

        public void StopListen()
        {
            _listener.StopListen();
        }

        /// <summary>
        /// Only TimeoutException is caught and turned into false. The value then keeps what it
        /// held, which is why callers preset it to 0.
        /// </summary>
        public bool TryReceiveByte(ref byte value)
        {
            try
            {
                value = Convert.ToByte(SerialPort.ReadByte());
                return true;
            }
            catch (TimeoutException)
            {
            }

            return false;
        }

        public bool TrySendReceive(ref ComMessage message)
        {
            // The && short-circuits, so nothing is read when the write fails, and LastError then
            // holds the write exception's message.
            return TrySend(ref message) && TryReceive(ref message);
        }

        public bool TrySend(ref ComMessage message)
        {
            bool success = true;

            try
            {
                Send(ref message);
            }
            catch (Exception e)
            {
                message.LastError = e.Message;
                success = false;
            }

            return success;
        }

        public void Send(ref ComMessage message)
        {
            // Clearing the input buffer before writing drops stale bytes, so the following
            // ReadLine sees only data arriving after this request. TsRequest is overwritten with
            // the actual send time.
            message.TsRequest = DateTime.Now;
            SerialPort.DiscardInBuffer();
            SerialPort.Write(message.Request);
        }

        public bool TryReceive(ref ComMessage message)
        {
            // This is the number of ReadLine attempts, each bounded by ReadTimeout. 5000 / 500
            // gives 10, so the default waits about five seconds.
            int count = message.ResponseTimeout / SerialPort.ReadTimeout;

            // IgnoreRequest messages complete at once: the callback runs and true is returned
            // without reading, leaving Response unchanged.
            if (message.IgnoreRequest)
            {
                message.TsResponse = DateTime.Now;
                message.OnReceive?.Invoke(message);
                return true;
            }

            while (count-- > 0)
            {
                try
                {
                    if (SerialPort.IsOpen)
                    {
                        message.Response = SerialPort.ReadLine().TrimEnd();
                        message.TsResponse = DateTime.Now;
                        message.OnReceive?.Invoke(message);
                        count = 0;
                    }
                    else
                    {
                        // While the port is closed, each attempt sleeps one read timeout instead
                        // of reading, so it uses up the same time budget.
                        Thread.Sleep(SerialPort.ReadTimeout);
                    }
                }
                catch (TimeoutException)
                {

                }
            }

            if (message.Response == null)
                return false;

            return true;
        }

        public void Receive(ref ComMessage message)
        {
            if (!TryReceive(ref message))
            {
                throw new TimeoutException($"Receive message timeout ({message.ResponseTimeout}ms)");
            }
        }


        /// <summary>
        /// Opens the announced port when it is present and closes it otherwise. If this fails, an
        /// error event is raised and the finally block still raises a second event with the real
        /// open state, so subscribers see two events for one failed change.
        /// </summary>
        private void OnComPortStateChange(object sender, ComPortChangeEventArgs args)
        {
            try
            {
                if (args.IsPresent)
                    OpenPort(args.PortName);
                else
                    ClosePort();
            }
            catch(Exception e)
            {
                ComPortStateChange?.Invoke(
                    this,
                    new ComPortStateChangeEventArgs()
                    {
                        IsConnected = false,
                        PortName = args.PortName,
                        IsError = true,
                        ErrorMessage = e.Message 
                    });
            }
            finally
            {
                ComPortStateChange?.Invoke(
                    this,
                    new ComPortStateChangeEventArgs()
                    {
                        IsConnected = SerialPort.IsOpen,
                        PortName = args.PortName
                    });
            }
        }

        private bool OpenPort(string portName)
        {
            // Closing first lets this SerialPort be reopened under a different name, since
            // PortName cannot be changed on an open port.
            ClosePort();
            SerialPort.PortName = portName;
            SerialPort.BaudRate = 115200;
            SerialPort.ReadTimeout = 500;
            SerialPort.WriteTimeout = 500;
            SerialPort.Open();

            return SerialPort.IsOpen;
        }

        public void ClosePort()
        {
            if (SerialPort.IsOpen)
                SerialPort.Close();
        }

        private static void DataReceivedHandler(
                        object sender,
                        SerialDataReceivedEventArgs e)
        {
            // Prints whatever bytes are buffered to the trace output.
            SerialPort sp = (SerialPort)sender;
            string indata = sp.ReadExisting();

            Trace.WriteLine("Data Received:");
            Trace.Write(indata);
        }
    }

    
}
