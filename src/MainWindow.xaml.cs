/*
 * Runs a WPF window that upgrades firmware on USB HID devices found by fixed VID/PID pairs, with a
 * second LibUsbDotNet path for a device reached through USB endpoints. LoadHidDevice enumerates
 * four PIDs and records the last match in _selectedDevice, mcu_device and the UI lists. A firmware
 * file is chosen either through a dialog or by name from FWConfig.ini, and a substring of that
 * name sets mcu_device_id and may send the device a 0xB1 packet. StartDn_Click picks
 * UpgradeFirmwareCH32 or UpgradeFirmwareGD32 by mcu_device and runs it on the thread pool. That
 * method streams the file in 60-byte chunks and reaches the UI only through Dispatcher.Invoke,
 * while a 2-second timer keeps rescanning and runs the whole sequence unattended once the INI file
 * exists.
 */
using LibUsbDotNet;
using LibUsbDotNet.DeviceNotify;
using LibUsbDotNet.Main;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;


namespace HIDFirmwareUpgrade
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Path of the firmware file to flash. The dialog handlers and openbin set it, and both
        /// upgrade methods read the file again from this path when they start.
        /// </summary>
        private string firmwareFilePath;
        /// <summary>
        /// Bytes of the firmware file. The selection handlers fill it, but each upgrade method
        /// replaces it with a fresh read of firmwareFilePath.
        /// </summary>
        private byte[] binData;


        public int packetCount = 0;
        /// <summary>
        /// HID device that the CH32 commands go to. LoadHidDevice, openbin, the button handlers,
        /// hidbyte65_send and UpgradeFirmwareCH32 all overwrite it, so whichever ran last decides
        /// the target.
        /// </summary>
        private HidLibrary.HidDevice _selectedDevice;

        private List<HidLibrary.HidDevice> _attachedDevices;


        /// <summary>
        /// Product and vendor IDs used only by the LibUsbDotNet (GD32) path through MyUsbFinder.
        /// The HID path uses its own literal PIDs 0xFE00 to 0xFE03.
        /// </summary>
        const int myPID = 0x028B;
        const int myVID = 0x28E9;
        /// <summary>
        /// FindAndOpenUSB sets this. LoadLibUsbDotNet and UpgradeFirmwareGD32 then use it to open
        /// endpoints.
        /// </summary>
        public static UsbDevice MyUsbDevice;      //自定义USB设备类
        public static IDeviceNotifier UsbDeviceNotifier;  //消息捕获类
        /// <summary>
        /// LoadLibUsbDotNet opens both endpoints and UpgradeFirmwareGD32 disposes them at its end,
        /// so LoadLibUsbDotNet must run again before another GD32 upgrade.
        /// </summary>
        public static UsbEndpointWriter writer;  //声明写终端
        public static UsbEndpointReader reader;  //声明读终端

        /// <summary>
        /// Matches on vendor and product ID only. FindAndOpenUSB and LoadLibUsbDotNet both locate
        /// the device through this shared finder.
        /// </summary>
        public static UsbDeviceFinder MyUsbFinder = new UsbDeviceFinder(myVID, myPID);   //vID,pID

        /// <summary>
        /// Created on the timer tick that first finds FWConfig.ini, then read once for the firmware
        /// file name.
        /// </summary>
        private IniFile iniFile;

        //USB设备检测
        private bool FindAndOpenUSB(int VID, int PID)
        {
            // Looks up the registry entry and opens the device through the same finder. Success
            // needs both lookups and a device that exposes IUsbDevice; the VID and PID arguments
            // play no part.
            UsbRegDeviceList AllDevices = UsbDevice.AllLibUsbDevices;

            UsbRegistry usbRegistry = AllDevices.Find(MyUsbFinder);
            MyUsbDevice = UsbDevice.OpenUsbDevice(MyUsbFinder);   //获取指定的USB设备

            // The cast gives null when the opened device does not implement IUsbDevice. In that
            // case the method returns false, but MyUsbDevice stays assigned.
            IUsbDevice wholeUsbDevice = MyUsbDevice as IUsbDevice;   //进行转换当前的myUsbDevice转换为USB设备类型

            if (usbRegistry == null || wholeUsbDevice == null)
            {
                return false;
            }
           
            // Configuration 1 must be selected and interface 0 claimed before LoadLibUsbDotNet
            // opens endpoints on the device.
            wholeUsbDevice.SetConfiguration(1);
            wholeUsbDevice.ClaimInterface(0);
            return true;
        }

        /// <summary>
        /// Selects the upgrade routine in StartDn_Click: only "CH32-0" and "GD32-0" start anything.
        /// LoadHidDevice clears it on every scan and sets it to "CH32-1" for a PID FE00 match,
        /// which starts nothing.
        /// </summary>
        private string mcu_device = "";
        private string ChipType = "";
        /// <summary>
        /// Set from the firmware file name ("RXU", "TXM", "RXM", "TXL", "TXR" or empty).
        /// UpgradeFirmwareCH32 uses it to choose the target PID and the device number byte.
        /// </summary>
        private string mcu_device_id = "";
        private string vid = "";
        private string pid = "";

        private int thisTimeTXLen = 0;   //每一帧要传输的长度
        private byte[] TxBuff = null;    //存储每一帧要发送的数据
        public string HID_Dir0 = "";

        /// <summary>
        /// Index of the last chunk sent. Each upgrade method assigns it through the dispatcher and
        /// divides it by the full chunk count to get the progress percentage.
        /// </summary>
        public Int32 progressbar = 0;

        /// <summary>
        /// Thin wrapper over the Win32 private-profile API for one INI file. Pass an absolute path,
        /// because the API treats relative names differently.
        /// </summary>
        public class IniFile
        {
            public string path;  //声明一个字符路径

            /// <summary>
            /// Win32 writes the value under [section] key=value, creating the file or section if
            /// needed.
            /// </summary>
            [DllImport("kernel32", EntryPoint = "WritePrivateProfileString")]
            //  INI文件的写入操作(节点名，键名，值)
            private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

            /// <summary>
            /// Win32 copies at most size-1 characters into retVal, ending with a null, and uses def
            /// when the key is missing.
            /// </summary>
            [DllImport("kernel32", EntryPoint = "GetPrivateProfileString")]
            //  INI读取指定值(节点名，键名，路径(绝对路径))
            private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

            public IniFile(string iniPath)    //声明的字符名赋给当前函数
            {
                path = iniPath;
            }


            //写INI文件
            public void WriteValue(string section, string key, string value)
            {
                WritePrivateProfileString(section, key, value, path);//节点名，键名，值，路径（绝对路径）
            }


            /// <summary>
            /// Returns "" when the section, key or file is missing, because the default passed is
            /// "". Values longer than 254 characters come back cut to 254 characters.
            /// </summary>
            public string ReadValue(string section, string key)     //(节点名，键名)
            {
                StringBuilder sb = new StringBuilder(255);

                GetPrivateProfileString(section, key, "", sb, 255, path); //(节点名，键名，默认值，缓冲区，缓冲区长度，绝对路径)
                return sb.ToString();
            }
        }

        // 固件配置文件绝对路径
        private string FWConfigPath = AppDomain.CurrentDomain.BaseDirectory + @"\" + "FWConfig.ini";
        /// <summary>
        /// Section and key that OnTimerTick reads from FWConfig.ini to get the firmware file name.
        /// The name is taken relative to the application directory.
        /// </summary>
        private string FW_section = "V208";
        private string FW_info_key = "FW";
        private string binname = "";
        // 固件汇编指令
        private byte CMD_IAP_DEVICE = 0x90;// 芯片类型
        private byte CMD_IAP_PROM = 0x80;  // 烧录指令
        private byte CMD_IAP_ERASE = 0x81; // 擦除操作
        private byte CMD_IAP_VERIFY = 0x82;// 校验操作
        private byte CMD_IAP_END = 0x83;   // 结束操作

        private delegate void AppendNotifyDelegate(DeviceNotifyEventArgs e);
        private delegate void SetTextCallback(byte[] text);

        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so OnTimerTick's Dispatcher.Invoke calls
        /// run inline and its Thread.Sleep freezes the window.
        /// </summary>
        private DispatcherTimer timer = new DispatcherTimer();

        /// <summary>
        /// Watches WMI device-change events. StartMonitoringUsbDevices configures and starts it,
        /// and Window_Closed stops it.
        /// </summary>
        private ManagementEventWatcher watcher = new ManagementEventWatcher();

        /// <summary>
        /// Scans for HID devices once, then ticks every 2 s to rescan and to look for FWConfig.ini.
        /// The start button stays disabled until a firmware file is chosen.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
           
            _attachedDevices = new List<HidLibrary.HidDevice>();
            // This first scan fills the device and chip lists before the first tick, which comes 2
            // s later.
            LoadHidDevice();

            timer.Interval = TimeSpan.FromSeconds(2);  //handle the time tick：定时器事件处理程序。
            //用于注册定时器事件处理程序
            timer.Tick += new EventHandler(OnTimerTick);
            timer.Start();//开始定时器
            // Disabled until openbin or a file dialog finds a usable device for the chosen file.
            StartDn.IsEnabled = false;
        }

        /// <summary>
        /// The sender must be a Window, or the cast throws. The method locks the size and switches
        /// the window to Maximized and back to Normal.
        /// </summary>
        private void disableResizing(object sender, EventArgs e)
        {
            var window = (Window)sender;
            window.ResizeMode = ResizeMode.NoResize;
            window.WindowState = WindowState.Maximized;
            window.WindowState = WindowState.Normal;
        }
        //==================================================DispatcherTimer定时器===========================================================//

        //每2S的定时器event事件处理程序
        private void OnTimerTick(object sender, EventArgs e)
        {
            //开始监控USB设备
            StartMonitoringUsbDevices();
            // Every tick rescans the HID devices, which clears and refills the result text and
            // both lists, so log text written between ticks is lost.
            LoadHidDevice();
            // The INI file's presence switches to unattended mode. After this the timer stops, so
            // the automatic upgrade runs at most once.
            if (File.Exists(FWConfigPath))
            {
                timer.Stop();
                // The same log file that UpgradeFirmwareCH32 writes on success. Deleting it first
                // means the file only exists after a run that finishes.
                string txtFinish = @"C:\TEST\log\XBOX.log";
                if (File.Exists(txtFinish))
                {
                    File.Delete(txtFinish);
                }
                iniFile = new IniFile(FWConfigPath);
                // A missing key gives "", and openbin then treats the name as an unknown firmware
                // file and leaves the start button disabled.
                binname = iniFile.ReadValue(FW_section, FW_info_key);
                this.Dispatcher.Invoke(new Func<string>(() => tx_hid_device0_CodeFile.Text = binname));  //委托
              
                //打开读取的固件
                this.Dispatcher.Invoke(new Action(() => openbin()));
                // Waits 1 s on the UI thread after openbin, then raises the start button's Click
                // event as if the user had clicked it. The handler's choice still depends on
                // mcu_device as LoadHidDevice last set it.
                System.Threading.Thread.Sleep(1000);//暂停1s

                //开始升级按键
                this.Dispatcher.Invoke(new Action(() => StartDn.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent))));

            }

        }
        //==================================================WMI消息监控===========================================================//
        //watcher类  用来监控USB设备的插拔事件

        /// <summary>
        /// 开启USB设备监控的功能
        /// </summary>
        private void StartMonitoringUsbDevices()
        {
            // In Win32_DeviceChangeEvent, EventType 2 is device arrival and 3 is device removal,
            // so only plug and unplug events are delivered.
            WqlEventQuery query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3");
            // Removing the handler before adding it keeps exactly one subscription, even though
            // this method runs on every timer tick.
            watcher.EventArrived -= new EventArrivedEventHandler(DeviceChangeEventArrived);
            watcher.EventArrived += new EventArrivedEventHandler(DeviceChangeEventArrived);
            watcher.Query = query;
            watcher.Start();
        }

       
        /// <summary>
        /// WMI raises this on a background thread, so UI access goes through Dispatcher.Invoke. The
        /// empty catch absorbs the NullReferenceException thrown when no device has been selected
        /// yet.
        /// </summary>
        private void DeviceChangeEventArrived(object sender, EventArrivedEventArgs e)
        {

            // Clears the chip combo text on every plug or unplug event, whether or not the
            // selected device changed.
            this.Dispatcher.Invoke(new Action(() => IDC_ChipType.Text = ""));

            try
            {
                // Rescans only when the device last selected has disconnected. A newly plugged
                // device with the old one still present does not trigger a rescan here.
                if (!_selectedDevice.IsConnected)
                {
                    LoadHidDevice();
                    // Adds a fixed marker line to the result text after each rescan started by a
                    // disconnect.
                    this.Dispatcher.Invoke(new Func<string>(() => tb_ResultShow.Text +="11 \n"));
                }
            }
            catch
            {
            }
        }
        //==================================================加载HID设备===========================================================//

        public void LoadLibUsbDotNet()
        {
            // Writes straight to tb_ResultShow and IDC_DeviceList, so it must run on the UI
            // thread. The result text gets the match count, then a connected or not-connected
            // message.
            UsbDeviceNotifier = DeviceNotifier.OpenDeviceNotifier();  //打开设备通知类

            UsbRegDeviceList allDevices = UsbDevice.AllDevices.FindAll(MyUsbFinder);  //找到定义时候的VID和PID的设备   

            // With no matching device, or when FindAndOpenUSB fails, the method returns before
            // opening endpoints, so writer and reader keep their old values and mcu_device is not
            // set to "GD32-0".
            if (allDevices.Count != 0)      //所有设备数量
            {
                tb_ResultShow.Text += allDevices.Count.ToString();
                if (FindAndOpenUSB(myVID, myPID))
                {
                    tb_ResultShow.Text += "USB已连接";
                }
                else
                {
                    tb_ResultShow.Text += "USB未连接";
                    return;
                }
            }
            else
            {
                tb_ResultShow.Text += ("USB未连接");
                return;
            }

            // Both endpoints are Ep01. The reader uses a 64-byte buffer, the same size as the
            // 64-byte GD32 packets (4 header + 60 data).
            writer = MyUsbDevice.OpenEndpointWriter(WriteEndpointID.Ep01, EndpointType.Control);
            reader = MyUsbDevice.OpenEndpointReader(ReadEndpointID.Ep01, 64, EndpointType.Interrupt);  //定义读写端口
            IDC_DeviceList.SelectedIndex = 0;     //DeviceList框默认显示列表中的第一个设备

            // Marks the GD32 path for StartDn_Click. The next LoadHidDevice call, for example on
            // the next timer tick, clears it again.
            mcu_device = "GD32-0";
        }

        /// <summary>
        /// Rebuilds the UI lists and selection from scratch by enumerating PIDs FE00, FE01, FE02
        /// and FE03 in that order. Each match overwrites _selectedDevice, HID_Dir0, mcu_device, vid
        /// and pid, so when several are present the last PID found wins, while the list items build
        /// up across matches. Every UI call goes through Dispatcher.Invoke so the method works from
        /// any thread; the empty catch means an enumeration failure leaves the lists empty.
        /// </summary>
        public void LoadHidDevice()
        {
            // _attachedDevices is cleared here, but this method adds nothing to it.
            this._attachedDevices.Clear();
     
            this.Dispatcher.Invoke(new Action(() => tb_ResultShow.Clear()));
            this.Dispatcher.Invoke(new Action(() => IDC_ChipType.Items.Clear()));
            this.Dispatcher.Invoke(new Action(() => IDC_DeviceList.Items.Clear()));
            // Reset first so that, when no device matches, StartDn_Click finds neither "CH32-0"
            // nor "GD32-0" and does nothing. ChipType is not reset.
            mcu_device = "";
            vid = "";
            pid = "";

            try
            {
                #region 

                // Devices are filtered by the IDs passed to Enumerate and then by a substring of
                // the device path. The "mi_02" part picks interface 2 of a composite device, so
                // other interfaces with the same PID are skipped.
                foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE00, 0x0100).ToList())
                {
                   
                    // The path check is case-sensitive Contains against lowercase text, so it
                    // depends on the lowercase form of the device path.
                    if (device.DevicePath.Contains("vid_1a86&pid_fe00&mi_02"))
                    {
                        this.Dispatcher.Invoke(new Func<object>(() => IDC_DeviceList.DataContext = device));
                        HID_Dir0 = device.DevicePath;
                        _selectedDevice = device;

                        this.Dispatcher.Invoke(new Func<int>(() => IDC_ChipType.Items.Add("Receiver 1 Gamepad Mode")));
                        this.Dispatcher.Invoke(new Func<int>(() => IDC_ChipType.SelectedIndex = 0));

                        this.Dispatcher.Invoke(new Func<int>(() => IDC_DeviceList.Items.Add(device.DevicePath ?? "")));
                        this.Dispatcher.Invoke(new Func<int>(() => IDC_DeviceList.SelectedIndex = 0));

                        // FE00 is the only PID that maps to "CH32-1", which StartDn_Click ignores.
                        // From this mode the device is first sent the 0xB1 packet by openbin, a
                        // file dialog or GOTOBOOT.
                        mcu_device = "CH32-1";
                        ChipType = "CH32";
                        vid = "1A86";
                        pid = "FE00";
                    }
                }

                // FE01 has no interface filter: any path containing the VID/PID text matches.
                foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE01, 0x0100).ToList())
                {
                    if (device.DevicePath.Contains("vid_1a86&pid_fe01"))
                    {
                        this.Dispatcher.Invoke(new Func<object>(() => IDC_DeviceList.DataContext = device));
                        HID_Dir0 = device.DevicePath;
                        _selectedDevice = device;

                        this.Dispatcher.Invoke(new Func<int>(() => IDC_ChipType.Items.Add("Receiver 1 FW Mode")));
                        this.Dispatcher.Invoke(new Func<int>(() => IDC_ChipType.SelectedIndex = 0));

                        this.Dispatcher.Invoke(new Func<int>(() => IDC_DeviceList.Items.Add(device.DevicePath ?? "")));
                        this.Dispatcher.Invoke(new Func<int>(() => IDC_DeviceList.SelectedIndex = 0));

                        mcu_device = "CH32-0";
                        ChipType = "CH32";
                        vid = "1A86";
                        pid = "FE01";
                    }
                }


                // For FE02 and FE03 the handler also toggles the GOTOAPP and GOTOBOOT buttons. For
                // FE00 and FE01 it leaves their visibility as it was.
                foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE02, 0x0100).ToList())
                {

                    if (device.DevicePath.Contains("vid_1a86&pid_fe02&mi_02"))
                    {
                        this.Dispatcher.Invoke(new Func<object>(() => IDC_DeviceList.DataContext = device));
                        HID_Dir0 = device.DevicePath;
                        _selectedDevice = device;
                       
                        // In FE02 ("Gamepad Mode") only GOTOBOOT is offered; in FE03 ("FW Mode")
                        // only GOTOAPP.
                        this.Dispatcher.Invoke(new Func<Visibility>(() => GOTOAPP.Visibility = Visibility.Collapsed));
                        this.Dispatcher.Invoke(new Func<Visibility>(() => GOTOBOOT.Visibility = Visibility.Visible));

                        this.Dispatcher.Invoke(new Func<int>(() => IDC_ChipType.Items.Add("Receiver 2 Gamepad Mode")));
                        this.Dispatcher.Invoke(new Func<int>(() => IDC_ChipType.SelectedIndex = 0));

                        this.Dispatcher.Invoke(new Func<int>(() => IDC_DeviceList.Items.Add(device.DevicePath ?? "")));
                        this.Dispatcher.Invoke(new Func<int>(() => IDC_DeviceList.SelectedIndex = 0));

                        mcu_device = "CH32-0";
                        ChipType = "CH32";
                        vid = "1A86";
                        pid = "FE02";
                    }
                }

                // Last of the four scans, so when FE03 is present its values win over any earlier
                // match.
                foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE03, 0x0100).ToList())
                {
                    
                    if (device.DevicePath.Contains("vid_1a86&pid_fe03"))
                    {
                        this.Dispatcher.Invoke(new Func<object>(() => IDC_DeviceList.DataContext = device));
                        HID_Dir0 = device.DevicePath;
                        _selectedDevice = device;

                        this.Dispatcher.Invoke(new Func<Visibility>(() => GOTOAPP.Visibility = Visibility.Visible));
                        this.Dispatcher.Invoke(new Func<Visibility>(() => GOTOBOOT.Visibility = Visibility.Collapsed));


                        this.Dispatcher.Invoke(new Func<int>(() => IDC_ChipType.Items.Add("Receiver 2 FW Mode")));
                        this.Dispatcher.Invoke(new Func<int>(() => IDC_ChipType.SelectedIndex = 0));

                        this.Dispatcher.Invoke(new Func<int>(() => IDC_DeviceList.Items.Add(device.DevicePath ?? "")));
                        this.Dispatcher.Invoke(new Func<int>(() => IDC_DeviceList.SelectedIndex = 0));

                        mcu_device = "CH32-0";
                        ChipType = "CH32";
                        vid = "1A86";
                        pid = "FE03";
                    }
                }

                #endregion
            }
            catch
            { }
        }
        //文件选择按键事件
        private void OpenFirmwareButton_Click(object sender, RoutedEventArgs e)
        {
            // Shows a hex dump of the chosen .bin file in the result box. It does not fill binData
            // or set mcu_device_id, so it does not enable an upgrade.
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "固件文件 (*.bin)|*.bin";//可选择.bin文件
            if (openFileDialog.ShowDialog() == true)
            {
                firmwareFilePath = openFileDialog.FileName;
                int iSize;
                int iLine = 0;
                int iCnt = 0;  //计数


                byte[] byTemp = new byte[] { };
                FileStream fs = new FileStream(openFileDialog.FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);  //以只读方式打开
                BinaryReader MyBin = new BinaryReader(fs);
                iSize = (int)fs.Length;   // 文件数据长度
                StringBuilder sb = new StringBuilder();
                byTemp = MyBin.ReadBytes(iSize);     //从bin文件中读取Size个字节存储在数组中。

                // Groups bytes 16 per line. For a 20-byte file the output is "00000000  " followed
                // by 16 bytes, then a new line "00000001  " followed by 4 bytes; the prefix counts
                // lines, not byte offsets.
                foreach (byte b in byTemp)
                {
                    if (iCnt % 16 == 0)
                    {
                        iCnt = 0;
                        if (iLine > 0)
                            sb.Append("\r\n");
                        sb.Append((iLine.ToString("x8") + "  "));
                        iLine++;
                    }
                    sb.Append((b.ToString("X2") + " "));
                    if (iCnt == 8)
                        sb.Append("");
                    iCnt++;
                }
                // Replaces the whole result text, so earlier log lines are gone.
                tb_ResultShow.Text = sb.ToString();
                // Closing the BinaryReader also closes the FileStream it wraps.
                MyBin.Close();          //释放资源
            }
        }

        //超时读取数据
        private async Task ReadDataWithTimeout(CancellationToken token)
        {
            // Cancelling during the wait makes Task.Delay throw TaskCanceledException out of this
            // method, so the timeout line is appended only when the full 5 s pass without
            // cancellation.
            await Task.Delay(5000, token);
            if (!token.IsCancellationRequested)
            {
                this.Dispatcher.Invoke(new Func<string>(() => tb_ResultShow.Text += "读取超时\n"));   //写入log
            }
        }


        /// <summary>
        /// ///////////// OTA升级函数，每个器件单独处理
        /// </summary>
        public void UpgradeFirmwareCH32()
        {

            // Runs on a thread pool thread from StartDn_Click, so every UI read or write goes
            // through the dispatcher. The sequence is: a device packet (0x90), an erase packet
            // (0x81), one 0x80 packet per 60-byte chunk, and an end packet (0x83). Each packet is
            // a 65-byte-or-shorter HID report whose byte 0 is the report ID 0.
            this.Dispatcher.Invoke(new Func<bool>(() => StartDn.IsEnabled = false));
            
            byte i_devicenum = 0;
            byte[] sendBuf1; 
            byte[] data;

            // The device number chosen here goes into the device, erase and end packets. For RXU,
            // TXM and RXM it is the same value openbin puts in byte 3 of its 0xB1 packet, except
            // that TXM falls back to 1 when only PID FE00 is present.
            if (mcu_device_id == "RXU")
            {
                i_devicenum = 0X00;
                foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE01, 0x0100).ToList())
                {
                    if (device.DevicePath.Contains("vid_1a86&pid_fe01"))
                    {
                        HID_Dir0 = device.DevicePath;
                        _selectedDevice = device;
                        i_devicenum = 1;
                    }
                }
                // If no matching device is present the method returns with the start button still
                // disabled and nothing sent.
                if (i_devicenum == 0)
                { return; }
            }
            else if (mcu_device_id == "TXM")
            {
                // TXM prefers PID FE02 interface 2 (number 2) and only looks for PID FE00
                // interface 2 (number 1) if FE02 is absent.
                i_devicenum = 0x00;
                foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE02, 0x0100).ToList())
                {
                    if (device.DevicePath.Contains("vid_1a86&pid_fe02&mi_02"))
                    {
                        HID_Dir0 = device.DevicePath;
                        _selectedDevice = device;
                        i_devicenum = 0x2;
                    }
                }
                if (i_devicenum == 0)
                {
                    foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE00, 0x0100).ToList())
                    {
                        if (device.DevicePath.Contains("vid_1a86&pid_fe00&mi_02"))
                        {
                            HID_Dir0 = device.DevicePath;
                            _selectedDevice = device;
                            i_devicenum = 0x01;
                        }
                    }
                }
                if (i_devicenum == 0)
                { return; }
            }
            else if (mcu_device_id == "TXL")
            {
                // TXL and TXR do no device search, so the packets go to whatever _selectedDevice
                // already holds.
                i_devicenum = 0x03;
            }
            else if (mcu_device_id == "TXR")
            {
                i_devicenum = 0x04;
            }
            else if (mcu_device_id == "RXM")
            {
                i_devicenum = 0X00;
                foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE03, 0x0100).ToList())
                {
                    if (device.DevicePath.Contains("vid_1a86&pid_fe03"))
                    {
                        HID_Dir0 = device.DevicePath;
                        _selectedDevice = device;
                        i_devicenum = 0x05;
                    }
                }
                if (i_devicenum == 0)
                { return; }
            }
            else 
            {
                // An empty or unknown mcu_device_id returns here, again leaving the start button
                // disabled.
                return; 
            }
            

            // hidbyte65_send closes and disposes the device it used, but for RXU, TXM and RXM the
            // enumeration above assigns a fresh device object before this open.
            this._selectedDevice.OpenDevice();

            // Byte 0 stays 0 as the report ID, and the 65-byte length is byte 0 plus a 64-byte
            // report. Bytes 1 to 5 are the 0x90 command, three fixed bytes, and the device number.
            sendBuf1 = new byte[65]; 
            sendBuf1[1] = CMD_IAP_DEVICE;        //识别码
            sendBuf1[2] = 6; 
            sendBuf1[3] = 1;
            sendBuf1[4] = 0x01;
            sendBuf1[5] = i_devicenum;
            this._selectedDevice.Write(sendBuf1);
            System.Threading.Thread.Sleep(2);

            data = new byte[64];   //用于接收芯片返回的数据

            // The reply is read only when the cb_read box is ticked. Without it the packets are
            // sent back to back with only short sleeps.
            if (this.Dispatcher.Invoke(new Func<bool>(() => cb_read.IsChecked == true)))
            {
                data = new byte[64];   //用于接收芯片返回的数据
                try
                {
                    // This loop body runs once: the t = true set inside is replaced by the t =
                    // false step, so exactly one Read with a 1000 ms timeout happens. A read
                    // failure is ignored by the empty catch.
                    for (bool t = true; t; t = false)
                    {
                        System.Threading.Thread.Sleep(1);
                        data = _selectedDevice.Read(1000).Data;
                        if (data[2] == 1)
                        {
                            t = true;
                        }
                    }
                }
                catch
                {
                }
            }
            byte[] usbwriteBuf;
            byte[] usbreadBuf;

            usbreadBuf = new byte[64];
            //报文需要增加报文头0
            usbwriteBuf = new byte[65];
            // Erase packet: command 0x81, byte 2 = 3, and the device number. It is sent before any
            // data so that the 0x80 chunks follow it.
            usbwriteBuf[1] = CMD_IAP_ERASE;
            usbwriteBuf[2] = 3;
            usbwriteBuf[3] = i_devicenum;

            this._selectedDevice.Write(usbwriteBuf);
            System.Threading.Thread.Sleep(2);

            if (this.Dispatcher.Invoke(new Func<bool>(() => cb_read.IsChecked == true)))
            {
                usbreadBuf = new byte[64];   //用于接收芯片返回的数据
                try
                {
                    for (bool t = true; t; t = false)
                    {
                        System.Threading.Thread.Sleep(1);
                        usbreadBuf = _selectedDevice.Read(1000).Data;
                        if (usbreadBuf[2] == 1)
                        {
                            t = true;
                        }
                    }
                }
                catch
                {
                }
            }

            // Reads the file again here, so the bytes sent are the file's contents now, not what
            // was read when it was selected.
            binData = System.IO.File.ReadAllBytes(firmwareFilePath);

            // Splits the file into whole 60-byte chunks plus a remainder. For example, 1000 bytes
            // give iCnt = 16 chunks (960 bytes) and iResidue = 40, sent as a seventeenth, shorter
            // packet.
            int iCnt = binData.Length / (60);//数据包总数，每帧60
            int iResidue = binData.Length % (60);  //固件升级的余（如果大于0，多一帧传送。）

            //从第0字节发数据
            int i = 0;
            // The 5-byte header is the report ID (0), command, payload length and a little-endian
            // 16-bit byte offset. With the 60-byte payload each full packet is 65 bytes.
            byte[] sendBuf = new byte[5];
            byte[] sendBuf0 = new byte[60];
            for (i = 0; i < iCnt; i++)
            {
                Array.Copy(binData, (60 * i), sendBuf0, 0, (60));
                //报文需要增加报文头0
                sendBuf[1] = CMD_IAP_PROM;      //烧录
                // The offset is 60 × i split into low and high bytes. For i = 5 the offset is 300
                // = 0x012C, so byte 3 = 0x2C and byte 4 = 0x01. Offsets above 0xFFFF keep only
                // their low 16 bits.
                sendBuf[2] = (byte)(sendBuf0.Length);//60
                sendBuf[3] = (byte)((60 * i) & 0xFF);
                sendBuf[4] = (byte)((60 * i) >> 8);

                // A new array for each packet joins the header and the chunk, so each Write gets
                // its own buffer.
                byte[] sendBuf11 = new byte[sendBuf.Length + sendBuf0.Length];
                Array.Copy(sendBuf, sendBuf11, sendBuf.Length);
                //将sendBuf0添加到sendBuf后面
                Array.Copy(sendBuf0, 0, sendBuf11, sendBuf.Length, sendBuf0.Length);

                // Without cb_read ticked nothing paces the chunks apart from the dispatcher round
                // trips for the checkbox and the progress bar.
                _selectedDevice.Write(sendBuf11);

                //是否需要反馈
                if (this.Dispatcher.Invoke(new Func<bool>(() => cb_read.IsChecked == true)))
                {
                    byte[] dataout = new byte[64];   //用于接收芯片返回的数据
                    try
                    {
                        System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                        sw.Start();
                        // Loops until the reply's byte 2 is 0x01. The loop step never clears t, so
                        // only break, return or an exception ends it. Each poll reads with a 1 ms
                        // timeout and waits 5 ms before and 100 ms after.
                        for (bool t = true; t; t = true)
                        {
                            System.Threading.Thread.Sleep(5);
                            dataout = _selectedDevice.Read(1).Data;

                            if (dataout[2] == 0x01)
                            {
                                t = false;
                                break;
                            }
                            // After 2 s without 0x01 the packet is written once more and the whole
                            // upgrade returns. No end packet is sent, the device is left open and
                            // the start button stays disabled.
                            if (sw.ElapsedMilliseconds > 2000)
                            {
                                _selectedDevice.Write(sendBuf11);
                                return;
                            }
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                //文件有需要升级的数据
                this.Dispatcher.Invoke(new Func<int>(() => progressbar = i));

                // progressbar holds the last chunk index, so the bar tops out below 100 during the
                // loop. With iCnt = 10 the last full chunk shows 9/10 = 90 %.
                double progress = (double)progressbar / iCnt * 100;
                this.Dispatcher.Invoke(new Func<double>(() => UpgradeProgressBar.Value = progress));

            }
            // After the loop i equals iCnt, so the remainder packet's offset is 60 × iCnt, right
            // after the last full chunk. With 1000 bytes that is 960 = 0x03C0 (bytes 0xC0, 0x03).
            if (iResidue > 0)
            {
                // The remainder packet is 5 + iResidue bytes long, shorter than the 65-byte full
                // packets, and byte 2 carries iResidue.
                sendBuf0 = new byte[iResidue];
                Array.Copy(binData, iCnt * 60, sendBuf0, 0, (iResidue));
              
                sendBuf[1] = CMD_IAP_PROM;      //烧录
                sendBuf[2] = (byte)(sendBuf0.Length);//余下的字节
                sendBuf[3] = (byte)((60 * i) & 0xFF);
                sendBuf[4] = (byte)((60 * i) >> 8);
                byte[] sendBuf12 = new byte[sendBuf.Length + sendBuf0.Length];
                Array.Copy(sendBuf, sendBuf12, sendBuf.Length);
                //将sendBuf0添加到sendBuf后面
                Array.Copy(sendBuf0, 0, sendBuf12, sendBuf.Length, sendBuf0.Length);

                //通过USB发送
                _selectedDevice.Write(sendBuf12);

                if (this.Dispatcher.Invoke(new Func<bool>(() => cb_read.IsChecked == true)))
                {
                    byte[] dataout = new byte[64];   //用于接收芯片返回的数据
                    try
                    {
                        System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                        sw.Start();
                        for (bool t = true; t; t = true)
                        {
                            System.Threading.Thread.Sleep(10);
                            dataout = _selectedDevice.Read(1).Data;
                            if (dataout[2] == 0x01)
                            {
                                t = false;
                                break;
                            }
                            // Unlike the full-chunk wait, status 0x02 or 0x03 here ends the
                            // upgrade at once, without an end packet and without closing the
                            // device.
                            if (dataout[2] == 0x02)
                            {
                                return;
                            }
                            if (dataout[2] == 0x3)
                            {
                                return;
                            }
                            if (sw.ElapsedMilliseconds > 2000)
                            {
                                _selectedDevice.Write(sendBuf12);

                                return;
                            }
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // i is iCnt here, so the bar reaches exactly 100 % once the remainder has been
                // sent.
                this.Dispatcher.Invoke(new Func<int>(() => progressbar = i));

                double progress = (double)progressbar / iCnt * 100;
                this.Dispatcher.Invoke(new Func<double>(() => UpgradeProgressBar.Value = progress));

            }
            // CMD:0X83 结束升级
            byte[] CMD_ISP_END = new byte[65];
            // End packet: command 0x83, byte 2 = 0x02, and the device number. GOTOAPP_Click sends
            // the same first bytes without the device number.
            CMD_ISP_END[1] = CMD_IAP_END;
            CMD_ISP_END[2] = 0x2;

            CMD_ISP_END[3] = i_devicenum;
            _selectedDevice.Write(CMD_ISP_END);
            _selectedDevice.CloseDevice();

            // Every branch below exits the process. The file checks only decide whether the
            // success line is logged for the external test setup and whether an OK box is shown
            // first.
            if (File.Exists(@"C:\TEST\MDOSSC\OA3Flush.exe"))
            {
                string txtFinish = @"C:\TEST\log\XBOX.log";
                // This is the log file OnTimerTick deletes before an automatic run. Creating it
                // here marks a completed upgrade. The local named writer hides the static endpoint
                // field of the same name.
                using (StreamWriter writer = new StreamWriter(txtFinish))
                {
                    writer.WriteLine("V208 APP 升级OK!");
                }
                this.Dispatcher.Invoke(new Func<bool>(() => StartDn.IsEnabled = true));
                // Environment.Exit ends the whole process from this worker thread, so code after
                // StartDn_Click never sees the task finish.
                Environment.Exit(0);    //直接退出，避免多次打包提醒
            }
            else if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "FWConfig.ini"))
            {
                // MessageBox.Show is called from the worker thread. It blocks until dismissed, and
                // the process exits afterwards.
                this.Dispatcher.Invoke(new Func<bool>(() => StartDn.IsEnabled = true));
                MessageBox.Show("OK");
                Environment.Exit(0);    //直接退出，避免多次打包提醒
            }
            else
            {
                this.Dispatcher.Invoke(new Func<bool>(() => StartDn.IsEnabled = true));
                MessageBox.Show("OK");
                Environment.Exit(0);    //直接退出，避免多次打包提醒
            }
        }

        /// <summary>
        /// Needs LoadLibUsbDotNet to have opened MyUsbDevice and the static writer and reader
        /// first. It sends a start packet through a new Ep01 writer, then 64-byte chunk packets and
        /// a 64-byte end packet through the static writer, and disposes both static endpoints at
        /// the end. These packets have no report ID byte: the command is byte 0.
        /// </summary>
        public void UpgradeFirmwareGD32()
        {
            byte[] DownloadBuf;
            UsbEndpointWriter writer0;     //声明写端口

            //进入BootRom
            DownloadBuf = new byte[60];
            // The 60-byte start packet has 0x01 in bytes 0 and 1 and zeros after that.
            DownloadBuf[0] = 0x01;
            DownloadBuf[1] = 0x01; //BootRom运行升级模式进入

            try
            {
                // Errors from this first write, including a null MyUsbDevice, are only appended to
                // the log. The chunk transfer below goes ahead anyway.
                writer0 = MyUsbDevice.OpenEndpointWriter(WriteEndpointID.Ep01);
                int count = 0;

                //向USB端口写入期待写入的数据
                ErrorCode ecBulk = writer0.Write(DownloadBuf, 2000, out count);

                if (ecBulk != ErrorCode.Ok)
                {
                    this.Dispatcher.Invoke(new Func<string>(() => tb_ResultShow.Text += "Error sending data to device: {0}" +
                                UsbDevice.LastErrorString));
                }

            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(new Func<string>(() => tb_ResultShow.Text += "Error sending data to " + ex.Message));
            }

            // Read again from firmwareFilePath, with the same 60-byte split as the CH32 path: 1000
            // bytes give 16 full chunks and a 40-byte remainder.
            binData = System.IO.File.ReadAllBytes(firmwareFilePath);

            int iCnt = binData.Length / (60);//数据包总数，每帧60
            int iResidue = binData.Length % (60);  //固件升级的余（如果大于0，多一帧传送。）

            //从第0字节发数据
            int i = 0;
            // The 4-byte header is command, length, and a little-endian offset. Header plus
            // payload makes 64 bytes, with no report ID byte.
            byte[] sendBuf = new byte[4];
            byte[] sendBuf0 = new byte[60];
            for (i = 0; i < iCnt; i++)
            {
                Array.Copy(binData, (60 * i), sendBuf0, 0, (60));
                sendBuf[0] = CMD_IAP_PROM;      //烧录
                sendBuf[1] = (byte)(sendBuf0.Length);//60
                sendBuf[2] = (byte)((60 * i) & 0xff);
                sendBuf[3] = (byte)((60 * i) >> 8);
                byte[] sendBuf11 = new byte[sendBuf.Length + sendBuf0.Length];
                Array.Copy(sendBuf, sendBuf11, sendBuf.Length);
                //将sendBuf0添加到sendBuf后面
                Array.Copy(sendBuf0, 0, sendBuf11, sendBuf.Length, sendBuf0.Length);

                int count;
                // A failed or timed-out write (2000 ms) logs LastErrorString and ends the upgrade
                // with no end packet, leaving the endpoints open.
                if (writer.Write(sendBuf11, 2000, out count) != ErrorCode.Ok)
                {
                    this.Dispatcher.Invoke(new Func<string>(() => tb_ResultShow.Text += "Error sending data to device: " + UsbDevice.LastErrorString));
                    return;
                }

                //文件有需要升级的数据
                this.Dispatcher.Invoke(new Func<int>(() => progressbar = i));

                double progress = (double)progressbar / iCnt * 100;
                this.Dispatcher.Invoke(new Func<double>(() => UpgradeProgressBar.Value = progress));

            }
            // Uses offset 60 × iCnt, as i equals iCnt after the loop. The packet is 4 + iResidue
            // bytes.
            if (iResidue > 0)
            {

                sendBuf0 = new byte[iResidue];
                Array.Copy(binData, iCnt * 60, sendBuf0, 0, (iResidue));
                sendBuf[0] = CMD_IAP_PROM;      //烧录
                sendBuf[1] = (byte)(sendBuf0.Length);//余下的字节
                sendBuf[2] = (byte)((60 * i) & 0xff);
                sendBuf[3] = (byte)((60 * i) >> 8);
                byte[] sendBuf12 = new byte[sendBuf.Length + sendBuf0.Length];
                Array.Copy(sendBuf, sendBuf12, sendBuf.Length);
                //将sendBuf0添加到sendBuf后面
                Array.Copy(sendBuf0, 0, sendBuf12, sendBuf.Length, sendBuf0.Length);

                int count;
                if (writer.Write(sendBuf12, 2000, out count) != ErrorCode.Ok)
                {
                    this.Dispatcher.Invoke(new Func<string>(() => tb_ResultShow.Text += "Error sending data to device: " + UsbDevice.LastErrorString));
                    return;
                }

                this.Dispatcher.Invoke(new Func<int>(() => progressbar = i));

                double progress = (double)progressbar / iCnt * 100;
                this.Dispatcher.Invoke(new Func<double>(() => UpgradeProgressBar.Value = progress));

            }

            // End packet: 0x83 then 0x00, padded with zeros to 64 bytes. Its write result is
            // discarded.
            byte[] CMD_ISP_END = new byte[64];
            CMD_ISP_END[0] = CMD_IAP_END;  //结束升级指令
            CMD_ISP_END[1] = 0x00;

            writer.Write(CMD_ISP_END, 2000, out _);//不携带数据，直接写入

            // Disposing the shared endpoints means a second GD32 upgrade needs LoadLibUsbDotNet to
            // open them again.
            writer.Dispose();
            reader.Dispose();

        }




        //窗口关闭函数
        private void Window_Closed(object sender, EventArgs e)
        {
            //停止计时器和设备监控
            timer.Stop();
            // Stops the timer so no further tick rescans or starts an automatic run, and stops WMI
            // event delivery to DeviceChangeEventArrived.
            watcher.Stop();

        }


        //同步读取
        private int synchronousread()
        {

            // Does one 1000 ms read from _selectedDevice and turns byte 1 of the reply into a
            // code, logging each case: 1, 2 or 3 for those byte values, 0 for anything else, and 4
            // when the read throws. The CH32 upgrade loops test byte 2 instead.
            byte[] data = new byte[64];              //用于接收的数组
           
            try
            {
                data = _selectedDevice.Read(1000).Data;   //使用Read()同步读取
                if (data[1] == 0x01)
                {
                    this.Dispatcher.Invoke(new Func<string>(() => tb_ResultShow.Text += "发送成功\n"));   //写入log
                    return 1;
                }
                else if (data[1] == 0x02)
                {
                    this.Dispatcher.Invoke(new Func<string>(() => tb_ResultShow.Text += "发送失败\n"));   //写入log
                    return 2;
                }
                else if (data[1] == 0x3)
                {
                    this.Dispatcher.Invoke(new Func<string>(() => tb_ResultShow.Text += "结束下载\n"));   //写入log
                    return 3;
                }
                return 0;
            }
            catch (Exception)   //未知异常情况
            {
                this.Dispatcher.Invoke(new Func<string>(() => tb_ResultShow.Text += "读取数据超时\n"));   //写入log
                return 4;

            }

        }

        /// <summary>
        /// Clears only the result text and the chip combo text. It does not rescan; the timer tick
        /// or a device event does that.
        /// </summary>
        private void ScanList_Click(object sender, RoutedEventArgs e)
        {

            tb_ResultShow.Text = "";
            IDC_ChipType.Text = "";
        }

        /// <summary>
        /// Turns a hex string of at least four digits into a big-endian ushort from its first two
        /// bytes. For example, "1a86" becomes bytes 0x1A and 0x86, so 0x1A × 0x100 + 0x86 = 0x1A86.
        /// Spaces are removed first.
        /// </summary>
        private static ushort HexStrToUShort(string hexString)
        {
            hexString = hexString.Replace(" ", "");
            if ((hexString.Length % 2) != 0)
                hexString += " ";
            byte[] returnBytes = new byte[hexString.Length / 2];
            for (int i = 0; i < returnBytes.Length; i++)
                returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);

            return (ushort)(returnBytes[0] * 0x100 + returnBytes[1]);
        }

        /// <summary>
        /// Drives file selection in unattended mode from binname. It builds the path in the
        /// application directory, sets mcu_device_id from the ID text in the name, and for RXU, TXM
        /// and RXM sends the 0xB1 packet to the device if present. It then reads the file, enables
        /// the start button and rescans after 1 s. The work runs on the UI thread through
        /// Dispatcher.Invoke, which runs inline when called from that thread.
        /// </summary>
        public void openbin()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                tb_ResultShow.Text = "";
                // The path is the application base directory joined with the name read from the
                // INI file. The name also drives the device choice below.
                firmwareFilePath = AppDomain.CurrentDomain.BaseDirectory + @"\" + binname;

                tx_hid_device0_CodeFile.Text = binname;

                // The first ID text found in the name wins, in the order RXU, TXM, RXM, TXL, TXR.
                // A name containing both "TXM" and "RXM" is treated as TXM.
                if (binname.Contains("RXU"))
                {
                    mcu_device_id = "";
                    foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE00, 0x0100).ToList())
                    {

                        if (device.DevicePath.Contains("vid_1a86&pid_fe00&mi_02"))
                        {
                            mcu_device_id = "RXU";
                            // The 0xB1 packet has report ID 0, then 0xB1 and 0x3F, the device
                            // number (0x01 for RXU), 0x01, zeros, and 0x3F, 0xB1 in the last two
                            // bytes. The same layout, with other device bytes, is used in every
                            // handler.
                            byte[] sendBuf1 = new byte[65];
                            sendBuf1[0] = 0X00;
                            sendBuf1[1] = 0XB1;
                            sendBuf1[2] = 0X3F;
                            sendBuf1[3] = 0x01;
                            sendBuf1[4] = 0x01;
                            sendBuf1[63] = 0X3F;
                            sendBuf1[64] = 0XB1;

                            // hidbyte65_send finds its own device by VID/PID text, writes, and
                            // closes and disposes it. With IsRead false it returns a zeroed
                            // buffer, not a reply.
                            hidbyte65_send("1a86", "fe00", sendBuf1, false);
                            Thread.Sleep(20);
                        }
                    }
                    // A device already on PID FE01 also counts as present, so RXU is accepted
                    // whether the device shows FE00 or FE01.
                    foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE01, 0x0100).ToList())
                    {

                        if (device.DevicePath.Contains("vid_1a86&pid_fe01"))
                        {
                            mcu_device_id = "RXU";
                            Thread.Sleep(20);
                        }
                    }
                    // The check happens after both scans. It fails only when neither PID FE00
                    // interface 2 nor PID FE01 was found, and it returns before the file is read.
                    if (mcu_device_id == "")
                    {
                        MessageBox.Show("RXU 设备不存在");   
                        return;
                    }
                    StartDn.IsEnabled = true;
                    
                }
                else if (binname.Contains("TXM"))
                {
                    mcu_device_id = "";
                    // Opening _selectedDevice here is separate from hidbyte65_send, which
                    // enumerates again and works on its own device object.
                    foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE02, 0x0100).ToList())
                    {

                        if (device.DevicePath.Contains("vid_1a86&pid_fe02&mi_02"))
                        {
                            _selectedDevice = device;
                            _selectedDevice.OpenDevice();
                            mcu_device_id = "TXM";
                            byte[] sendBuf1 = new byte[65];
                            sendBuf1[0] = 0X00;
                            sendBuf1[1] = 0XB1;
                            sendBuf1[2] = 0X3F;
                            sendBuf1[3] = 0x02;
                            sendBuf1[4] = 0x01;
                            sendBuf1[63] = 0X3F;
                            sendBuf1[64] = 0XB1;

                            hidbyte65_send("1a86", "fe02", sendBuf1, false);
                        }
                    }
                    // The 50 ms wait runs before the FE00 fallback search, which happens only when
                    // no FE02 interface-2 device was found.
                    Thread.Sleep(50);
                    // Fallback to PID FE00 interface 2 still sends device byte 0x02, while
                    // UpgradeFirmwareCH32 uses device number 1 for this FE00 case.
                    if (mcu_device_id == "")
                    {
                        foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE00, 0x0100).ToList())
                        {

                            if (device.DevicePath.Contains("vid_1a86&pid_fe00&mi_02"))
                            {
                                _selectedDevice = device;
                                _selectedDevice.OpenDevice();
                                mcu_device_id = "TXM";
                                byte[] sendBuf1 = new byte[65];
                                sendBuf1[0] = 0X00;
                                sendBuf1[1] = 0XB1;
                                sendBuf1[2] = 0X3F;
                                sendBuf1[3] = 0x02;
                                sendBuf1[4] = 0x01;
                                sendBuf1[63] = 0X3F;
                                sendBuf1[64] = 0XB1;

                                hidbyte65_send("1a86", "fe00", sendBuf1, false);
                                Thread.Sleep(20);
                            }
                        }

                    }
                    if (mcu_device_id == "")
                    {
                        MessageBox.Show("设备不存在");               
                        return;
                    }
                    StartDn.IsEnabled = true;
                   
                }
                else if (binname.Contains("RXM"))
                {
                    mcu_device_id = "";

                    // RXM sends device byte 0x05 to PID FE02 interface 2, then also accepts a
                    // device already on PID FE03. That is the same pair of PIDs
                    // UpgradeFirmwareCH32 searches for RXM.
                    foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE02, 0x0100).ToList())
                    {

                        if (device.DevicePath.Contains("vid_1a86&pid_fe02&mi_02"))
                        {
                            mcu_device_id = "RXM";
                            byte[] sendBuf1 = new byte[65];
                            sendBuf1[0] = 0X00;
                            sendBuf1[1] = 0XB1;
                            sendBuf1[2] = 0X3F;
                            sendBuf1[3] = 0x05;
                            sendBuf1[4] = 0x01;
                            sendBuf1[63] = 0X3F;
                            sendBuf1[64] = 0XB1;

                            hidbyte65_send("1a86", "fe02", sendBuf1, false);
                        }
                    }
                    // Unlike RXU, there is no sleep after the FE02 write here; only this single 50
                    // ms wait comes before the FE03 check.
                    Thread.Sleep(50);
                    foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE03, 0x0100).ToList())
                    {
                        if (device.DevicePath.Contains("vid_1a86&pid_fe03"))
                        {
                            mcu_device_id = "RXM";
                            Thread.Sleep(20);
                        }
                    }
                    if (mcu_device_id == "")
                    {
                        MessageBox.Show("设备不存在");
                        return;
                    }
                    StartDn.IsEnabled = true;
                }
                else if (binname.Contains("TXL"))
                {
                    mcu_device_id = "TXL";
                }
                else if (binname.Contains("TXR"))
                {
                    mcu_device_id = "TXR";
                }
                else
                {
                    // The text lists the accepted device IDs. Disabling the start button stops a
                    // manual upgrade with an unknown file, and returning skips the file read.
                    tb_ResultShow.Text = "未知固件 *.bin 文件, 固件名称必须包含设备ID-->RXU- 接收器  TXM -支架 TXL-左手柄  TXR-右手柄";
                    StartDn.IsEnabled = false;
                    return;
                }

                // Throws if the file is missing. Inside Dispatcher.Invoke that exception reaches
                // the caller of openbin.
                binData = System.IO.File.ReadAllBytes(firmwareFilePath);
                if (string.IsNullOrEmpty(firmwareFilePath))
                {
                    MessageBox.Show("请先选择固件文件");
                }
                else
                {
                    // Sleeps 1 s on the UI thread before rescanning, so the 0xB1 write above has
                    // time to act before LoadHidDevice resets mcu_device from whatever PIDs are
                    // present then.
                    StartDn.IsEnabled = true;
                    Thread.Sleep(1000);
                    LoadHidDevice();
                }
            }));

        }

        //固件文件选择按键
        private void btn_hid_device0_Click(object sender, RoutedEventArgs e)
        {
            // Manual counterpart of openbin. The user picks the file, and the full path (folder
            // names included) is searched for the device ID text. The dialog path is used
            // directly, not joined to the application directory.
            tb_ResultShow.Text = "";

            // Enabled before the dialog opens, so the button stays enabled if the dialog is
            // cancelled.
            StartDn.IsEnabled = true;
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "固件文件 (*.bin)|*.bin";//只可选择.bin格式的文件
            if (openFileDialog.ShowDialog() == true)
            {
                firmwareFilePath = openFileDialog.FileName;
                tx_hid_device0_CodeFile.Text = openFileDialog.FileName;

                // Because the whole path is searched, an ID text in a folder name selects that
                // device even if the file name has none.
                if (firmwareFilePath.Contains("RXU"))
                {
                    mcu_device_id = "";
                    foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE00, 0x0100).ToList())
                    {

                        if (device.DevicePath.Contains("vid_1a86&pid_fe00&mi_02"))
                        {
                            mcu_device_id = "RXU";
                            byte[] sendBuf1 = new byte[65];
                            sendBuf1[0] = 0X00;
                            sendBuf1[1] = 0XB1;
                            sendBuf1[2] = 0X3F;
                            sendBuf1[3] = 0x01;
                            sendBuf1[4] = 0x01;
                            sendBuf1[63] = 0X3F;
                            sendBuf1[64] = 0XB1;


                            hidbyte65_send("1a86", "fe00", sendBuf1,false);
                            Thread.Sleep(20);
                        }
                    }
                    foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE01, 0x0100).ToList())
                    {

                        if (device.DevicePath.Contains("vid_1a86&pid_fe01"))
                        {
                            mcu_device_id = "RXU";
                            Thread.Sleep(20);
                        }
                    }
                    if (mcu_device_id == "")
                    {
                        MessageBox.Show("RXU 设备不存在");
                        return;

                    }
                    StartDn.IsEnabled = true;
                }
                else if (firmwareFilePath.Contains("TXM"))
                {

                    mcu_device_id = "";
                    foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE02, 0x0100).ToList())
                    {

                        if (device.DevicePath.Contains("vid_1a86&pid_fe02&mi_02"))
                        {
                            _selectedDevice = device;
                            _selectedDevice.OpenDevice();
                            mcu_device_id = "TXM";
                            byte[] sendBuf1 = new byte[65];
                            sendBuf1[0] = 0X00;
                            sendBuf1[1] = 0XB1;
                            sendBuf1[2] = 0X3F;
                            sendBuf1[3] = 0x02;
                            sendBuf1[4] = 0x01;
                            sendBuf1[63] = 0X3F;
                            sendBuf1[64] = 0XB1;

                            hidbyte65_send("1a86", "fe02", sendBuf1,false);
                        }
                    }
                    Thread.Sleep(50);
                    if (mcu_device_id == "")
                    {
                        foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE00, 0x0100).ToList())
                        {

                            if (device.DevicePath.Contains("vid_1a86&pid_fe00&mi_02"))
                            {
                                _selectedDevice = device;
                                _selectedDevice.OpenDevice();
                                mcu_device_id = "TXM";
                                byte[] sendBuf1 = new byte[65];
                                sendBuf1[0] = 0X00;
                                sendBuf1[1] = 0XB1;
                                sendBuf1[2] = 0X3F;
                                sendBuf1[3] = 0x02;
                                sendBuf1[4] = 0x01;
                                sendBuf1[63] = 0X3F;
                                sendBuf1[64] = 0XB1;

                                hidbyte65_send("1a86", "fe00", sendBuf1, false);
                                Thread.Sleep(20);
                            }
                        }
                            
                    }
                    if (mcu_device_id == "")
                    {
                        MessageBox.Show("设备不存在");
                        return;


                    }
                    StartDn.IsEnabled = true;
                }
                else if (firmwareFilePath.Contains("RXM"))
                {
                    mcu_device_id = "";
                    foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE02, 0x0100).ToList())
                    {

                        if (device.DevicePath.Contains("vid_1a86&pid_fe02&mi_02"))
                        {
                            mcu_device_id = "RXM";
                            byte[] sendBuf1 = new byte[65];
                            sendBuf1[0] = 0X00;
                            sendBuf1[1] = 0XB1;
                            sendBuf1[2] = 0X3F;
                            sendBuf1[3] = 0x05;
                            sendBuf1[4] = 0x01;
                            sendBuf1[63] = 0X3F;
                            sendBuf1[64] = 0XB1;

                            hidbyte65_send("1a86", "fe02", sendBuf1, false);
                        }
                    }
                    Thread.Sleep(50);
                    foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE03, 0x0100).ToList())
                    {
                        if (device.DevicePath.Contains("vid_1a86&pid_fe03"))
                        {
                            mcu_device_id = "RXM";
                            Thread.Sleep(20);
                        }
                    }
                    if (mcu_device_id == "")
                    {
                        MessageBox.Show("设备不存在");
                        return;
                    }
                    StartDn.IsEnabled = true;
                }
                else if (firmwareFilePath.Contains("TXL"))
                {
                    mcu_device_id = "TXL";
                }
                else if (firmwareFilePath.Contains("TXR"))
                {
                    mcu_device_id = "TXR";
                }
                else
                {
                    tb_ResultShow.Text = "未知固件 *.bin 文件, 固件名称必须包含设备ID-->RXU- 接收器  TXM -支架 TXL-左手柄  TXR-右手柄";
                    StartDn.IsEnabled = false;
                    return;
                }

                // Reads the selected file into binData. The upgrade methods read it again from
                // firmwareFilePath.
                binData = System.IO.File.ReadAllBytes(openFileDialog.FileName);
                if (string.IsNullOrEmpty(firmwareFilePath))
                {
                    MessageBox.Show("请先选择固件文件");
                }
                else
                {
                    if (mcu_device_id == "TXM-1")
                    {
                        byte[] sendBuf1 = new byte[65];
                        sendBuf1[0] = 0X00;
                        sendBuf1[1] = 0XB1;
                        sendBuf1[2] = 0X3F;
                        sendBuf1[3] = 0x01;
                        sendBuf1[4] = 0x02;
                        sendBuf1[63] = 0X3F;
                        sendBuf1[64] = 0XB1;

                        byte[] data = hidbyte65_send("1a86", "fe00", sendBuf1,false);
                        if (data[2] == 0x01)
                        {
                            byte[] sendBuf2 = new byte[65];
                            sendBuf2[0] = 0X00;
                            sendBuf2[1] = 0XB1;
                            sendBuf2[2] = 0X3F;
                            sendBuf2[3] = 0x01;
                            sendBuf2[4] = 0x01;
                            sendBuf2[63] = 0X3F;
                            sendBuf2[64] = 0XB1;

                            hidbyte65_send("1a86", "fe00", sendBuf2,false);
                        }

                    }
                    if (mcu_device_id == "RXU11")
                    {
                        byte[] sendBuf1 = new byte[65];
                        sendBuf1[0] = 0X00;
                        sendBuf1[1] = 0XB1;
                        sendBuf1[2] = 0X3F;
                        sendBuf1[3] = 0x01;
                        sendBuf1[4] = 0x01;
                        sendBuf1[63] = 0X3F;
                        sendBuf1[64] = 0XB1;

                        hidbyte65_send("1a86", "fe00", sendBuf1,false);
                    }
                    if (mcu_device_id == "RXM111")
                    {
                        byte[] sendBuf1 = new byte[65];
                        sendBuf1[0] = 0X00;
                        sendBuf1[1] = 0XB1;
                        sendBuf1[2] = 0X3F;
                        sendBuf1[3] = 0x01;
                        sendBuf1[4] = 0x01;
                        sendBuf1[63] = 0X3F;
                        sendBuf1[64] = 0XB1;

                        hidbyte65_send("1a86", "fe02", sendBuf1,false);
                    }
                    // Enables the start button and rescans after 1 s on the UI thread, as openbin
                    // does. mcu_device then comes from the PIDs present after the 0xB1 packet.
                    StartDn.IsEnabled = true;
                    Thread.Sleep(1000);
                    LoadHidDevice();
                }
            }
        }

        //固件文件选择按键
        private void btn_hid_device1_Click(object sender, RoutedEventArgs e)
        {

            // Picks a .bin file, records its path and bytes, and shows the same 16-bytes-per-line
            // hex dump as OpenFirmwareButton_Click. It does not set mcu_device_id or enable the
            // start button.
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "固件文件 (*.bin)|*.bin";//只可选择.bin格式的文件
            if (openFileDialog.ShowDialog() == true)
            {
                firmwareFilePath = openFileDialog.FileName;
                tx_hid_device0_CodeFile.Text = openFileDialog.FileName;
                binData = System.IO.File.ReadAllBytes(openFileDialog.FileName);
                int iSize;
                int iLine = 0;
                int iCnt = 0;  //计数

                byte[] byTemp = new byte[] { };
                FileStream fs = new FileStream(openFileDialog.FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);  //以只读方式打开
                BinaryReader MyBin = new BinaryReader(fs);
                iSize = (int)fs.Length;   // 文件数据长度
                StringBuilder sb = new StringBuilder();
                byTemp = MyBin.ReadBytes(iSize);     //从bin文件中读取Size个字节存储在数组中。

                foreach (byte b in byTemp)
                {
                    if (iCnt % 16 == 0)
                    {
                        iCnt = 0;
                        if (iLine > 0)
                            sb.Append("\r\n");
                        sb.Append((iLine.ToString("x8") + "  "));
                        iLine++;
                    }
                    sb.Append((b.ToString("X2") + " "));
                    if (iCnt == 8)
                        sb.Append("");
                    iCnt++;
                }
                tb_ResultShow.Text = sb.ToString();
                MyBin.Close();          //释放资源
                if (string.IsNullOrEmpty(firmwareFilePath))
                {
                    MessageBox.Show("请先选择固件文件");
                }
            }
        }

        //开始升级按钮函数    
        private void StartDn_Click(object sender, RoutedEventArgs e)
        {
            // Clears the result text and shows the progress controls. A matching upgrade then runs
            // on a pool thread so the UI stays responsive while the packets are sent.
            tb_ResultShow.Text = "";
            this.UpgradeProgressBar.Visibility = Visibility.Visible;
            this.UpgradeStatusText.Visibility = Visibility.Visible;
            // Only "GD32-0" and "CH32-0" start an upgrade. The value comes from the last
            // LoadHidDevice or LoadLibUsbDotNet call, not from the chosen file.
            if (mcu_device == "GD32-0")
            {
                Task.Run(() => UpgradeFirmwareGD32());
            }
            if (mcu_device == "CH32-0")
            {
                Task.Run(() => UpgradeFirmwareCH32());

            }
        }

        /// <summary>
        /// Sends the 0xB1 packet directly to PID FE00 interface 2 (device byte 0x01) or PID FE02
        /// interface 2 (device byte 0x05), chosen by the chip combo text, then rescans after 1 s.
        /// </summary>
        private void GOTOBOOT_Click(object sender, RoutedEventArgs e)
        {
            // The chip text comes from LoadHidDevice's "Receiver 1 ..." or "Receiver 2 ..." items.
            // The two checks are separate, so text holding both digits runs both branches.
            if (this.IDC_ChipType.Text.Contains("1"))
            {

                foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE00, 0x0100).ToList())
                {
                    if (device.DevicePath.Contains("vid_1a86&pid_fe00&mi_02"))
                    {
                        _selectedDevice = device;
                        _selectedDevice.OpenDevice();
                        byte[] sendBuf1 = new byte[65];
                        sendBuf1[0] = 0X00;
                        sendBuf1[1] = 0XB1;
                        sendBuf1[2] = 0X3F;
                        sendBuf1[3] = 0x01;
                        sendBuf1[4] = 0x01;
                        sendBuf1[63] = 0X3F;
                        sendBuf1[64] = 0XB1;

                        _selectedDevice.Write(sendBuf1);
                        Thread.Sleep(20);
                        _selectedDevice.CloseDevice();
                    }

                }
                
            }
            // Uses the same device byte 0x05 as openbin's RXM case.
            if (this.IDC_ChipType.Text.Contains("2"))
            {
                foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE02, 0x0100).ToList())
                {

                    if (device.DevicePath.Contains("vid_1a86&pid_fe02&mi_02"))
                    {
                        _selectedDevice = device;
                        _selectedDevice.OpenDevice();
                        byte[] sendBuf1 = new byte[65];
                        sendBuf1[0] = 0X00;
                        sendBuf1[1] = 0XB1;
                        sendBuf1[2] = 0X3F;
                        sendBuf1[3] = 0x05;
                        sendBuf1[4] = 0x01;
                        sendBuf1[63] = 0X3F;
                        sendBuf1[64] = 0XB1;

                        _selectedDevice.Write(sendBuf1);
                        Thread.Sleep(20);
                        _selectedDevice.CloseDevice();
                    }
                    
                }
                
            }
            // Blocks the UI for 1 s before the rescan picks up the PIDs the device reports
            // afterwards.
            Thread.Sleep(1000);
            LoadHidDevice();

        }

        /// <summary>
        /// Sends the end command to the device on PID FE01 or FE03, the PIDs LoadHidDevice labels
        /// "FW Mode", chosen by the chip combo text. It then rescans after 1 s.
        /// </summary>
        private void GOTOAPP_Click(object sender, RoutedEventArgs e)
        {
            if (this.IDC_ChipType.Text.Contains("1"))
            {
                foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE01, 0x0100).ToList())
                {

                    if (device.DevicePath.Contains("vid_1a86&pid_fe01"))
                    {
                        IDC_DeviceList.DataContext = device;
                        HID_Dir0 = device.DevicePath;
                        _selectedDevice = device;
                        _selectedDevice.OpenDevice();
                        byte[] sendBuf1 = new byte[65];
                        sendBuf1[0] = 0X00;
                        // The packet has report ID 0, 0x83 and 0x02 and zeros after that; unlike
                        // the end packet in UpgradeFirmwareCH32, it has no device number.
                        sendBuf1[1] = CMD_IAP_END;
                        sendBuf1[2] = 0X02;
                        _selectedDevice.Write(sendBuf1);
                        Thread.Sleep(20);
                        _selectedDevice.CloseDevice();
                    }
                }
            }
            if (this.IDC_ChipType.Text.Contains("2"))
            {
                foreach (var device in HidLibrary.HidDevices.Enumerate(0x1A86, 0xFE03, 0x0100).ToList())
                {

                    if (device.DevicePath.Contains("vid_1a86&pid_fe03"))
                    {
                        IDC_DeviceList.DataContext = device;
                        HID_Dir0 = device.DevicePath;
                        _selectedDevice = device;
                        _selectedDevice.OpenDevice();
                        byte[] sendBuf1 = new byte[65];
                        sendBuf1[0] = 0X00;
                        sendBuf1[1] = CMD_IAP_END;
                        sendBuf1[2] = 0X02;
                        _selectedDevice.Write(sendBuf1);
                        Thread.Sleep(20);
                        _selectedDevice.CloseDevice();
                    }
                }
            }
            // Blocks the UI thread for 1 s, then LoadHidDevice rebuilds the lists from the PIDs
            // present at that moment.
            Thread.Sleep(1000);
            LoadHidDevice();
        }

        /// <summary>
        /// hid向指定的设备发送数据
        /// </summary>
        /// <param name="vid">vid</param>
        /// <param name="pid">pid</param>
        /// <param name="hidsenddata">数据内容</param>
        /// <param name="IsRead">是否读取返回数据</param>
        public byte[] hidbyte65_send(string vid, string pid, byte[] hidsenddata, bool IsRead)
        {
            // Writes one report to the first HID device whose path contains the VID/PID text,
            // optionally reads one 1000 ms reply, and then closes and disposes that device. It
            // returns the reply, or a zeroed 64-byte buffer when IsRead is false or no device
            // matches.
            string vidpidinfo;
            byte[] data = new byte[64];

            // PIDs fe00 and fe02 must also match interface 2 ("&mi_02"); other PIDs match on
            // VID/PID alone. The vid and pid strings must be lowercase hex, as callers pass them,
            // because Contains is case-sensitive.
            if (pid.Contains("fe00"))
            {
                vidpidinfo = "vid_" + vid + "&" + "pid_" + pid + "&mi_02";
            }
            else if (pid.Contains("fe02"))
            {
                vidpidinfo = "vid_" + vid + "&" + "pid_" + pid + "&mi_02";
            }
            else
            {
                vidpidinfo = "vid_" + vid + "&" + "pid_" + pid;
            }

            // HexStrToUShort turns the same strings into the numeric IDs for Enumerate. For
            // example, "fe02" gives 0xFE02.
            foreach (var device in HidLibrary.HidDevices.Enumerate(HexStrToUShort(vid), HexStrToUShort(pid), 0x0100).ToList())
            {
                // Only the first matching device is used, because the method returns inside the
                // loop.
                if (device.DevicePath.Contains(vidpidinfo))
                {
                    _selectedDevice = device;
                    // Opens the device only when needed, then waits 50 ms after the write, plus 5
                    // ms more before a read when IsRead is true.
                    if (!this._selectedDevice.IsOpen)
                    {
                        this._selectedDevice.OpenDevice();
                    }
                    this._selectedDevice.Write(hidsenddata);
                    Thread.Sleep(50);
                    
                    if (IsRead)
                    {
                        Thread.Sleep(5);
                        data = _selectedDevice.Read(1000).Data;
                    }
                    // Leaves _selectedDevice pointing at a closed, disposed device. Code that uses
                    // _selectedDevice later must assign or open it again first.
                    this._selectedDevice.CloseDevice();
                    this._selectedDevice.Dispose();
                    return data;

                }
            }
            // Reached only when no device path matches: the caller gets the zeroed buffer and
            // nothing is sent.
            return data;
        }

        public void devicepyte(string device)
        {

        }
    }
}
