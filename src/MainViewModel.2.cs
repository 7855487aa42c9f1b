/*
 * Runs a serial link to a measuring device and shows its live readings and stored history records
 * in a WPF view. A thread-pool timer calls T_SendData, which reconnects when no port is open and
 * otherwise resends the request held in _dataToSend. OnDataReceived parses each reply on the
 * dispatcher thread and picks the next request, so the timer and the reply handler share
 * _dataToSend, typeD and the _isReceive reply flag. Two protocols are tried in turn until one
 * answers a handshake: "3200" sends 8-byte binary frames with a CRC in the last two bytes, and
 * "2300" sends bracketed ASCII commands. History records are collected in TabelDataContent, shown
 * 20 per page through TabelData and CurrentPage, and can be written to a CSV file.
 */
using QUAVOTEC.Commands;
using QUAVOTEC.Models;
using QUAVOTEC.Service;
using Microsoft.Win32;
using Power_Quality_Analyser;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using RelayCommand = QUAVOTEC.Commands.RelayCommand;
namespace QUAVOTEC.ViewModels
{
    /// <summary>
    /// Dispose stops the polling timer and detaches from the serial service events, so the service
    /// no longer calls back into a disposed instance.
    /// </summary>
    public class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// The constructor subscribes to this service's DataReceived and ErrorOccurred events, and
        /// Dispose unsubscribes from both.
        /// </summary>
        public readonly ISerialPortService _serialPortService;
        /// <summary>
        /// Its callback T_SendData runs on a thread-pool thread, not the UI thread. Change is used
        /// throughout to pause it (Infinite) or restart it, with a 1000 ms period while polling or
        /// 2000 ms right after a port opens.
        /// </summary>
        private Timer _timer;
        #region 属性
        /// <summary>
        /// Number of records the current history fetch expects. "3200" reads it from the count
        /// reply, while "2300" raises it by one per received record. The page count is
        /// ceil(HistoryLen / 20).
        /// </summary>
        public int HistoryLen;
        private string _statusMessage = "";
        public LocalizationViewModel Localization => LocalizationViewModel.Instance;
        /// <summary>
        /// Holds at most 20 records, the slice of TabelDataContent for the page shown.
        /// </summary>
        public ObservableCollection<TestHistoryDataModel> TabelData { get; set; } //当前页
        /// <summary>
        /// All history records in arrival order. A record's No is its position plus one.
        /// </summary>
        public List<TestHistoryDataModel> TabelDataContent = new();//全部记录值
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }
        private string _connectMessage = "";
        public string ConnectMessage
        {
            get => _connectMessage;
            set => SetProperty(ref _connectMessage, value);
        }
        private bool _isHandShake;
        /// <summary>
        /// Each command below is an expression-bodied property that builds a new RelayCommand on
        /// every read. Raising a change for "GetHistory" makes the view fetch a fresh command and
        /// re-check its CanExecute.
        /// </summary>
        public bool IsHandShake
        {
            get => _isHandShake;
            set
            {
                SetProperty(ref _isHandShake, value);
                OnPropertyChanged("GetHistory");
            }
        }
        private bool _isStart;
        /// <summary>
        /// True while a history fetch runs. Scroll, clear and save are disabled meanwhile, so their
        /// commands are re-announced here.
        /// </summary>
        public bool IsStart
        {
            get => _isStart;
            set
            {
                SetProperty(ref _isStart, value);
                OnPropertyChanged("GetHistory");
                OnPropertyChanged("ScrollCommand");
                OnPropertyChanged("ClearHistory");
                OnPropertyChanged("SaveHistoryCommand");
            }
        }
        /// <summary>
        /// Cleared before each send and set when a matching reply arrives. The next timer tick
        /// reads it to decide whether the request timed out.
        /// </summary>
        private bool _isReceive = true;
        private int _tabSelectIndex;
        /// <summary>
        /// Index 0 polls the single reading that fills TestData, and index 1 is the only tab where
        /// GetHistory can run. OnSelectedTabChanged switches the polled request only when the value
        /// actually changes.
        /// </summary>
        public int TabSelectIndex
        {
            get => _tabSelectIndex;
            set
            {
                if (SetProperty(ref _tabSelectIndex, value))
                {
                    OnSelectedTabChanged(value);
                    OnPropertyChanged("GetHistory");
                }
            }
        }
        private TestDataModel _testData;
        public TestDataModel TestData
        {
            get => _testData;
            set => SetProperty(ref _testData, value);
        }
        private string _currentPage = "1";
        /// <summary>
        /// Indexed by the reply's type number, 1..10 (the "3200" path rejects other values). Slot 0
        /// is never used. Rc and Rp always take units[2].
        /// </summary>
        string[] units = { "", "Ω", "KΩ", "Ωm", "kΩ", "V", "m", "mA", "A", "V", "V" };
        /// <summary>
        /// Entry i is added to a reading's Options when bit result i of the reply's flag byte is
        /// set. Only the first six results are read.
        /// </summary>
        string[] warns = { "H", "S", "Noise", "Danger", "LowBattery", "Clamp" };
        /// <summary>
        /// Protocol selector, "3200" or "2300". T_SendData flips it when a handshake gets no
        /// answer, and every send and parse branches on it.
        /// </summary>
        private string typeD = "3200";
        public string CurrentPage
        {
            set
            {
                if (_currentPage != value)
                {
                    // Only digits are allowed. When non-digits are stripped to nothing, the empty
                    // text is stored and shown without changing page; other digits load the page
                    // when it lies within 1..ceil(HistoryLen / 20), or is page 1 of no records.
                    string filtered = new string(value?.Where(char.IsDigit).ToArray() ?? Array.Empty<char>());
                    // A null value also lands here, because null differs from the empty filtered
                    // text. A plain "" takes the else branch and returns without being stored.
                    if (value != filtered && filtered.Length == 0)
                    {
                        _currentPage = filtered;
                        OnPropertyChanged(nameof(CurrentPage));
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(filtered))
                        {
                            return;
                        }
                        // Example: HistoryLen 45 gives ceil(45 / 20) = 3 pages, so "4" and "0" are
                        // ignored. HistoryLen 0 gives Math.Max(1, 0) = 1, so only "1" passes.
                        if (int.Parse(filtered) <= 0 || int.Parse(filtered) > Math.Max(1, (int)Math.Ceiling((HistoryLen / 20f))))
                        {
                            return;
                        }
                      
                        _currentPage = filtered;
                        OnPropertyChanged(nameof(CurrentPage));
                        // Page 1 of an empty list gives setRecordData a count of 0, which just
                        // clears TabelData.
                        setRecordData(int.Parse(filtered));
                    }
                }
                
            }
            get => _currentPage;
        }
        #endregion

        #region 命令定义
        public ICommand ChangeLangCommand { get; }
        public ICommand MenuClickCommand { get; }
        /// <summary>
        /// Exits the WPF application with exit code 0. A new command is built on each read.
        /// </summary>
        public ICommand AppCloseCommand =>
                new RelayCommand(() =>
                {
                    Application.Current.Shutdown(0);
                });
        private string _currentLanguage = "";

        /// <summary>
        /// A change also goes through ApplyLanguage, which stops polling and closes the port before
        /// switching the language.
        /// </summary>
        public string CurrentLanguage
        {
            get => _currentLanguage;
            set
            {
                if (_currentLanguage != value)
                {
                    _currentLanguage = value;
                    OnPropertyChanged(nameof(CurrentLanguage));
                    ApplyLanguage(value);
                }
            }
        }
        /// <summary>
        /// Pauses the timer so the periodic tick cannot send in between, then sends the first
        /// request at once with _isReceive cleared. "3200" asks for the record count, and its reply
        /// drives the rest. "2300" sends [HDATA] and resets the table first, because it counts
        /// records only as they stream in.
        /// </summary>
        public ICommand GetHistory => new RelayCommand(() =>
        {
            if (_serialPortService.IsConnected)
            {
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                _isReceive = false;
                // Other typeD values send nothing, but the timer is still restarted and IsStart
                // still set.
                if (typeD == "3200")
                {
                    _dataToSend = new byte[] { 0x01, 0x03, 0x00, 0x03, 0x00, 0x02, 0x00, 0x00 };
                    SendDataToSerial(_dataToSend, typeD);
                }
                else if (typeD == "2300")
                {
                    _dataToSend = Encoding.UTF8.GetBytes("[HDATA]");
                    HistoryLen = 0;
                    StatusMessage = string.Format(Localization["total_num"], HistoryLen);
                    TabelDataContent.Clear();
                    TabelData.Clear();
                    // Has no effect when the page box already reads "1". TabelData has been
                    // cleared just above anyway.
                    CurrentPage = "1";
                    TotalPage = string.Format(Localization["total_page"], 0);
                    SendDataToSerial(_dataToSend, typeD);
                }
                // The first tick comes one second after the send, so it checks whether that
                // request was answered.
                _timer.Change(1000, 1000);
                IsStart = true;
            }
        }, () =>
        {
            // Enabled only after a handshake, on tab 1, and with no fetch already running.
            return IsHandShake && TabSelectIndex == 1 && !IsStart;
        });

        /// <summary>
        /// Parameter "0" goes to the previous page and "1" to the next. Any other value does
        /// nothing.
        /// </summary>
        public ICommand ScrollCommand => new RelayCommand((parameter) =>
        {
            string direction = parameter as string;
            // An empty page box counts as page 0, so "1" then goes to page 1.
            int.TryParse(CurrentPage, out int page);
            switch (direction)
            {
                case "0":
                    int n = page - 1;
                    if (n <= 0)
                    {
                        return;
                    }
                    CurrentPage = n.ToString();
                    break;
                case "1":
                    int l = page + 1;
                    // Example: HistoryLen 45 has 3 pages, so from page 3 the next page 4 is
                    // refused.
                    if (l > (int)Math.Ceiling((HistoryLen / 20f)))
                    {
                        return;
                    }
                    CurrentPage = l.ToString();
                    break;
                default:
                    break;
            }
        },
        (parameter) =>
        {
            return TabelDataContent.Count > 0 && !IsStart;
        });

        /// <summary>
        /// Resets the record count and both lists but leaves CurrentPage as it was.
        /// </summary>
        public ICommand ClearHistory => new RelayCommand(() =>
        {
            HistoryLen = 0;
            TabelDataContent.Clear();
            TabelData.Clear();
            TotalPage = string.Format(Localization["total_page"], 0);
            StatusMessage = Localization["clear_success"];
        },
          () => TabelDataContent.Count > 0 && !IsStart
        );
        /// <summary>
        /// SaveDataToFile runs on the UI thread as the command's action. The command is enabled
        /// only when records exist and no fetch is running.
        /// </summary>
        public ICommand SaveHistoryCommand => new RelayCommand(
             SaveDataToFile,
             () => TabelDataContent.Count > 0 && !IsStart
         );
        /// <summary>
        /// Its CanExecute always returns true.
        /// </summary>
        public RelayCommand PrintCommand { get; }

        private string _totalPage = string.Empty;
        public string TotalPage
        {
            get => _totalPage;
            set => SetProperty(ref _totalPage, value);
        }
        #endregion
        #region 构造函数
        /// <summary>
        /// The request that is current now. T_SendData resends it each tick. OnDataReceived reads
        /// it, byte 3 for "3200" and the whole text for "2300", to tell which reply it is parsing.
        /// It stays null until a port opens or a tab change sets it.
        /// </summary>
        private byte[] _dataToSend;//给device传的16进制
        /// <summary>
        /// Commands and event handlers are set up before the timer is created, because the timer's
        /// first tick uses the service and TabelData.
        /// </summary>
        public MainViewModel(ISerialPortService serialService)
        {
            // 初始化语言设置
            TotalPage = string.Format(Localization["total_page"], 0);
            ConnectMessage = Localization["serial_noOpen"];
            _serialPortService = serialService;
            _currentLanguage = Localization.GetLanguage();
  
            ChangeLangCommand = new RelayCommand<string>(param =>
            {
                if (!string.IsNullOrEmpty(param))
                    CurrentLanguage = param;
            });
            MenuClickCommand = new RelayCommand(MenuClick);
            PrintCommand = new RelayCommand(() =>
            {
                PrintHelper.PrintWithSettings(Application.Current.MainWindow);
            }, () =>
           {
               return true;
           });
            _serialPortService.DataReceived += OnDataReceived;
            _serialPortService.ErrorOccurred += onPortError;
            TabelData = new ObservableCollection<TestHistoryDataModel>();
            // _tabSelectIndex already holds 0, so SetProperty reports no change and
            // OnSelectedTabChanged does not run here.
            TabSelectIndex = 0;
            // The first tick comes after one second and finds no open port, so it calls
            // ConnectPort.
            _timer = new Timer(T_SendData, null, 1000, 1000);
        }
        #endregion
        /// <summary>
        /// 定时处理方法
        /// </summary>
        /// <param name="state"></param>
        private void T_SendData(object state)
        {
            // The port also counts as lost when its name no longer appears among the system port
            // names, for example after the adapter is unplugged.
            string portName = _serialPortService.GetPortName();
            if(_serialPortService.IsConnected && !string.IsNullOrEmpty(portName) && SerialPort.GetPortNames().Contains(portName))
            {
                Console.WriteLine("IsConnected");
                // Nothing is sent when the request is empty.
                if (_dataToSend.Length == 0)
                {
                    return;
                }
                //握手失败
                if (!_isReceive && _dataToSend[1] == 0x03 && _dataToSend[3] == 0x01)
                {
                    _dataToSend = Encoding.UTF8.GetBytes("[QUEST]");
                    typeD = "2300";
                    IsHandShake = false;
                }
                else if (!_isReceive && Encoding.UTF8.GetString(_dataToSend) == "[QUEST]")
                {
                    StatusMessage = Localization["hand_fail"];
                    _dataToSend = new byte[] { 0x01, 0x03, 0x00, 0x01, 0x55, 0x77, 0x00, 0x00 };
                    typeD = "3200";
                    IsHandShake = false;
                }
                //数据接收不到
                else if (!_isReceive)
                {
                    StatusMessage = Localization["timeout"];
                    // A count request (byte 3 0x03) or record request (0x04) that times out ends
                    // the history fetch. The code returns without sending, and _isReceive stays
                    // false, so the next tick sees the restored handshake frame as unanswered and
                    // takes the first branch above.
                    if ((_dataToSend[1] == 0x03 && _dataToSend[3] == 0x03) || (_dataToSend[1] == 0x03 && _dataToSend[3] == 0x04))
                    {
                        _dataToSend = new byte[] { 0x01, 0x03, 0x00, 0x01, 0x55, 0x77, 0x00, 0x00 };
                        _isReceive = false;
                        IsStart = false;
                        return;
                    }
                    else if (Encoding.UTF8.GetString(_dataToSend) == "[HDATA]")
                    {
                        _dataToSend = Encoding.UTF8.GetBytes("[QUEST]");
                        _isReceive = false;
                        IsStart = false;
                        return;
                    }
                }
                else if (Encoding.UTF8.GetString(_dataToSend) == "[HDATA]")
                {
                    _isReceive = false;
                    return;
                }
                // _isReceive is cleared before each send, so a quick reply is not overwritten. A
                // reply sets it back to true before the next tick; if it is still false then, the
                // branches above treat the request as timed out.
                _isReceive = false;
                SendDataToSerial(_dataToSend, typeD);
            }
            else
            {
                // Dropping the handshake forces a fresh handshake after reconnecting. ConnectPort
                // is retried on every tick while no port is usable.
                if(IsHandShake)
                {
                    IsHandShake = false;
                }
                ConnectPort();
            }
        }
        /// <summary>
        /// 连结串口方法
        /// </summary>
        private void ConnectPort()
        {
            // The open port is closed first, so a reconnect always starts from a disconnected
            // service.
            string[] portNames = SerialPort.GetPortNames();
            _serialPortService.Disconnect();
            ConnectMessage = Localization["serial_noOpen"];
            // With exactly one port present it is opened without asking.
            if (portNames.Length == 1)
            {
                openPort(portNames[0]);
            }
            else if (portNames.Length > 1)
            {
                string name = _serialPortService.GetPortName();
                // With several ports and no name known to the service, polling stops and the
                // settings dialog is shown. Dispatcher.Invoke blocks this timer thread until the
                // dialog closes, and polling resumes only if ShowSimpleDialog restarts the timer.
                if (name == "")
                {
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>{
                        ShowSimpleDialog();
                    });
                    
                    return;
                }
                else
                {
                    openPort(name);
                }
            }
            else
            {
                // No serial ports found. The timer keeps ticking and tries again.
                StatusMessage = Localization["no_com"];
            }
        }
        /// <summary>
        /// 打开串口方法
        /// </summary>
        /// <param name="name"></param>
        private void openPort(string name)
        {
            // Opens with fixed settings, 9600 baud, 8 data bits, one stop bit and no parity,
            // unlike the dialog, which uses the user's choices.
            if(_serialPortService.Connect(name,9600, 8, StopBits.One, Parity.None))
            {
                ConnectMessage = name + Localization["is_open"];
                StatusMessage = Localization["comm_normal"];
                // Starts with the "3200" handshake frame, sent at once and then every 2 s. typeD
                // is left as it was.
                _dataToSend = new byte[] { 0x01, 0x03, 0x00, 0x01, 0x55, 0x77, 0x00, 0x00 };
                _timer.Change(0, 2000);

                // Earlier readings and history are cleared on the UI thread, because the bound
                // collections belong to it.
                Application.Current?.Dispatcher.Invoke(() =>{
                    TestData = null;
                    HistoryLen = 0;
                    TabelDataContent.Clear();
                    TabelData.Clear();
                    TotalPage = string.Format(Localization["total_page"], 0);
                });

            }
        }

        /// <summary>
        /// Polling stops and the port is closed before the language changes. Nothing in this method
        /// restarts the timer.
        /// </summary>
        private void ApplyLanguage(string langCode)
        {
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            _serialPortService.Disconnect();
            Localization.ChangeLanguage(langCode);
        }
        /// <summary>
        /// 显示串口配置对话方法
        /// </summary>
        private void ShowSimpleDialog()
        {
            // Called from ConnectPort through the dispatcher, or from the "port" menu item.
            PortSettingsViewModel vm = new(_serialPortService);
            var result = ServiceContainer.DialogService?.ShowDialog(vm, Localization["app_title"]);
            // Both the dialog's return value and the view model's own DialogResult must be true.
            // Otherwise the connection and timer are left untouched.
            if (result == true && vm.DialogResult)
            {
                _serialPortService.Disconnect();
                // This message stays only if Connect fails below, and is replaced on success.
                ConnectMessage = Localization["invalid_serial_port"];
                if(_serialPortService.Connect(vm.SelectedPort, vm.SelectedBaudRate, vm.SelectedDataBits, vm.SelectedStopBits, vm.SelectedParity))
                {
                    ConnectMessage = vm.SelectedPort + Localization["is_open"];
                    _dataToSend = new byte[] { 0x01, 0x03, 0x00, 0x01, 0x55, 0x77, 0x00, 0x00 };
                    _timer.Change(0, 2000);
                }
                else
                {
                    // After a failed connect the timer ticks again every second, which retries
                    // through ConnectPort.
                    _timer.Change(0, 1000);
                }
            }
        }

        /// <summary>
        /// 串口接收数据处理方法
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="data"></param>
        private void OnDataReceived(object sender, byte[] data)
        {
            Console.WriteLine("*****串口接收数据：" + BitConverter.ToString(data) + "，接收时间：" + string.Format("{0:HH: mm: ss.fff}", DateTime.Now));
            Console.WriteLine("*****串口接收数据：" + Encoding.UTF8.GetString(data) + "，接收时间：" + string.Format("{0:HH: mm: ss.fff}", DateTime.Now));
            // Replies that arrive before any request is set are ignored.
            if (_dataToSend.Length == 0)
            {
                return;
            }
            // Parsing runs on the UI thread because it updates bound properties and collections.
            // Any exception inside, such as a too-short reply, a bad number or an unknown type, is
            // caught below and shown as a status message.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                try
                {
                    if (typeD == "3200")
                    {
                        // The branch is chosen by the request last sent, byte 3 of _dataToSend,
                        // not by the reply's contents.
                        switch (_dataToSend[3])
                        {
                            case 0x01://握手
                                // Only the first successful handshake picks the next request. On
                                // tab 1 the handshake frame keeps being polled every second, and
                                // on tab 0 polling moves to the reading request. Later handshake
                                // replies only set the flag.
                                if (data[1] == 0x03 && data[3] == 0xAA && data[4] == 0xBB)
                                {
                                    _isReceive = true;
                                    if (!IsHandShake)
                                    {
                                        _timer.Change(Timeout.Infinite, Timeout.Infinite);
                                        StatusMessage = Localization["hand_success"];
                                        if (TabSelectIndex == 1)
                                        {
                                            _dataToSend = new byte[] { 0x01, 0x03, 0x00, 0x01, 0x55, 0x77, 0x00, 0x00 };
                                            _timer.Change(0, 1000);
                                        }
                                        else if (TabSelectIndex == 0)
                                        {
                                            _dataToSend = new byte[] { 0x01, 0x03, 0x00, 0x02, 0x00, 0x0A, 0x00, 0x00 };
                                            _timer.Change(0, 1000);
                                        }
                                    }
                                    IsHandShake = true;
                                }
                                break;
                            case 0x02:
                            case 0x04://读出设备数字值
                                // The reply is read as big-endian pairs: bytes 3-4 hold the value,
                                // bytes 7-8 Rc, bytes 9-10 Rp and bytes 11-12 the distance in
                                // tenths. In byte 5 the low nibble gives the decimal places and
                                // the high nibble the type.
                                if (data[2] == 0x0A)
                                {
                                    _isReceive = true;
                                    ushort value = (ushort)((data[3] << 8) | data[4]);
                                    // Example: byte 5 = 0x52 gives dots 2 and type 5, and bytes
                                    // 3-4 = 0x04 0xD2 give 1234, so the value reads 12.34 with
                                    // units[5].
                                    int dots = data[5] & 0x0f;
                                    int type = data[5] >> 4 & 0x0f;

                                    if (type > 10 || type < 1)
                                    {
                                        throw new Exception(string.Format(Localization["units_err"], type));
                                    }
                                    bool[] results = Power_Quality_Analyser.Utils.ByteToBits(data[6]);
                                    List<string> options = new();
                                    for (int i = 0; i < warns.Length; i++)
                                    {
                                        if (results[i])
                                        {
                                            options.Add(warns[i]);
                                        }
                                    }
                                    var Rc = (ushort)((data[7] << 8) | data[8]);
                                    var Rp = (ushort)((data[9] << 8) | data[10]);
                                    var distances = (ushort)((data[11] << 8) | data[12]);
                                    // A record reply (0x04) becomes a history row of display
                                    // strings. A reading reply (0x02) becomes TestData with
                                    // numbers.
                                    if (_dataToSend[3] == 0x04)
                                    {
                                        var model = new TestHistoryDataModel();
                                        model.No = (TabelDataContent.Count + 1).ToString();
                                        StatusMessage = string.Format(Localization["total_num"], HistoryLen) + string.Format(Localization["obtained_groups"], model.No);
                                        switch (type)
                                        {
                                            case 5:
                                                // A raw value of 10000 is shown as "OL " instead of
                                                // a number. Otherwise the raw value is divided by
                                                // 10^dots and printed with that many decimals.
                                                model.V = (value == 10000 ? "OL " : (value / Math.Pow(10, dots)).ToString(string.Format("F{0}", dots))) + units[type];
                                                break;
                                            case 9:
                                                model.V = (value == 10000 ? "OL " : "DC " + (value / Math.Pow(10, dots)).ToString(string.Format("F{0}", dots))) + units[type];
                                                break;
                                            case 10:
                                                // Type 10 has the same layout as type 9 but prints
                                                // with a minus after "DC". Type 6 matches no case,
                                                // so its row carries only No.
                                                model.V = (value == 10000 ? "OL " : "DC -" + (value / Math.Pow(10, dots)).ToString(string.Format("F{0}", dots))) + units[type];
                                                break;
                                            case 7:
                                            case 8:
                                                model.I = (value == 10000 ? "OL " : (value / Math.Pow(10, dots)).ToString(string.Format("F{0}", dots))) + units[type];
                                                break;
                                            case 3:
                                            case 4:
                                                model.Sr = (value == 10000 ? "OL " : (value / Math.Pow(10, dots)).ToString(string.Format("F{0}", dots))) + units[type];
                                                model.Distance = (distances / 10f).ToString("F1") + "m";
                                                // Rc and Rp always use two decimals. For example,
                                                // raw 250 prints as 2.50 followed by units[2].
                                                model.Rc = (Rc == 10000 ? "OL " : (Rc / Math.Pow(10, 2)).ToString("F2")) + units[2];
                                                model.Rp = (Rp == 10000 ? "OL " : (Rp / Math.Pow(10, 2)).ToString("F2")) + units[2];
                                                break;
                                            case 1:
                                            case 2:
                                                model.R = (value == 10000 ? "OL " : (value / Math.Pow(10, dots)).ToString(string.Format("F{0}", dots))) + units[type];
                                                model.Rc = (Rc == 10000 ? "OL " : (Rc / Math.Pow(10, 2)).ToString("F2")) + units[2];
                                                model.Rp = (Rp == 10000 ? "OL " : (Rp / Math.Pow(10, 2)).ToString("F2")) + units[2];
                                                break;
                                        }
                                        TabelDataContent.Add(model);
                                        // Only the first 20 records go straight onto the visible
                                        // page. Later pages are filled by setRecordData when the
                                        // page changes.
                                        if(TabelDataContent.Count <= 20)
                                        {
                                            TabelData.Add(TabelDataContent[TabelDataContent.Count - 1]);
                                        }
                                        // Once every expected record has arrived, the fetch ends
                                        // and the still-running timer goes back to sending the
                                        // handshake frame.
                                        if(TabelDataContent.Count == HistoryLen)
                                        {
                                            _dataToSend = new byte[] { 0x01, 0x03, 0x00, 0x01, 0x55, 0x77, 0x00, 0x00 };
                                            IsStart = false;
                                        }
                                        else
                                        {
                                            // The next record number is written big-endian into
                                            // bytes 4-5 of the same frame. Example: record 301 =
                                            // 0x012D gives 0x01, 0x2D. The CRC is refilled on
                                            // send, and the timer fires 20 ms later to send it.
                                            _dataToSend[4] = (byte)(((TabelDataContent.Count + 1) >> 8) & 0xFF);
                                            _dataToSend[5] = (byte)((TabelDataContent.Count + 1) & 0xFF);
                                            _timer.Change(20, 1000);
                                        }
                                    }
                                    else if (_dataToSend[3] == 0x02)
                                    {
                                        StatusMessage = Localization["receive_normal"];
                                        // Here an overflow (raw 10000) becomes double.MaxValue
                                        // rather than the "OL " text used for history rows.
                                        TestData = new TestDataModel
                                        {
                                            Unit = units[type],
                                            Dots = dots,
                                            Value = value == 10000 ? double.MaxValue : value / Math.Pow(10, dots),
                                            Rc = (Rc == 10000 ? double.MaxValue : Rc / Math.Pow(10, 2)),
                                            Rp = (Rp == 10000 ? double.MaxValue : Rp / Math.Pow(10, 2)),
                                            Distance = distances / 10f,
                                            Options = new ObservableCollection<string>(options),
                                            Type = type
                                        };
                                       
                                    }


                                }
                                break;
                            case 0x03:
                                if (data[2] == 0x02)
                                {
                                    _isReceive = true;
                                    // The record count is read big-endian from bytes 3-4. Setting
                                    // CurrentPage = "1" below is then checked against this new
                                    // count.
                                    HistoryLen = (data[3] << 8) | data[4];
                                    StatusMessage = string.Format(Localization["total_num"], HistoryLen);
                                    TabelDataContent.Clear();
                                    TabelData.Clear();
                                    CurrentPage = "1";
                                    TotalPage = string.Format(Localization["total_page"], (int)Math.Ceiling((HistoryLen / 20f)));
                                    // The first record request (number 1 in bytes 4-5) is sent
                                    // immediately, with the timer paused around the send. The
                                    // timer resumes a second later to catch a missing reply.
                                    if (HistoryLen > 0)
                                    {
                                        _timer.Change(Timeout.Infinite, Timeout.Infinite);
                                        _isReceive = false;
                                        _dataToSend = new byte[] { 0x01, 0x03, 0x00, 0x04, 0x00, 0x01, 0x00, 0x00 };
                                        SendDataToSerial(_dataToSend, typeD);
                                        _timer.Change(1000, 1000);
                                    }
                                    else
                                    {
                                        // With no stored records, the fetch ends and the handshake
                                        // frame is polled again.
                                        _dataToSend = new byte[] { 0x01, 0x03, 0x00, 0x01, 0x55, 0x77, 0x00, 0x00 };
                                        StatusMessage = Localization["save_num_0"];
                                        IsStart = false;
                                    }

                                }
                                break;
                        }
                    }
                    else if (typeD == "2300")
                    {
                        // Brackets are trimmed from both ends and the text is split on commas.
                        // Code below reads the fields by position.
                        string revData = Encoding.UTF8.GetString(data).Trim(new[] { '[', ']' });
                        string[] parts = revData.Split(',');
                        switch (Encoding.UTF8.GetString(_dataToSend))
                        {
                            case "[QUEST]":
                                // Accepted when field 0 is "2300" and field 3 is "09". Like the
                                // "3200" handshake, only the first success chooses [QUEST] or
                                // [BTEST] by tab.
                                if (parts[0] == "2300" && parts[3] == "09")
                                {
                                    _isReceive = true;
                                    if (!IsHandShake)
                                    {
                                        _timer.Change(Timeout.Infinite, Timeout.Infinite);
                                        StatusMessage = Localization["hand_success"];
                                        if (TabSelectIndex == 1)
                                        {
                                            _dataToSend = Encoding.UTF8.GetBytes("[QUEST]");
                                            _timer.Change(0, 1000);
                                        }
                                        else if (TabSelectIndex == 0)
                                        {
                                            _dataToSend = Encoding.UTF8.GetBytes("[BTEST]");
                                            _timer.Change(0, 1000);
                                        }
                                    }
                                    IsHandShake = true;
                                }
                                break;
                            case "[BTEST]":
                                // Fields: 1 value ("O" means overflow), 2 Rc, 3 Rp, 4 distance, 5
                                // type used as an index into units, 6 gear code. Dots -1 is set
                                // because this protocol's values arrive already scaled.
                                if (parts[0] == "T")
                                {
                                    _isReceive = true;
                                    StatusMessage = Localization["receive_normal"];
                                    int type = int.Parse(parts[5]);
                                    string gear = GetGear(parts[6]);
                                    double value = parts[1] == "O" ? double.MaxValue : ParseValue(parts[1]);
                                    double Rc = ParseValue(parts[2]);
                                    double Rp = ParseValue(parts[3]);
                                    double distance = ParseValue(parts[4]);
                                    TestData = new TestDataModel
                                    {
                                        Unit = units[type],
                                        Dots = -1,
                                        Value = value,
                                        Rc = Rc,
                                        Rp = Rp,
                                        Gear = gear,
                                        Distance = distance,
                                        Options = new ObservableCollection<string>(),
                                        Type = type
                                    };
                                }
                                break;
                            case "[HDATA]":
                                // "H" lines are records. HistoryLen and the page count grow with
                                // each one, since this protocol gives no total up front.
                                if (parts[0] == "H")
                                {
                                    _isReceive = true;
                                    HistoryLen++;
                                    TotalPage = string.Format(Localization["total_page"], (int)Math.Ceiling((HistoryLen / 20f)));
                                    var model = new TestHistoryDataModel();
                                    model.No = (TabelDataContent.Count + 1).ToString();
                                    StatusMessage = string.Format(Localization["total_num"], HistoryLen) + string.Format(Localization["obtained_groups"], model.No);
                                    int type = int.Parse(parts[5]);
                                    // Types 6, 9 and 10 match no case, so those rows carry only No
                                    // and Gear.
                                    switch (type)
                                    {
                                        case 1:
                                        case 2:
                                            model.R = (parts[1] == "O" ? "OL" : ParseValue(parts[1]).ToString()) + units[type];
                                            model.Rc = ParseValue(parts[2]).ToString() + units[2];
                                            model.Rp = ParseValue(parts[3]).ToString() + units[2];
                                            break;
                                        case 3:
                                        case 4:
                                            model.Sr = (parts[1] == "O" ? "OL" : ParseValue(parts[1]).ToString()) + units[type];
                                            model.Distance = ParseValue(parts[4]).ToString() + "m";
                                            model.Rc = ParseValue(parts[2]).ToString() + units[2];
                                            model.Rp = ParseValue(parts[3]).ToString() + units[2];
                                            break;
                                        case 5:
                                            model.V = (parts[1] == "O" ? "OL" : ParseValue(parts[1]).ToString()) + units[type];
                                            break;
                                        case 7:
                                        case 8:
                                            model.I = (parts[1] == "O" ? "OL" : ParseValue(parts[1]).ToString()) + units[type];
                                            break;
                                    }
                                    model.Gear = GetGear(parts[6]);
                                    TabelDataContent.Add(model);
                                    if (TabelDataContent.Count <= 20)
                                    {
                                        TabelData.Add(TabelDataContent[TabelDataContent.Count - 1]);
                                    }
                                    // Ticks restart at once after each record. The [HDATA] branch
                                    // in T_SendData never resends, so the tick only clears the
                                    // flag and watches for a stall.
                                    _timer.Change(0, 1000);
                                }
                                else if (parts[0] == "O")
                                {
                                    _isReceive = true;
                                    _dataToSend = Encoding.UTF8.GetBytes("[QUEST]");
                                    _timer.Change(0, 1000);
                                    IsStart = false;
                                }
                                break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    StatusMessage = string.Format(Localization["data_err"], ex.Message);
                }
            });
        }
        /// <summary>
        /// 发送数据方法
        /// </summary>
        /// <param name="data"></param>
        /// <param name="type"></param>
        private void SendDataToSerial(byte[]data, string type)
        {
            if (type == "3200")
            {
                // The CRC bytes are written into the last two bytes of the caller's array.
                // _dataToSend therefore holds its CRC after a send, and each resend recomputes it.
                byte[] bytes = CRC16.AddCRC(data, 0);
                data[data.Length - 2] = bytes[0];
                data[data.Length - 1] = bytes[1];
                _serialPortService.SendData(data);
            }
            else if (type == "2300")
            {
                // "2300" commands are sent as their raw UTF-8 bytes. Any other type value sends
                // nothing.
                _serialPortService.SendData(data);
            }
        }
        /// <summary>
        /// 转换03800软件接收数据
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static double ParseValue(string s)
        {
            // "OL" maps to double.MaxValue, the same overflow marker used for readings.
            if (s == "OL") return double.MaxValue;

            // 安全解析双精度
            return double.TryParse(s,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double value) ? value : 0;
        }
       /// <summary>
       /// 获取档位
       /// </summary>
       /// <param name="v"></param>
       /// <returns></returns>
        private string GetGear(string v)
        {
            // Maps a one-character gear code, "1"-"9" or "A"-"E", to its localized label. Any
            // other code, including null, gives the "gear_unknow" label.
            string result = string.Empty;
            switch (v) {
                case "1":
                    result = Localization["gear_1"];
                    break;
                case "2":
                    result = Localization["gear_2"];
                    break;
                case "3":
                    result = Localization["gear_3"];
                    break;
                case "4":
                    result = Localization["gear_4"];
                    break;
                case "5":
                    result = Localization["gear_5"];
                    break;
                case "6":
                    result = Localization["gear_6"];
                    break;
                case "7":
                    result = Localization["gear_7"];
                    break;
                case "8":
                    result = Localization["gear_8"];
                    break;
                case "9":
                    result = Localization["gear_9"];
                    break;
                case "A":
                    result = Localization["gear_A"];
                    break;
                case "B":
                    result = Localization["gear_B"];
                    break;
                case "C":
                    result = Localization["gear_C"];
                    break;
                case "D":
                    result = Localization["gear_D"];
                    break;
                case "E":
                    result = Localization["gear_E"];
                    break;
                default:
                    result = Localization["gear_unknow"];
                    break;
            }
            return result;
        }

        private void onPortError(ErrorData obj)
        {
            // The error's Key selects a localized format string, which is filled with its Args.
            StatusMessage = string.Format(Localization[obj.Key], obj.Args);
        }

        private void OnSelectedTabChanged(int index)
        {
            // Before a handshake nothing changes here. The handshake reply itself picks the
            // request for the current tab.
            if (IsHandShake)
            {
                if(index == 0)
                {
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                    // The flag is set before restarting so that the first tick after the switch
                    // does not count as a timeout.
                    _isReceive = true;
                    if(typeD == "3200")
                    {
                        _dataToSend = new byte[]{ 0x01, 0x03, 0x00, 0x02, 0x00, 0x0A, 0x00, 0x00 };
                    }
                    else if (typeD == "2300")
                    {
                        _dataToSend = Encoding.UTF8.GetBytes("[BTEST]");
                    }
                    // The new request goes out 20 ms later and then every second.
                    _timer.Change(20, 1000);
                }
                else if(index == 1)
                {
                    // Tab 1 returns to polling the handshake for the current protocol. History is
                    // fetched only through GetHistory.
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                    _isReceive = true;
                    if (typeD == "3200")
                    {
                        _dataToSend = new byte[]{ 0x01, 0x03, 0x00, 0x01, 0x55, 0x77, 0x00, 0x00 };
                    }
                    else if (typeD == "2300")
                    {
                        _dataToSend = Encoding.UTF8.GetBytes("[QUEST]");
                    }
                    _timer.Change(20, 1000);
                }
            }
        }

        private void MenuClick(object parameter)
        {
            string name = parameter as string;
            switch (name)
            {
                case "about":
                    {
                        MessageBox.Show(Localization["app_title"] + "\r\n" + Localization["app_update_date"] + "2026/11/05\r\n" + Localization["for_help"], Localization["welcome"], MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        break;
                    }
                case "port":
                    {
                        // Opened from the menu, the dialog runs on the UI thread while the timer
                        // keeps running.
                        ShowSimpleDialog();
                        break;
                    }
                default:
                    break;
            }
        }

        private void setRecordData(int pageNo)
        {
            int count = 20; // 非最后一页取20条
            // Example: 45 records on page 3 gives 60 > 45, so count = 45 - 40 = 5, indices 40 to
            // 44. Page 1 of 45 keeps count 20.
            if (pageNo * 20 > TabelDataContent.Count)
            {
                count = TabelDataContent.Count - (pageNo - 1) * 20; // 最后一页取剩余条数
            }

            // Dispatcher.Invoke runs the refill at once when already on the UI thread and marshals
            // it there otherwise.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                TabelData.Clear();
                int index = (pageNo - 1) * 20;
                for (int i = 0; i < count; i++)
                {
                    TabelData.Add(TabelDataContent[index + i]);
                }
            });
        }

        private void SaveDataToFile()
        {
            // 创建保存对话框
            var saveDialog = new SaveFileDialog
            {
                FileName = $"history_{DateTime.Now:yyyyMMdd_HHmmss}", // 默认文件名
                DefaultExt = ".csv",
                Filter = "CSV (*.csv)|*.csv|(*.txt)|*.txt|(*.*)|*.*", // 文件类型过滤器
                FilterIndex = 1 // 默认选中第一个过滤器
            };
            // The CSV is built and written only when the user confirms a file name.
            bool? result = saveDialog.ShowDialog();
            if (result == true)
            {
                string filePath = saveDialog.FileName;
                string csvContent =BuildCsvContent();
                try
                {
                    // Encoding.UTF8 writes a byte-order mark before the text.
                    File.WriteAllText(filePath, csvContent, Encoding.UTF8);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // A file open in another program, or a folder without write rights.
                    MessageBox.Show(ex.Message, Localization["error"] ?? "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // 保存成功后弹窗提示
                MessageBoxResult selected = MessageBox.Show(string.Format(Localization["save_url"], saveDialog.FileName),
                    Localization["saved_successfully"], MessageBoxButton.YesNo, MessageBoxImage.Information);
                // Choosing Yes opens the saved file with the platform's default handler. A failure
                // is only logged to the console.
                if (selected == MessageBoxResult.Yes)
                {
                    try
                    {
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            // Windows系统
                            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
                        }
                        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                        {
                            // Linux系统
                            Process.Start("xdg-open", filePath);
                        }
                        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                        {
                            // macOS系统
                            Process.Start("open", filePath);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("csv打开失败: " + ex.Message);
                    }
                }
            }
        }
        /// <summary>
        /// Exports every record in TabelDataContent, not just the visible page. Fields are joined
        /// with commas and no quoting.
        /// </summary>
        private string BuildCsvContent()
        { 
            // 构建CSV内容
            var csvBuilder = new StringBuilder();
            // The last header field is Gear's, left empty as in the .xlsx export.
            csvBuilder.AppendLine("NO., R, ρ, ρLenght, Rc, Rp, I, V,");
            foreach (var data in TabelDataContent)
            {
                csvBuilder.AppendLine($"{data.No},{data.R},{data.Sr},{data.Distance},{data.Rc},{data.Rp},{data.I},{data.V},{data.Gear}");
            }
            return csvBuilder.ToString();
        }

        public void Dispose()
        {
            // The null checks keep a second Dispose call from throwing on the timer.
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
            _timer?.Dispose();
            _timer = null;
            _dataToSend = null;
            _serialPortService.DataReceived -= OnDataReceived;
            _serialPortService.ErrorOccurred -= onPortError;
        }
    }
}
