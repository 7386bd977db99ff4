/*
 * Backs the serial-port settings dialog. It fills the baud-rate and port lists, restores the saved
 * choices from the project YAML file, and lets the user save them, connect or disconnect.
 * Connecting first saves the settings without a message. A worker task then opens a new chat
 * object held by the shared McuAction and tries to enter boot mode, and every UI change goes back
 * through the dispatcher. checkEnterBootMode reads the protection status and MCU ID and may close
 * the window. showStatus copies the connection state onto the main window's status bar and the
 * connect button's caption.
 */
using System;
using System.CodeDom;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows;
using log4net;
using System.Collections.ObjectModel;

namespace WelbeVel
{
    /// <summary>
    /// 菜单 配置管理 串口 触发的配置界面
    /// </summary>
    public partial class WinSerialCfg : Window
    {
        public ILog log = LogManager.GetLogger("WinSerialCfg");

        public ObservableCollection<int> SerialBaudRateData { get; set; } = new ObservableCollection<int>(); // 波特率下拉数据 
        public ObservableCollection<string> SerialPortNameData { get; set; } = new ObservableCollection<string>(); // 串口名下拉数据

        CfgYamlFile cfgYamlFile = new CfgYamlFile(""); // 保存在程序同目录下的YAML配置文件 对象
        CfgStruct cfg = new CfgStruct(); // 读到的配置, 都存在这个对象里

        /// <summary>
        /// Written by the worker task in connect and read by checkEnterBootMode, which the
        /// dispatcher runs on the UI thread after the write.
        /// </summary>
        public bool enterBootModeResult = false;

        McuAction ma;

        internal WinSerialCfg(McuAction _ma)
        {
            InitializeComponent();
            ma = _ma;
            // The window is its own binding source, so XAML bindings resolve against the
            // collection properties above.
            this.DataContext = this;

            // Runs after InitializeComponent because it sets the named controls; showStatus then
            // reflects whatever port state ma already holds.
            loadSerialCfg();

            showStatus();
        }

        void loadSerialCfg() // 加载串口配置
        {
            cfgYamlFile = new CfgYamlFile(SystemCfg.ProjectCfgFile);
            cfg = cfgYamlFile.Load();

            SerialBaudRateData = new ObservableCollection<int>() { 115200, 57600, 38400, 19200, 9600, 4800, 2400, 1200 };
            serialBaudRate.SelectedValue = cfg.SerialCfg.BaudRate;

            SerialPortNameData = new ObservableCollection<string>(SerialPort.GetPortNames());
            // Order of choice: a single port wins over the saved name; otherwise the saved name is
            // kept only if still listed; with no ports, connecting is disabled. Example: ports
            // COM3 and COM5 with COM5 saved selects COM5; with COM9 saved, nothing is selected.
            if (SerialPortNameData.Count == 1) // 仅一个串口，自动选上
            {
                serialPortName.SelectedValue = SerialPortNameData[0];
            }
            else if (SerialPortNameData.Contains(cfg.SerialCfg.PortName))
            {
                serialPortName.SelectedValue = cfg.SerialCfg.PortName;
            }
            else if (SerialPortNameData.Count == 0)
            {
                btnConnDisconn.IsEnabled = false; // 无串口可用，禁止点击 连接
            }

            // Parity and stop bits are stored as list indices, not enum values, so reordering
            // those items changes what saved values mean.
            serialParity.SelectedIndex = cfg.SerialCfg.Parity;
            serialStopBits.SelectedIndex = cfg.SerialCfg.StopBits;
            serialDataBits.Text = cfg.SerialCfg.DataBits.ToString();

            // The timeout is saved in seconds starting at 1, while the list index starts at 0. A
            // saved 3 selects index 2, and saveCfg adds the 1 back.
            readTimeoutSeconds.SelectedIndex = cfg.SerialCfg.ReadTimeoutSeconds - 1;
        }

