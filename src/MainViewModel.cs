/*
 * Drives a WPF window that talks over a serial port to a measuring panel in one of two protocols
 * chosen by typeD: "3200" uses 8-byte binary frames ending in a CRC, and "2300" uses bracketed
 * ASCII commands. A thread-pool Timer runs T_SendData, which resends the request held in
 * _dataToSend, reconnects a lost port or reacts to a missed reply. OnDataReceived parses replies
 * on the UI dispatcher, sets _isReceive and picks the next request. Both paths share _dataToSend,
 * typeD and _isReceive, and both retune the timer period. History records gather in
 * TabelDataContent, show twenty per page through TabelData, and can be exported with MiniExcel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.IO.Ports;
using QUAVOTEC.Models;
using QUAVOTEC.Commands;
using QUAVOTEC.Service;
using System.Text;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace QUAVOTEC.ViewModels
{
    /// <summary>
    /// Implements IDisposable so the owner can stop the timer and unhook the port events; in this
    /// class only Dispose releases them.
    /// </summary>
    public class MainViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Injected port service. Its DataReceived and ErrorOccurred events are wired in the
        /// constructor and unwired in Dispose, and its IsConnected and GetPortName drive the
        /// reconnect logic.
        /// </summary>
        public readonly ISerialPortService _serialPortService;
        // 状态栏文字
        private string _statusMessage = "";
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }
        // 连接端口状态
        private string _connectMessage = "";
        public string ConnectMessage
        {
            get => _connectMessage;
            set => SetProperty(ref _connectMessage, value);
        }

        // 握手成功
        private bool _isHandShake;
        /// <summary>
        /// Raising a change for GetHistory matters because that property builds a new RelayCommand
        /// on each read, so the view rebinds and re-checks CanExecute against the new handshake
        /// state.
        /// </summary>
        public bool IsHandShake
        {
            get => _isHandShake;
            set
            {
                SetProperty(ref _isHandShake, value);
                OnPropertyChanged(nameof(GetHistory));
            }
        }
        // 是否正在传输
        private bool _isStart;
        /// <summary>
        /// IsStart is true while a history transfer runs. Each of these four commands is rebuilt on
        /// every read, so the notifications let the history buttons rebind and enable or disable
        /// themselves.
        /// </summary>
        public bool IsStart
        {
            get => _isStart;
            set
            {
                SetProperty(ref _isStart, value);
                OnPropertyChanged(nameof(GetHistory));
                OnPropertyChanged(nameof(ScrollCommand));
                OnPropertyChanged(nameof(ClearHistory));
                OnPropertyChanged(nameof(SaveHistoryCommand));
            }
        }
        // 定时收发数据事件
        private Timer _timer;
        // 数据接收控制
        private bool _isReceive = true;
        // 数据发送
        private byte[] _dataToSend;
        // 页码
        private string _currentPage = "1";
        // 面板类型标识
        private string typeD = "3200";

        // 选项卡切换标识
        private int _tabSelectIndex;
        /// <summary>
        /// OnSelectedTabChanged and the command checks treat tab 0 as live readings and tab 1 as
        /// history. The switch logic runs only when the value really changes.
        /// </summary>
        public int TabSelectIndex
        {
            get => _tabSelectIndex;
            set
            {
                if (SetProperty(ref _tabSelectIndex, value))
                {
                    OnSelectedTabChanged(value);
                    OnPropertyChanged(nameof(GetHistory));
                }
            }
        }

        // 测试数据
        private TestDataModel _testData;
        public TestDataModel TestData
        {
            get => _testData;
            set => SetProperty(ref _testData, value);
        }

        // 历史记录包数
        public int HistoryLen;
        // 历史记录数据
        public ObservableCollection<TestHistoryDataModel> TabelData { get; set; }
        /// <summary>
        /// Holds every history record fetched so far, in arrival order. TabelData holds only the
        /// page on screen, at most twenty entries, and setRecordData copies them from this list.
        /// </summary>
        public List<TestHistoryDataModel> TabelDataContent = new List<TestHistoryDataModel>();

        // 测量单位
        private string[] units;
        // 警告信息
        private string[] warns;
        // 统一本地化服务
        public LocalizationViewModel Localization => LocalizationViewModel.Instance;
        // 当前页码
        public string CurrentPage
        {
            get => _currentPage;
            set
            {
                // Only a different value runs the filter, so setting the same page again does not
                // reload the table.
                if (_currentPage != value)
                {
                    // 只保留数字字符
                    var processedValue = new string(value?.Where(char.IsDigit).ToArray()) ?? string.Empty;

                    // 允许空字符串
                    // Filtered digits go on to the range check and page load below.
                    if (value != processedValue && processedValue.Length == 0)
                    {
                        // Reached when the input had characters but no digits, e.g. "ab": the box
                        // is cleared and no page is loaded.
                        _currentPage = processedValue;
                        OnPropertyChanged(nameof(CurrentPage));
                        return;
                    }

                    // 数值范围检查（空字符串跳过）
                    if (string.IsNullOrEmpty(processedValue))  // 明确处理空值
                        return;

                    // Pages run from 1 to ceil(HistoryLen / 20), so 45 records give pages 1 to 3, and
                    // with no records page 1 is the empty table. Input out of range is dropped and
                    // the old page stays.
                    if (int.Parse(processedValue) <= 0 ||
                        int.Parse(processedValue) > Math.Max(1, Math.Ceiling((float)HistoryLen / 20)))
                        return;

                    // Example: "2x" filters to "2". With HistoryLen 45 the limit is 3, so page 2
                    // is stored and records 21 to 40 are loaded.
                    _currentPage = processedValue;
                    OnPropertyChanged(nameof(CurrentPage));
                    setRecordData(int.Parse(processedValue));
                }
            }
        }

        // 绑定菜单栏切换面板
        public ICommand MenuClickCommand { get; }
        /// <summary>
        /// Builds a fresh command on each read. It ends the whole WPF application with exit code 0.
        /// </summary>
        public ICommand AppCloseCommand => new RelayCommand(() => System.Windows.Application.Current.Shutdown(0));

        private string _currentLanguage = "";
        /// <summary>
        /// ApplyLanguage runs only on a real change, so picking the current language again keeps
        /// the port open.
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
        public ICommand ChangeLangCommand { get; }
        /// <summary>
        /// Starts a history transfer. It is enabled only after a handshake, on the history tab, and
        /// when no transfer runs. It pauses the timer, sends the first request at once, and
        /// restarts the timer so the first timeout check falls one second later.
        /// </summary>
        public ICommand GetHistory => new RelayCommand(() =>
        {
            if (_serialPortService.IsConnected)
            {
                // Pausing first keeps a tick from sending the old request between the change of
                // _dataToSend and the direct send below. Clearing _isReceive makes a missing reply
                // show up as a timeout.
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
                _isReceive = false;  // 同步清理标志
                                     // 修改灵敏度时，下位机回应数据包没有指示数据类型，因此无法确认是灵敏度包
                if (typeD == "3200")
                {
                    // Request code 3 in byte 3 asks the panel for its record count.
                    // SendDataToSerial overwrites the two trailing zeros with the CRC.
                    _dataToSend = new byte[8] { 1, 3, 0, 3, 0, 2, 0, 0 };
                    SendDataToSerial(_dataToSend, typeD);
                }
                else if (typeD == "2300")
                {
                    _dataToSend = Encoding.UTF8.GetBytes("[HDATA]");
                    // The ASCII panel gives no count first, so the table and HistoryLen are reset
                    // here. HistoryLen is then counted up as "H" records arrive.
                    HistoryLen = 0;
                    StatusMessage = string.Format(Localization["total_num"], HistoryLen);
                    TabelDataContent.Clear();
                    TabelData.Clear();
                    CurrentPage = "1";
                    TotalPage = string.Format(Localization["total_page"], 0);
                    SendDataToSerial(_dataToSend, typeD);
                }
                // This also runs for the binary panel. If the count reply has not come by the next
                // tick, T_SendData handles it as a timeout.
                _timer.Change(1000, 1000);
                IsStart = true;
            }
        }, () => IsHandShake && TabSelectIndex == 1 && !IsStart);  // 增加非传输状态判断

        /// <summary>
        /// Pages back with parameter "0" and forward with "1"; any other value does nothing. It
        /// moves by setting CurrentPage, whose setter re-checks the range and loads the rows.
        /// </summary>
        public ICommand ScrollCommand => new RelayCommand((parameter) =>
        {
            string param = parameter as string;
            // An empty page box counts as page 0, so "1" then goes to page 1.
            int.TryParse(CurrentPage, out int page);
            if (param == "0")
            {
                int curr = page - 1;
                // Stops at page 1: from page 1, curr is 0 and nothing changes.
                if (curr <= 0)
                    return;
                CurrentPage = curr.ToString();
            }
            else if (param == "1")
            {
                int curr = page + 1;
                // The upper bound is ceil(HistoryLen / 20). With 45 records, going forward from
                // page 3 gives 4 > 3 and is ignored.
                if (curr > Math.Ceiling((float)HistoryLen / 20))
                    return;
                CurrentPage = curr.ToString();
            }
        }, (parameter) => TabelDataContent.Count > 0 && !IsStart);  // 增加非传输状态判断

        // 清除历史记录
        public ICommand ClearHistory => new RelayCommand(() =>
        {
            // Clears both lists and the expected count but leaves CurrentPage as it was. The
            // command is enabled only when records exist and no transfer runs.
            HistoryLen = 0;
            TabelDataContent.Clear();
            TabelData.Clear();
            TotalPage = string.Format(Localization["total_page"], 0);
            StatusMessage = Localization["clear_success"];
        }, () => TabelDataContent.Count > 0 && !IsStart);  // 增加非传输状态判断

        // 保存历史记录到excel
        public ICommand SaveHistoryCommand => new RelayCommand(SaveDataToFile, () => TabelDataContent.Count > 0 && !IsStart);

        // 打印 绑定到原生打印功能
        public RelayCommand PrintCommand { get; }

        // 总页数绑定属性
        private string _totalPage = string.Empty;  // 确保初始化
        public string TotalPage
        {
            get => _totalPage;
            set => SetProperty(ref _totalPage, value);
        }

        /// <summary>
        /// Builds the localized unit and warning tables, subscribes to the port service and creates
        /// the collections. The timer is started last, so its first tick comes one second after
        /// construction.
        /// </summary>
        public MainViewModel(ISerialPortService serialService)
        {
            TotalPage = string.Format(Localization["total_page"], 0);

            // 初始化连接端口时状态
            ConnectMessage = Localization["serial_noOpen"];

            // The index is the unit code sent by the panel, so codes 1 to 10 are valid and index 0
            // is a placeholder; e.g. code 5 shows as "V" and code 7 as "mA". The texts are fixed
            // at construction, in the language active then.
            units = new string[11] { "", Localization["Om"], Localization["KOm"], Localization["Om_m"], Localization["KOm_m"], "V", Localization["m_length"], "mA", "A", "V", "V" };
            // The order matches the status-bit index used in OnDataReceived: a set bit i adds
            // warns[i] to the reading's options.
            warns = new string[6] { Localization["HVOLT"], Localization["SVOLT"], Localization["NOISE"], Localization["DANGER"], Localization["LOWBAT"], Localization["CLAMP"] };

            _serialPortService = serialService;
            _currentLanguage = Localization.GetLanguage(); // 获取当前语言
            ChangeLangCommand = new RelayCommand<string>((string param) =>
            {
                if (!string.IsNullOrEmpty(param))
                    CurrentLanguage = param;
            });
            MenuClickCommand = new RelayCommand(MenuClick);
            PrintCommand = new RelayCommand(() => PrintHelper.PrintWithSettings(System.Windows.Application.Current.MainWindow, ""), () => true);
            // Dispose removes both handlers again.
            _serialPortService.DataReceived += OnDataReceived;
            _serialPortService.ErrorOccurred += onPortError;
            TabelData = new ObservableCollection<TestHistoryDataModel>();
            TabSelectIndex = 0;

            // 创建定时器控制发送频率（1Hz）
            _timer = new Timer(T_SendData, null, 1000, 1000);   // 使用 Timer 后台发送数据
        }

        // 串口设备操作方法
        private void T_SendData(object state)
        {
            // Each tick first checks that the service is connected and that its port name is still
            // among the system's ports, so an unplugged device is caught even while IsConnected
            // holds.
            var name = _serialPortService.GetPortName();
            if (_serialPortService.IsConnected && !string.IsNullOrEmpty(name) && SerialPort.GetPortNames().Contains(name))
            {
                Console.WriteLine("IsConnected");
                // An empty request means there is nothing to send, and the tick ends without
                // touching the connection.
                if (_dataToSend.Length == 0)
                    return;
                // Unanswered binary handshake (function 0x03, code 1): the panel is then probed
                // with the ASCII "[QUEST]" handshake instead, and the send at the end goes out as
                // 2300.
                if (!_isReceive && _dataToSend[1] == 0x03 && _dataToSend[3] == 1)       // 发送数据未接收到超时，重发握手包，未握手则发送老面板数据
                {
                    _dataToSend = Encoding.UTF8.GetBytes("[QUEST]");
                    typeD = "2300";
                    IsHandShake = false;
                }
                else if (!_isReceive && Encoding.UTF8.GetString(_dataToSend) == "[QUEST]")
                {
                    // Unanswered "[QUEST]": the request goes back to the binary handshake.
                    // Together with the branch above, each missed tick flips between the two
                    // protocols until one panel answers.
                    StatusMessage = Localization["hand_fail"];
                    _dataToSend = new byte[8] { 1, 3, 0, 1, 0x55, 0x77, 0, 0 };
                    typeD = "3200";
                    IsHandShake = false;
                }
                else if (!_isReceive)
                {
                    // Any other missed reply is a timeout. A binary count (code 3) or record (code
                    // 4) request ends the transfer: the request is reset to the handshake frame
                    // and the tick returns without sending. Other requests, such as live data,
                    // fall through and are sent again.
                    StatusMessage = Localization["timeout"];
                    if ((_dataToSend[1] == 0x03 && _dataToSend[3] == 3) || (_dataToSend[1] == 0x03 && _dataToSend[3] == 4))
                    {
                        _dataToSend = new byte[8] { 1, 3, 0, 1, 0x55, 0x77, 0, 0 };
                        _isReceive = false;
                        IsStart = false;
                        return;
                    }
                    else if (Encoding.UTF8.GetString(_dataToSend) == "[HDATA]")
                    {
                        // A "[HDATA]" timeout ends the transfer. The request is set to "[QUEST]"
                        // and the tick returns without sending it.
                        _dataToSend = Encoding.UTF8.GetBytes("[QUEST]");
                        _isReceive = false;
                        IsStart = false;
                        return;
                    }
                }
                else  // 正常下的数据通讯流程 
                {
                    // Only GetHistory sends "[HDATA]", once; the panel then streams records. Each
                    // "H" reply sets _isReceive and fires the timer at once, and this branch only
                    // clears the flag. A full period without a record therefore counts as a
                    // timeout.
                    if (Encoding.UTF8.GetString(_dataToSend) == "[HDATA]")
                    {
                        _isReceive = false;
                        return;
                    }
                }

                // Cleared before every send, so a quick reply is not overwritten. Only a matching
                // reply in OnDataReceived sets it again, so if it is still false at the next tick
                // the reply is taken as missing.
                _isReceive = false;
                // 发送数据
                SendDataToSerial(_dataToSend, typeD);
                return;
            }
            // 设备断开连接，此时再写入串口屏蔽后会导致后续数据无法更新到前台，考虑另外一种方法：使用临时端口进行发送数据测试是否能接收到数据。
            if (IsHandShake)
                IsHandShake = false;
            // 检查连接方式
            ConnectPort();
        }
        // 核心连接接口
        private void ConnectPort()
        {
            // 实时连接设备判断逻辑    
            var comDevices = SerialPort.GetPortNames();
            // Disconnects first and shows the not-open text; openPort replaces that text only on
            // success.
            _serialPortService.Disconnect();
            ConnectMessage = Localization["serial_noOpen"];
            // With one port, it opens that port directly. With several, it reuses the name the
            // service remembers, or asks the user when there is none. With none, it reports that
            // and leaves a later tick to try again.
            if (comDevices.Length == 1)
            {
                openPort(comDevices[0]);
            }
            else if (comDevices.Length > 1)
            {
                var portName = _serialPortService.GetPortName();
                if (portName == "")
                {
                    // While the timer is stopped, no further tick runs ConnectPort during the
                    // dialog. Dispatcher.Invoke blocks this timer thread until the dialog closes,
                    // and ShowSimpleDialog restarts the timer only when the user confirms.
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);      // 超时时间为无限大，只有在用户操作时才发名令
                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    {
                        ShowSimpleDialog();
                    });
                }
                else
                {
                    openPort(portName);
                }
            }
            else
            {
                // With no ports at all, only the status text changes. The timer keeps its period,
                // so a later tick tries again.
                StatusMessage = Localization["no_com"];
            }
        }
        // 连接端口
        private void openPort(string name)
        {
            // Uses fixed settings: 9600 baud, 8 data bits, one stop bit, no parity. On failure
            // nothing else changes, and the next tick retries through ConnectPort.
            if (_serialPortService.Connect(name, 9600, 8, StopBits.One, Parity.None))     // 优先自动连接
            {
                ConnectMessage = name + Localization["is_open"];
                StatusMessage = Localization["comm_normal"];
                _dataToSend = new byte[8] { 1, 3, 0, 1, 0x55, 0x77, 0, 0 };    // 连接上串口后向下发送数据包
                // Due time 0 sends the handshake at once; with a 2 s period, the first
                // missed-reply check comes two seconds later.
                _timer.Change(0, 2000);     // 每2秒尝试连接一次
                // 清除数据
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Runs on the dispatcher because TabelData is bound to the view. Clearing the
                    // live reading and the history keeps data from an earlier connection off
                    // screen.
                    TestData = null;
                    // 3200
                    HistoryLen = 0;
                    TabelDataContent.Clear();
                    TabelData.Clear();
                    TotalPage = string.Format(Localization["total_page"], 0);
                });
            }
        } // 打开串口 

        // 同步语言切换到串口
        private void ApplyLanguage(string langCode)
        {
            // The timer stays stopped: ChangeLanguage starts the program again in the new language
            // and ends this instance, and the new instance opens the port by itself.
            _timer.Change(Timeout.Infinite, Timeout.Infinite);      // 超时时间为无限大，只有在用户操作时才发名令
            _serialPortService.Disconnect();  // 切换语言需要跳出端口配置窗口，此时断开端口连接，切换语言后继续连接端口
            Localization.ChangeLanguage(langCode);
        }
        // 弹出串口设置窗口
        private void ShowSimpleDialog()
        {
            // Opens the port settings dialog, from ConnectPort or from the menu. Only a confirmed
            // dialog (ShowDialog true and DialogResult true) changes the connection. Otherwise the
            // timer is left as it was, which after ConnectPort means stopped.
            var content = new PortSettingsViewModel(_serialPortService);
            var result = ServiceContainer.DialogService?.ShowDialog(content, Localization["app_title"]);
            if (result == true)
            {
                if (content.DialogResult)
                {
                    _serialPortService.Disconnect();
                    ConnectMessage = Localization["invalid_serial_port"];
                    // The invalid-port text is set first and is replaced only if Connect succeeds
                    // with the chosen settings.
                    if (_serialPortService.Connect(content.SelectedPort, content.SelectedBaudRate, content.SelectedDataBits, content.SelectedStopBits, content.SelectedParity))
                    {
                        ConnectMessage = content.SelectedPort + Localization["is_open"];
                        _dataToSend = new byte[8] { 1, 3, 0, 1, 0x55, 0x77, 0, 0 };    // 连接上串口后向下发送数据包
                        _timer.Change(0, 2000);     // 每2秒尝试连接一次
                    }
                    else
                    {
                        // After a failed connect the timer runs again each second. T_SendData then
                        // finds no connection and goes back through ConnectPort.
                        _timer.Change(0, 1000);     // 每1秒尝试连接一次
                    }
                }
            }
        }
        // 接收到数据事件回调 
        private void OnDataReceived(object sender, byte[] data)
        {
            // Logs every reply twice to the console, once as hex and once as UTF-8 text.
            Console.WriteLine("*****串口接收数据：" + BitConverter.ToString(data) + "，接收时间：" + String.Format("{0:HH: mm: ss.fff}", DateTime.Now));
            Console.WriteLine("*****串口接收数据：" + Encoding.UTF8.GetString(data) + "，接收时间：" + String.Format("{0:HH: mm: ss.fff}", DateTime.Now));
            // A reply is matched against the request in _dataToSend, so with an empty request
            // there is nothing to match.
            if (_dataToSend.Length == 0)
                return;
            // Parsing runs on the UI thread because it updates bound properties and collections;
            // Invoke makes the calling thread wait until it is done.
            System.Windows.Application.Current?.Dispatcher.Invoke(new Action(() =>
            {
                // Any exception while parsing is shown as data_err instead of escaping the
                // handler. This includes an index past the end of a short reply and the unit check
                // below.
                try
                {
                    if (typeD == "3200")
                    {
                        // A binary reply is decoded by byte 3 of the request last sent: 1
                        // handshake, 2 live reading, 3 record count, 4 one record.
                        switch (_dataToSend[3])
                        {
                            case 1:
                                // A handshake reply must echo function 0x03 and carry 0xAA 0xBB in
                                // bytes 3 and 4. Anything else leaves _isReceive false, so the
                                // next tick treats the handshake as unanswered.
                                if (data[1] == 0x03 && data[3] == 0xAA && data[4] == 0xBB)
                                {
                                    _isReceive = true;
                                    if (!IsHandShake)
                                    {
                                        // Only the first successful handshake picks the next
                                        // request by tab; once the handshake is done, each reply
                                        // just confirms the link.
                                        _timer.Change(Timeout.Infinite, Timeout.Infinite);
                                        StatusMessage = Localization["hand_success"];
                                        // 此时自动去请求上行数据，时间变长是因为有粘包的情况
                                        if (TabSelectIndex == 1)
                                        {
                                            // 主动发送握手包进行验证
                                            _dataToSend = new byte[8] { 1, 3, 0, 1, 0x55, 0x77, 0, 0 };
                                            // 开启定时器下次发送数据
                                            _timer.Change(0, 1000);
                                        }
                                        else if (TabSelectIndex == 0)
                                        {
                                            // 灵敏度通刷新，根据数据包判断是否是下位机确认
                                            _dataToSend = new byte[8] { 1, 3, 0, 2, 0, 10, 0, 0 };
                                            _timer.Change(0, 1000);
                                        }
                                    }
                                    IsHandShake = true;
                                }
                                break;

                            case 2: // 数值上传 区分实时数据和记录数据
                            case 4:
                                // Byte 2 must be 0x0A. Any other value drops the reply and leaves
                                // the pending request unanswered.
                                if (data[2] != 0x0A)
                                    return;
                                _isReceive = true;
                                // The reading is a big-endian 16-bit value. Byte 5 splits into
                                // decimal places (low nibble) and unit code (high nibble).
                                // Example: bytes 04 D2 with byte 5 = 0x52 give 1234, 2 places and
                                // unit 5, shown as 12.34 V.
                                var value = (UInt16)((data[3] << 8) | data[4]);
                                var dot = data[5] & 0x0F;     // 低4位
                                var unit = (byte)((data[5] >> 4) & 0x0F);    // 高四位
                                // Unit codes outside 1 to 10 are rejected with units_err, which
                                // the catch below reports.
                                if (unit > 0x0A || unit < 0x01)
                                    throw new Exception(string.Format(Localization["units_err"], unit));
                                // 解析状态字
                                var warn_flag = Power_Quality_Analyser.Utils.ByteToBits(data[6]);
                                // For status byte 6, each of the first six entries from ByteToBits
                                // that is set adds the warning at the same index.
                                List<string> options = new List<string>();
                                for (int i = 0; i < warns.Length; i++)
                                {
                                    if (warn_flag[i])
                                    {
                                        options.Add(warns[i]);
                                    }
                                }
                                // Rc and Rp are in hundredths and distance in tenths, all
                                // big-endian; e.g. 0x01F4 = 500 gives Rc 5.00 and distance 50.0. A
                                // raw 10000 in the value, Rc or Rp means over range and is shown
                                // as "OL" or double.MaxValue.
                                var rc = (UInt16)((data[7] << 8) | data[8]);
                                var rp = (UInt16)((data[9] << 8) | data[10]);
                                var distance = (UInt16)((data[11] << 8) | data[12]);
                                // 判断记录和数据上传包
                                if (_dataToSend[3] == 4) // 记录数据
                                {
                                    // Record numbers follow the list count, so the nth record
                                    // stored is labelled n.
                                    TestHistoryDataModel testHistoryData = new TestHistoryDataModel();
                                    testHistoryData.No = (TabelDataContent.Count + 1).ToString();
                                    StatusMessage = string.Format(Localization["total_num"], HistoryLen) + string.Format(Localization["obtained_groups"], testHistoryData.No);
                                    // The unit picks the column. Codes 5, 9 and 10 go to V, with
                                    // "DC " added for 9 and "DC -" for 10. Codes 7 and 8 go to I,
                                    // 3 and 4 to Sr with distance, and 1 and 2 to R, both of these
                                    // with Rc and Rp. Code 6 fills none of these.
                                    switch (unit)
                                    {
                                        case 0x05:      // 交流
                                            // The value is printed with dot decimal places, e.g.
                                            // 1234 with dot 1 gives "123.4" followed by the unit.
                                            testHistoryData.V = (value == 10000 ? "OL " : (value / Math.Pow(10, dot)).ToString($"F{dot}")) + units[unit];
                                            break;
                                        case 0x09:      // 正直流
                                            testHistoryData.V = (value == 10000 ? "OL " : "DC " + (value / Math.Pow(10, dot)).ToString($"F{dot}")) + units[unit];
                                            break;
                                        case 0x0A:      // 负直流
                                            testHistoryData.V = (value == 10000 ? "OL " : "DC -" + (value / Math.Pow(10, dot)).ToString($"F{dot}")) + units[unit];
                                            break;
                                        case 0x07:      // 交流
                                        case 0x08:
                                            testHistoryData.I = (value == 10000 ? "OL " : (value / Math.Pow(10, dot)).ToString($"F{dot}")) + units[unit];
                                            break;
                                        case 0x03:      // 单环
                                        case 0x04:
                                            testHistoryData.Sr = (value == 10000 ? "OL " : (value / Math.Pow(10, dot)).ToString($"F{dot}")) + units[unit];
                                            testHistoryData.Distance = (distance / 10.0f).ToString("F1") + Localization["m_length"];
                                            testHistoryData.Rc = (rc == 10000 ? "OL " : (rc / Math.Pow(10, 2)).ToString("F2")) + Localization["KOm"];
                                            testHistoryData.Rp = (rp == 10000 ? "OL " : (rp / Math.Pow(10, 2)).ToString("F2")) + Localization["KOm"];
                                            break;
                                        case 0x01:
                                        case 0x02:
                                            testHistoryData.R = (value == 10000 ? "OL " : (value / Math.Pow(10, dot)).ToString($"F{dot}")) + units[unit];
                                            testHistoryData.Rc = (rc == 10000 ? "OL " : (rc / Math.Pow(10, 2)).ToString("F2")) + Localization["KOm"];
                                            testHistoryData.Rp = (rp == 10000 ? "OL " : (rp / Math.Pow(10, 2)).ToString("F2")) + Localization["KOm"];
                                            break;
                                    }
                                    TabelDataContent.Add(testHistoryData);
                                    // The first twenty records also go straight into TabelData, so
                                    // page 1 fills while the transfer runs. Later records appear
                                    // only by paging.
                                    if (TabelDataContent.Count <= 20)
                                        TabelData.Add(TabelDataContent[TabelDataContent.Count - 1]);
                                    // The transfer is done when the list reaches the count from
                                    // the code 3 reply. The request then returns to the handshake,
                                    // which keeps the link checked on the history tab.
                                    if (TabelDataContent.Count == HistoryLen)
                                    {
                                        // 获取结束，重新进入联机
                                        _dataToSend = new byte[8] { 1, 3, 0, 1, 0x55, 0x77, 0, 0 };
                                        IsStart = false;
                                    }
                                    else
                                    {
                                        // 继续请求数据索引
                                        _dataToSend[4] = (byte)(((TabelDataContent.Count + 1) >> 8) & 0xFF);
                                        // Otherwise the next record is requested, numbered from 1,
                                        // in bytes 4 and 5 big-endian: after 300 records, record
                                        // 301 is 0x01 0x2D. The CRC is redone on send, and the 20
                                        // ms due time sends the request almost at once.
                                        _dataToSend[5] = (byte)((TabelDataContent.Count + 1) & 0xFF);
                                        // 此处必须延时1秒或者修改定时器时间，不然会照成返校无法确认是那个数据包的问题
                                        _timer.Change(20, 1000);
                                    }
                                }
                                else if (_dataToSend[3] == 0x02)    // 上传实时测试数据
                                {
                                    StatusMessage = Localization["receive_normal"];
                                    // Live reading: a raw 10000 becomes double.MaxValue, and Dots
                                    // carries the decimal places from byte 5.
                                    TestData = new TestDataModel
                                    {
                                        Unit = units[unit],
                                        Dots = dot,
                                        Value = value == 10000 ? double.MaxValue : (value / Math.Pow(10, dot)),
                                        Rc = rc == 10000 ? double.MaxValue : (rc / Math.Pow(10, 2)),
                                        Rp = rp == 10000 ? double.MaxValue : (rp / Math.Pow(10, 2)),
                                        Distance = distance / 10.0f,
                                        Options = new ObservableCollection<string>(options),        // 异常类型
                                        Type = unit,    // 测量类型
                                    };
                                }
                                break;

                            case 3: // 记录条数
                                if (data[2] != 2)
                                    return;
                                _isReceive = true;
                                // Count reply: byte 2 must be 2, and bytes 3 and 4 hold the count,
                                // e.g. 00 2D = 45 records and 3 pages.
                                HistoryLen = (data[3] << 8) | data[4];
                                StatusMessage = string.Format(Localization["total_num"], HistoryLen);
                                TabelDataContent.Clear();
                                TabelData.Clear();
                                // Setting CurrentPage to "1" runs its setter. If the page changes,
                                // setRecordData loads from the list just emptied and shows
                                // nothing.
                                CurrentPage = "1";
                                TotalPage = string.Format(Localization["total_page"], Math.Ceiling((float)HistoryLen / 20));
                                if (HistoryLen > 0)     // 请求一组数据惊醒测试
                                {
                                    // The first record request is sent directly while the timer is
                                    // paused. The timer then restarts so its first check comes one
                                    // second later, and each later request follows a record reply.
                                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                                    _isReceive = false;
                                    _dataToSend = new byte[8] { 1, 3, 0, 4, 0, 1, 0, 0 };
                                    SendDataToSerial(_dataToSend, typeD);
                                    _timer.Change(1000, 1000);
                                }
                                else
                                {
                                    // With no records the transfer ends at once, and the request
                                    // returns to the handshake.
                                    _dataToSend = new byte[8] { 1, 3, 0, 1, 0x55, 0x77, 0, 0 };
                                    StatusMessage = Localization["save_num_0"];
                                    IsStart = false;
                                }
                                break;
                        }
                    }
                    else if (typeD == "2300")
                    {
                        // An ASCII reply has its outer brackets trimmed and is split on commas, so
                        // "[T,1.5,0.2,0.3,12.5,3,2]" gives T, 1.5, 0.2, 0.3, 12.5, 3, 2. The text
                        // of the request last sent decides how to read it.
                        string[] recv = Encoding.UTF8.GetString(data).Trim(new char[] { '[', ']' }).Split(',');
                        string req = Encoding.UTF8.GetString(_dataToSend);
                        switch (req)
                        {
                            case "[QUEST]":
                                // A handshake answer needs "2300" in field 0 and "09" in field 3.
                                // As with the binary panel, the first success picks the next
                                // request by tab.
                                if (recv[0] == "2300" && recv[3] == "09")
                                {
                                    _isReceive = true;
                                    // 判断是分界面的数据包并未联机成功
                                    if (!IsHandShake)
                                    {
                                        _timer.Change(Timeout.Infinite, Timeout.Infinite);
                                        StatusMessage = Localization["hand_success"];
                                        // 此时自动去请求上行数据，时间变长是因为有粘包的情况
                                        if (TabSelectIndex == 1)
                                        {
                                            // 主动发送握手包进行验证
                                            _dataToSend = Encoding.UTF8.GetBytes("[QUEST]");
                                            // 开启定时器下次发送数据
                                            _timer.Change(0, 1000);
                                        }
                                        else if (TabSelectIndex == 0)
                                        {
                                            // 灵敏度通刷新，根据数据包判断是否是下位机确认
                                            _dataToSend = Encoding.UTF8.GetBytes("[BTEST]");
                                            _timer.Change(0, 1000);
                                        }
                                    }
                                    IsHandShake = true;
                                }
                                break;
                            case "[BTEST]":
                                // Live reading fields: 1 value ("O" means over range), 2 Rc, 3 Rp,
                                // 4 distance, 5 unit index into units, 6 gear code for GetGear.
                                if (recv[0] == "T")
                                {
                                    _isReceive = true;
                                    StatusMessage = Localization["receive_normal"];

                                    // int.Parse throws on a type field that is not a number, and
                                    // units[type] throws for a type above 10. Both end in the
                                    // data_err status.
                                    int type = int.Parse(recv[5]);
                                    string gear = GetGear(recv[6]);

                                    double value = (recv[1] == "O") ? double.MaxValue : ParseValue(recv[1]);
                                    double rc = ParseValue(recv[2]);
                                    double rp = ParseValue(recv[3]);
                                    double distance = ParseValue(recv[4]);
                                    TestData = new TestDataModel
                                    {
                                        Unit = units[type],
                                        Dots = -1,
                                        Value = value,
                                        Rc = rc,
                                        Rp = rp,
                                        Gear = gear,
                                        Distance = distance,
                                        Options = new ObservableCollection<string>(),
                                        Type = type
                                    };
                                }
                                break;

                            case "[HDATA]":
                                if (recv[0] == "H")
                                {
                                    _isReceive = true;
                                    // The ASCII panel gives no count, so HistoryLen and the page
                                    // total grow with each record; e.g. the 21st record makes 2
                                    // pages.
                                    HistoryLen++;
                                    TotalPage = string.Format(Localization["total_page"], Math.Ceiling((float)HistoryLen / 20));
                                    TestHistoryDataModel testHistoryData = new TestHistoryDataModel();
                                    testHistoryData.No = (TabelDataContent.Count + 1).ToString();
                                    StatusMessage = string.Format(Localization["total_num"], HistoryLen) + string.Format(Localization["obtained_groups"], testHistoryData.No);
                                    // Uses the same fields as the live reading. The type picks the
                                    // column as in the binary case; "O" is shown as "OL" and other
                                    // values are printed as parsed, with no fixed decimals.
                                    int type = int.Parse(recv[5]);
                                    switch (type) {
                                        case 0x01:
                                        case 0x02:
                                            testHistoryData.R = (recv[1] == "O" ? "OL" : ParseValue(recv[1]).ToString()) + units[type];
                                            testHistoryData.Rc = ParseValue(recv[2]).ToString() + Localization["KOm"];
                                            testHistoryData.Rp = ParseValue(recv[3]).ToString() + Localization["KOm"];
                                            break;
                                        case 0x03:
                                        case 0x04:
                                            testHistoryData.Sr = (recv[1] == "O" ? "OL" : ParseValue(recv[1]).ToString()) + units[type];
                                            testHistoryData.Distance = ParseValue(recv[4]).ToString() + Localization["m_length"];
                                            testHistoryData.Rc = ParseValue(recv[2]).ToString() + Localization["KOm"];
                                            testHistoryData.Rp = ParseValue(recv[3]).ToString() + Localization["KOm"];
                                            break;
                                        case 0x05:      // 交流
                                            testHistoryData.V = (recv[1] == "O" ? "OL" : ParseValue(recv[1]).ToString()) + units[type];
                                            break;
                                        case 0x07:      // 交流
                                        case 0x08:
                                            testHistoryData.I = (recv[1] == "O" ? "OL" : ParseValue(recv[1]).ToString()) + units[type];
                                            break;
                                    }
                                    testHistoryData.Gear = GetGear(recv[6]);
                                    TabelDataContent.Add(testHistoryData);
                                    // After the record is stored, the timer fires at once.
                                    // T_SendData then only clears _isReceive, so the next record
                                    // must arrive within one period.
                                    if (TabelDataContent.Count <= 20)
                                        TabelData.Add(TabelDataContent[TabelDataContent.Count - 1]);
                                    // 继续请求数据索引
                                    _timer.Change(0, 1000);
                                }
                                else if (recv[0] == "O")    // 读取数据完毕
                                {
                                    // "O" ends the list. The transfer stops, and the immediate
                                    // tick sends the "[QUEST]" handshake again.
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
            }));
        }
        // 发送数据包
        private void SendDataToSerial(byte[] data, string type)
        {
            // Binary frames get their CRC in the last two bytes. The array is changed in place, so
            // _dataToSend itself carries the new CRC. ASCII commands go out unchanged, and any
            // other type sends nothing.
            if (type == "3200")     // 新面板
            {
                // 通用协议发送数据携带CRC校验
                byte[] crcdata = Power_Quality_Analyser.CRC16.AddCRC(data, 0);
                // The two trailing placeholder bytes of each 8-byte request are replaced by the
                // first two bytes AddCRC returns.
                data[data.Length - 2] = crcdata[0];
                data[data.Length - 1] = crcdata[1];

                _serialPortService.SendData(data);
            }
            else if (type == "2300")    // 老面板
            {
                _serialPortService.SendData(data);
            }
        }

        // 数值转换处理
        static double ParseValue(string s)
        {
            // "OL" maps to double.MaxValue, and text that is not a number maps to 0. Parsing uses
            // the invariant culture, so "12.5" reads the same under any UI language.
            if (s == "OL")
                return double.MaxValue;
            if (double.TryParse(s, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var v))
                return v;
            return 0;
        }
        // 挡位
        private string GetGear(string v)
        {
            // Codes 1 to 9 and A to E map to localized gear names; anything else gives
            // gear_unknow.
            string gear = string.Empty;
            switch (v)
            {
                case "1":
                    gear = Localization["gear_1"];
                    break;
                case "2":
                    gear = Localization["gear_2"];
                    break;
                case "3":
                    gear = Localization["gear_3"];
                    break;
                case "4":
                    gear = Localization["gear_4"];
                    break;
                case "5":
                    gear = Localization["gear_5"];
                    break;
                case "6":
                    gear = Localization["gear_6"];
                    break;
                case "7":
                    gear = Localization["gear_7"];
                    break;
                case "8":
                    gear = Localization["gear_8"];
                    break;
                case "9":
                    gear = Localization["gear_9"];
                    break;
                case "A":
                    gear = Localization["gear_A"];
                    break;
                case "B":
                    gear = Localization["gear_B"];
                    break;
                case "C":
                    gear = Localization["gear_C"];
                    break;
                case "D":
                    gear = Localization["gear_D"];
                    break;
                case "E":
                    gear = Localization["gear_E"];
                    break;
                default:
                    gear = Localization["gear_unknow"];
                    break;
            }
            return gear;
        }
        // 打开分类报错
        private void onPortError(ErrorData obj)
        {
            // The service reports errors as a localization key plus format arguments, and the text
            // is built in the current language.
            StatusMessage = string.Format(Localization[obj.Key], obj.Args);
        }
        // 界面切换回调函数
        private void OnSelectedTabChanged(int index)
        {
            // After a handshake, switching tabs swaps the polled request: tab 0 polls live
            // readings and tab 1 the handshake. _isReceive is set true so the first tick after the
            // switch is not counted as a timeout, and the 20 ms due time sends the new request
            // almost at once.
            if (IsHandShake)        // 仅在已连接的情况下生效
            {
                if (index == 0)     // 灵敏度调节界面
                {
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                    _isReceive = true;
                    if (typeD == "3200")
                    {
                        _dataToSend = new byte[8] { 1, 3, 0, 2, 0, 10, 0, 0 };
                    }
                    else if (typeD == "2300")
                    {
                        _dataToSend = Encoding.UTF8.GetBytes("[BTEST]");
                    }
                    _timer.Change(20, 1000);
                }
                else if (index == 1)
                {
                    _timer.Change(Timeout.Infinite, Timeout.Infinite);
                    _isReceive = true;
                    if (typeD == "3200")
                    {
                        _dataToSend = new byte[8] { 1, 3, 0, 1, 0x55, 0x77, 0, 0 };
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
            string param = parameter as string;
            // Parameter "about" shows the information box and "port" opens the port dialog; other
            // values are ignored.
            if (param == "about")
            {
                System.Windows.MessageBox.Show(Localization["app_title"] + "\r\n" + Localization["app_update_date"] + "2026/11/19\r\n" + Localization["for_help"], Localization["welcome"], System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            }
            else if (param == "port")
            {
                ShowSimpleDialog();
            }
        }
        static void OpenSavedFile(string filePath)
        {
            try
            {
                // Opens the saved file with the platform's default handler: shell execute on
                // Windows, xdg-open on Linux, open on macOS. Failures reach only the console.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    Process.Start(new ProcessStartInfo(filePath)
                    {
                        UseShellExecute = true
                    });
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    Process.Start("xdg-open", filePath);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    Process.Start("open", filePath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("打开文件失败: " + ex.Message);
            }
        }

        private void setRecordData(int pageNo)
        {
            var length = 20;
            // Shows one page of twenty from TabelDataContent and trims a short last page. E.g.
            // with 45 records on page 3, 60 > 45, so length is 45 - 40 = 5 and records 41 to 45
            // show. If fewer records are loaded than the page start, length is negative and the
            // page stays empty.
            if ((pageNo * 20) > TabelDataContent.Count)
            {
                length = TabelDataContent.Count - (pageNo - 1) * 20;
            }
            // Invoke runs the copy on the UI thread because TabelData is bound to the view; called
            // from the UI thread, it runs directly.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                TabelData.Clear();
                int offset = (pageNo - 1) * 20;
                for (int i = 0; i < length; i++)
                {
                    TabelData.Add(TabelDataContent[offset + i]);
                }
            });
        }
        public void Dispose()
        {
            // The timer is stopped before it is disposed. Unhooking the events stops the service
            // from calling back into this object.
            _timer?.Change(Timeout.Infinite, Timeout.Infinite);
            _timer?.Dispose();
            _timer = null;
            _dataToSend = null;
            _serialPortService.DataReceived -= OnDataReceived;
            _serialPortService.ErrorOccurred -= onPortError;
        }
        
        /// <summary>
        /// 保存历史记录到文件（使用MiniExcel库）
        /// </summary>
        private void SaveDataToFile()
        {
            // 使用SaveFileDialog保存Excel
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"history_{DateTime.Now:yyyyMMdd_HHmmss}",
                DefaultExt = ".xlsx",
                Filter = "Excel 文件 (*.xlsx)|*.xlsx|所有文件 (*.*)|*.*",
                FilterIndex = 1
            };

            // Nothing is written if the user cancels the dialog. After a successful write the user
            // may open the file, and any failure is shown in an error box.
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    BuildExcelFile(dialog.FileName);
                    if (System.Windows.MessageBox.Show(string.Format(Localization["save_url"], dialog.FileName), Localization["saved_successfully"], System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information) == System.Windows.MessageBoxResult.Yes)
                    {
                        OpenSavedFile(dialog.FileName);
                    }
                }
                catch (System.IO.IOException ex)
                {
                    System.Windows.MessageBox.Show(ex.Message,
                                   Localization["error"] ?? "Error",
                                   System.Windows.MessageBoxButton.OK,
                                   System.Windows.MessageBoxImage.Error);

                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message,
                                   Localization["error"] ?? "Error",
                                   System.Windows.MessageBoxButton.OK,
                                   System.Windows.MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// 辅助方法：构建Excel文件内容
        /// </summary>
        private void BuildExcelFile(string filePath)
        {
            // 导出时只保留需要的列
            var rows = TabelDataContent.Select(item => new HistoryExportRow
            {
                No = item.No ?? "",
                R = item.R ?? "",
                Sr = item.Sr ?? "",
                Distance = item.Distance ?? "",
                Rc = item.Rc ?? "",
                Rp = item.Rp ?? "",
                I = item.I ?? "",
                V = item.V ?? "",
                Gear = item.Gear ?? "",
            });

            // 导出不依赖自动筛选功能，因此关闭该选项。
            var configuration = new MiniExcelLibs.OpenXml.OpenXmlConfiguration { AutoFilter = false };

            // Writes a header row from the column attributes into a sheet named "Sheet1",
            // replacing any file of the same name.
            MiniExcelLibs.MiniExcel.SaveAs(filePath,
                                      rows,
                                      true,
                                      "Sheet1",
                                      MiniExcelLibs.ExcelType.UNKNOWN,
                                      configuration: configuration,
                                      overwriteFile: true); // 覆盖同名文件
        }

        /// <summary>
        /// Defines one export row per history record, with each header taken from its attribute.
        /// Null fields of a record are turned into empty strings before export.
        /// </summary>
        private sealed class HistoryExportRow
        {
            [MiniExcelLibs.Attributes.ExcelColumnName("NO.")] public string No { get; set; } = "";
            [MiniExcelLibs.Attributes.ExcelColumnName("R")] public string R { get; set; } = "";
            [MiniExcelLibs.Attributes.ExcelColumnName("ρ")] public string Sr { get; set; } = "";
            [MiniExcelLibs.Attributes.ExcelColumnName("ρLength")] public string Distance { get; set; } = "";
            [MiniExcelLibs.Attributes.ExcelColumnName("Rc")] public string Rc { get; set; } = "";
            [MiniExcelLibs.Attributes.ExcelColumnName("Rp")] public string Rp { get; set; } = "";
            [MiniExcelLibs.Attributes.ExcelColumnName("I")] public string I { get; set; } = "";
            [MiniExcelLibs.Attributes.ExcelColumnName("V")] public string V { get; set; } = "";
            /// <summary>
            /// The gear column is written with an empty header.
            /// </summary>
            [MiniExcelLibs.Attributes.ExcelColumnName("")] public string Gear { get; set; } = "";
        }
    }
}
