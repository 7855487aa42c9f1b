using System;
using System.IO.Ports;
using System.Threading;
using QUAVOTEC.Models;

namespace QUAVOTEC.Service
{
    /// <summary>
    /// The tester's serial link over System.IO.Ports. Each DataReceived event hands on one whole
    /// reply, since MainViewModel reads every event as the reply to the request pending.
    /// </summary>
    public class SerialPortService : ISerialPortService
    {
        private readonly object _readLock = new object();
        private SerialPort _port;
        // The last port that opened. It stays after Disconnect, since ConnectPort reuses it.
        private string _portName = "";

        public event EventHandler<byte[]> DataReceived;
        public event Action<ErrorData> ErrorOccurred;

        public bool IsConnected => _port != null && _port.IsOpen;

        public string GetPortName() => _portName;

        public bool Connect(string portName, int baudRate, int dataBits, StopBits stopBits, Parity parity)
        {
            Disconnect();
            SerialPort port = null;
            try
            {
                // The constructor refuses a missing name and settings out of range.
                port = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
                port.Open();
            }
            catch (Exception ex)
            {
                port?.Dispose();
                RaiseError(ex is UnauthorizedAccessException ? "port_busy"
                    : ex is ArgumentOutOfRangeException ? "port_settings_err"
                    : "port_io_err", portName, ex);
                return false;
            }
            port.DataReceived += OnPortDataReceived;
            _port = port;
            _portName = portName;
            return true;
        }

        public void Disconnect()
        {
            var port = _port;
            _port = null;
            if (port == null)
                return;
            port.DataReceived -= OnPortDataReceived;
            port.Close();
        }

        public void SendData(byte[] data)
        {
            try
            {
                _port.Write(data, 0, data.Length);
            }
            catch (Exception ex)
            {
                // This runs on the timer's thread, where an exception would end the program.
                RaiseError("port_io_err", _portName, ex);
            }
        }

        private void OnPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            var port = (SerialPort)sender;
            // The event comes with the first bytes of a reply. Wait while more arrive: one wait is
            // the time of 15 bytes, the longest binary reply (about 16 ms at 9600 baud).
            int wait = 15 * 10 * 1000 / port.BaudRate + 1;
            lock (_readLock)
            {
                try
                {
                    int count;
                    do
                    {
                        count = port.BytesToRead;
                        Thread.Sleep(wait);
                    } while (port.BytesToRead > count);
                    if (count == 0)
                        return;
                    var data = new byte[count];
                    int read = port.Read(data, 0, count);
                    Array.Resize(ref data, read);
                    DataReceived?.Invoke(this, data);
                }
                catch (Exception ex)
                {
                    // A port closed meanwhile is no error.
                    if (port.IsOpen)
                        RaiseError("port_io_err", port.PortName, ex);
                }
            }
        }

        private void RaiseError(string key, string portName, Exception ex)
        {
            ErrorOccurred?.Invoke(new ErrorData { Key = key, Args = new object[] { portName, ex.Message } });
        }
    }
}