        void showStatus() // 界面菜单，按钮文字 等
        {
            MainWindow mainWin = (MainWindow)Application.Current.MainWindow;
            // The port counts as connected only if the chat object and its port both exist and the
            // port is open; any null means disconnected.
            if (ma.spChat != null && ma.spChat.sPort != null && ma.spChat.sPort.IsOpen) // 串口已打开
            {
                mainWin.ConnectionStatus.Text = "已连接";
                btnConnDisconn.Content = "断 开";

                mainWin.StatusBarMcuProductId.Text = ""; // 先清空
                mainWin.StatusBarArmCore.Text = "";

                // An empty ID string means no MCU was read, so the first page is shown instead of
                // product data.
                if (ma.mcuIdStr != "") // 查询状态栏的mcu arm-core
                {
                    mainWin.StatusBarMcuProductId.Text = ma.mcuProductIdStr.ToUpper();

                    int coreid = ma.getCoreId();

                    mainWin.StatusBarArmCore.Text = ""; 
                    // Only core ID 0x444 gets a label; any other value leaves the field empty.
                    if (coreid == 0x444)
                    {
                        mainWin.StatusBarArmCore.Text = "(内核: ARM Cortex M0)";
                    }
                }
                else
                {
                    mainWin.showFirstPage();
                }

            }
            else
            {
                mainWin.ConnectionStatus.Text = "断开了";
                mainWin.StatusBarMcuProductId.Text = "";
                mainWin.StatusBarArmCore.Text = "";
                btnConnDisconn.Content = "连 接";
            }
        }

        /// <summary>
        /// 保存在程序配置文件
        /// </summary>
        /// <param name="showMsg">有没有提示. 点保存按钮的直接提示保存成功, 窗口连接时保存的就不提示.</param>
        bool saveCfg(bool showMsg = true)
        {
            MainWindow mainWin = (MainWindow)Application.Current.MainWindow;

            // Cleared first, so with no selection an empty port name is saved rather than the
            // previous one.
            cfg.SerialCfg.PortName = "";
            if (serialPortName != null && serialPortName.SelectedValue != null)
            {
                cfg.SerialCfg.PortName = serialPortName.SelectedValue.ToString();
            }

            // Baud rate is the only required field. Without it nothing is written and false is
            // returned, which also stops connect.
            if (serialBaudRate.SelectedValue == null)
            {
                Util.msg("波特率必填, 不保存了", "提示");
                return false;
            }
            cfg.SerialCfg.BaudRate = Convert.ToInt32(serialBaudRate.SelectedValue);
            cfg.SerialCfg.StopBits = Convert.ToInt32(serialStopBits.SelectedIndex);
            cfg.SerialCfg.Parity = Convert.ToInt32(serialParity.SelectedIndex);
            // Convert.ToInt32 throws on non-numeric data-bits text, so such input ends saving with
            // an exception.
            cfg.SerialCfg.DataBits = Convert.ToInt32(serialDataBits.Text);
            cfg.SerialCfg.ReadTimeoutSeconds = Convert.ToInt32(readTimeoutSeconds.SelectedIndex) + 1;

            cfgYamlFile.Save(cfg, showMsg);

            // Copies the saved settings onto the chat object held by the main window's McuAction.
            mainWin.ma.spChat.si = cfg.SerialCfg;

            return true;
        }

