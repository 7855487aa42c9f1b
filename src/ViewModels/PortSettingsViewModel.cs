/*
 * Holds the serial settings a port dialog can offer and the user's picks, which start at 9600
 * baud, 8 data bits, one stop bit and no parity.
 */
using System.IO.Ports;
using System.Linq;
using QUAVOTEC.Service;

namespace QUAVOTEC.ViewModels
{
    /// <summary>
    /// The port dialog's choices and selection. DialogResult is true only when the user confirms.
    /// </summary>
    public class PortSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Read once, when the view model is built, so a port plugged in later shows up only in a
        /// new instance.
        /// </summary>
        public string[] PortNames { get; } = SerialPort.GetPortNames();
        public int[] BaudRates { get; } = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
        public int[] DataBitsOptions { get; } = { 5, 6, 7, 8 };
        public StopBits[] StopBitsOptions { get; } = { StopBits.One, StopBits.OnePointFive, StopBits.Two };
        public Parity[] Parities { get; } = { Parity.None, Parity.Odd, Parity.Even, Parity.Mark, Parity.Space };

        public string SelectedPort { get; set; }
        public int SelectedBaudRate { get; set; } = 9600;
        public int SelectedDataBits { get; set; } = 8;
        public StopBits SelectedStopBits { get; set; } = StopBits.One;
        public Parity SelectedParity { get; set; } = Parity.None;
        public bool DialogResult { get; set; }

        public PortSettingsViewModel(ISerialPortService serialPortService)
        {
            string name = serialPortService.GetPortName();
            // Keeps the service's current port if it is still listed; otherwise the first listed
            // port, or null when there are none.
            SelectedPort = PortNames.Contains(name) ? name : PortNames.FirstOrDefault();
        }
    }
}
