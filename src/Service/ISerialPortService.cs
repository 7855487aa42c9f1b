using System;
using System.IO.Ports;
using QUAVOTEC.Models;

namespace QUAVOTEC.Service
{
    /// <summary>
    /// The serial link to the tester. DataReceived carries one whole reply per event.
    /// </summary>
    public interface ISerialPortService
    {
        bool IsConnected { get; }
        string GetPortName();
        bool Connect(string portName, int baudRate, int dataBits, StopBits stopBits, Parity parity);
        void Disconnect();
        void SendData(byte[] data);
        event EventHandler<byte[]> DataReceived;
        event Action<ErrorData> ErrorOccurred;
    }
}