        void connect() // 连接串口
        {
            // 点连接之前, 就把波特率等都保存到程序yaml里了. 
            if (!saveCfg(false))
            {
                return;
            }

            // Any earlier port is closed before a new chat object replaces it on the worker task.
            if (ma.spChat != null)
                ma.spChat.Close();

            MainWindow mainWin = (MainWindow)Application.Current.MainWindow;
            mainWin.statusBarShowDuration(1, "打开串口");

            // Opening the port and entering boot mode run off the UI thread; every UI change
            // inside must go through the dispatcher. The button stays off until the task ends, so
            // a second click cannot start a second connect on the same chat object.
            btnConnDisconn.IsEnabled = false;
            Task.Run(()=>
            {
                // 重新打开串口
                ma.spChat = new SerialPortChat();
                if (ma.spChat != null)
                {
                    try
                    {
                        // A failed open ends the task without a message, and the finally block
                        // still re-enables the button.
                        bool openSuccess = ma.spChat.Connect();

                        if (openSuccess == false)
                            return;

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            mainWin.tbTaskName.Text = "进自举模式";
                        });

                        ma.spChat.Connect();
                        // The result goes into the field so that checkEnterBootMode, queued next
                        // on the UI thread, can branch on it.
                        enterBootModeResult = ma.enterBootMode();

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            mainWin.tbTaskName.Text = "显示状态";
                            checkEnterBootMode();
                        });
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("串口连接失败, 原因: " + ex.ToString());
                    }
                    finally
                    {
                        // Runs on every exit path, including the early return after a failed open.
                        Application.Current.Dispatcher.Invoke(() => btnConnDisconn.IsEnabled = true);
                    }
                }
                else
                {
                    Util.msg("串口连接失败了.", "提示");
                }
            });

        }

        private void btnSave_click(object sender, RoutedEventArgs e)
        {
            saveCfg();
        }

        private void btnConnDisconn_click(object sender, RoutedEventArgs e)
        {
            // The caption that showStatus sets doubles as the connection state, so this text must
            // match that caption exactly.
            if (btnConnDisconn.Content.ToString() == "断 开")
            {
                disConnect();
            }
            else
            {
                connect();
            }
        }

        void disConnect() // 断开串口
        {
            if (ma.spChat != null)
            {
                ma.spChat.Close();
                // Resets the MCU identity and chip selection so that no data from the previous MCU
                // remains.
                ma.mcuIdNum = 0;
                ma.mcuIdStr = "";
                ma.mcuProductIdStr = "";
                ma.chipCfg = new ChipCfgStructNumber();
                showStatus();

                MainWindow mainWin = (MainWindow)Application.Current.MainWindow;
                mainWin.productInfoShownOnce = false; // 如果关窗口时, 串口断开了, 那么下次打开的时候再连接, 用的是断开状态下的图片, 导致显示异常. 
                mainWin.HideShowMenu(true);
            }
        }

        /// <summary>
        /// 窗口关闭事件
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            MainWindow mainWin = (MainWindow)Application.Current.MainWindow;
            // Drops the main window's reference to this dialog before giving focus back to the
            // main window.
            mainWin.winSerialCfg = null;
            mainWin.Activate();

            if (ma is null)
                return;

            if (ma.spChat != null && ma.spChat.sPort is null) // 断开状态关闭窗口, 必须清空选型
                ma.chipCfg = new ChipCfgStructNumber();

            // The first page is shown at most once until disconnect resets the flag to false.
            if (mainWin.productInfoShownOnce == false) // 关闭窗口后，首页显示下载器和产品图片
            {
                mainWin.showFirstPage();
                mainWin.productInfoShownOnce = true;
            }

            mainWin.HideShowMenu(true);
        }

        /// <summary>
        /// 连接成功后, 根据不同情况显示不同情况
        /// </summary>
        void checkEnterBootMode()
        {
            MainWindow mainWin = (MainWindow)Application.Current.MainWindow;
            if (enterBootModeResult) // 成功进入, 显示id
            {
                // A read-protect status of 1 or more closes the window without reading the MCU ID.
                if (ma.getReadProtectStatus() >= 1)
                {

                    Close();
                    return;
                }

                ma.getCydebexMcuId();
                if (ma.mcuIdNum == 0)
                {
                    Util.msg("成功进入自举模式，但没读到MCU ID.", "提示");
                }

                showStatus();

                Close();
            }
            else // 进入失败了, 有可能是之前已进入过
            {


                try // 用读状态试一下, 如果能读到状态, 就说明，有之前已进入状态. 
                {
                    // 如果读状态失败, 肯定是没进去呀.
                    if (ma.getReadProtectStatus() >= 1)
                    {
                        Close();
                    }
                    else
                    {
                        // If the chip is unprotected, a nonzero MCU ID is taken as proof that boot
                        // mode was already active; a zero ID leaves the window open with no
                        // message.
                        ma.getCydebexMcuId();
                        if (ma.mcuIdNum != 0)
                        {
                            showStatus();
                            Close();
                        }
                    }
                }
                catch (Exception ex) // 读失败了
                {
                    // Any exception from the status or ID reads lands here, and the window stays
                    // open.
                    Util.msg("进自举模式失败(可能之前已进过), 但也读不到 MCU ID, 出错信息: " + ex.ToString(), "提示");
                }
            }
        }
    }
}
