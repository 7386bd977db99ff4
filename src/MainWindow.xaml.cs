/*
 * Main window. It creates the single McuAction shared by every page, fills the content frame with
 * pages on menu clicks, and enables or disables the major menus around chip tasks. The export,
 * burn and read-write pages are created once and reused; the others are created anew on each
 * click. statusBarShowDuration animates the progress bar from a worker thread through the
 * dispatcher, and endTask resets it. HideShowMenu decides from read protection, port state and
 * chip identity which menus may be used. Project YAML handling and read-protect removal also live
 * here.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.IO;
using System.Diagnostics;
using log4net;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;

namespace WelbeVel
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created once in the constructor and handed to every page, so they all share the serial
        /// link and chip state.
        /// </summary>
        internal McuAction ma;

        /// <summary>
        /// Menus that HideShowMenu switches together and markClickedMenu highlights; the
        /// constructor drops the developer-only ones outside DevMode.
        /// </summary>
        internal List<MenuItem> MajorMenus;
        internal WinSerialCfg winSerialCfg;
        /// <summary>
        /// Cached pages, built on first click and reused so their inputs survive navigation.
        /// </summary>
        private PageReadWrite pageReadWrite;
        private PageExportFromAddr pageExportFromAddr;
        private ExportComboPages pageExportComboPages;
        private PageBurn pageBurnFromAddr;
        private BurnComboPages pageBurnComboPages;
        internal bool productInfoShownOnce;

        private void readme_click(object sender, RoutedEventArgs e)
        {
            showHtmFile("rsc/readMe.htm");
        }

        private void pdf_manual_click(object sender, RoutedEventArgs e)
        {
            // Backslashes become forward slashes; UseShellExecute lets the shell open the PDF in
            // its default viewer.
            System.Diagnostics.Process.Start(new ProcessStartInfo(AppDomain.CurrentDomain.BaseDirectory.Replace("\\", "/") + "doc/WelbeVel_manual.pdf") { UseShellExecute = true });
        }

        private void about_click(object sender, RoutedEventArgs e)
        {
            // The year range ends at the current year, read when the box is shown.
            MessageBox.Show("星河芯片ISP烧录工具, 版本 v" + SystemCfg.Version + ".\n" +
                            String.Format("\n        版权所有, 2021 - {0}年。\n", DateTime.Now.Year) +
                            "\n          http://isp-tool.example");
        }

        private void changelog_click(object sender, RoutedEventArgs e)
        {
            showHtmFile("rsc/changeLog.htm");
        }

        private void showHtmFile(string htmFile)
        {
            // The help window is owned by this window and offset 100 pixels from its corner.
            WinHelp winHelp = new WinHelp(htmFile);
            winHelp.Owner = this;
            winHelp.Top = Top + 100;
            winHelp.Left = Left + 100;
            winHelp.Show();
        }

        public MainWindow()
        {
            InitializeComponent();
            ma = new McuAction();

            Title += " - v" + SystemCfg.Version;
            // The parent menus exportMenus and burnMenus are in this list too, so they are cleared
            // and disabled with the rest.
            MajorMenus = new List<MenuItem> { singleCmdMenu, readWriteProtectMenu, eraseMenu, exportMenus, burnMenus, chipInfoMenu, chipStatusMenu,
                exportFromAddrMenu, exportComboPagesMenu, burnFromAddrMenu, burnComboPagesMenu, readWriteMenu};
            // Removed both from the menu bar and from MajorMenus, so later loops never touch a
            // hidden item.
            if (!SystemCfg.DevMode)
            {
                MainMenu.Items.Remove(singleCmdMenu);
                MainMenu.Items.Remove(chipStatusMenu);
                MainMenu.Items.Remove(readWriteMenu);
                MajorMenus.Remove(singleCmdMenu);
                MajorMenus.Remove(chipStatusMenu);
                MajorMenus.Remove(readWriteMenu);
            }
            // Created up front so file dialogs can open in it.
            if (!Directory.Exists(SystemCfg.DialogInitDir))
            {
                Directory.CreateDirectory(SystemCfg.DialogInitDir);
            }
        }

        public void markClickedMenu(MenuItem aMenu)
        {

            // Clears every other menu first; the parent highlight below must come after this loop,
            // which would otherwise erase it.
            foreach (MenuItem mi in MajorMenus)
            {
                if (mi == aMenu)
                {
                    mi.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#acf"));
                }
                else
                {
                    mi.Background = null;
                }
            }
            if (aMenu == exportFromAddrMenu || aMenu == exportComboPagesMenu)
            {
                exportMenus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#acf"));
            }
            else if (aMenu == burnFromAddrMenu || aMenu == burnComboPagesMenu)
            {
                burnMenus.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#acf"));
            }
        }

        /// <summary>
        /// 以另一线程, 分 20 步, 每步 5% 显示进度.
        /// MessageBox.Show() 会 Blocking ui thread, 导致 frame content 不显示
        /// </summary>
        /// <param name="durationSeconds"></param>
        public void statusBarShowDuration(double durationSeconds = 1, string taskName = "")
        {
            // Twenty equal steps: 3 seconds gives 150 ms each, and the bar shows 0, 5, ..., 95
            // before being reset.
            int intervalMs = (int)(durationSeconds * 1000.0 / 20.0);
            Task.Run(() => {
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => {
                    MainWindow tmp = (MainWindow)System.Windows.Application.Current.MainWindow;
                    if (taskName != "")
                    {
                        tmp.tbTaskName.Text = taskName;
                    }
                }));
                // Dispatcher.Invoke waits for the UI thread, so the captured i still holds this
                // step's value when the bar is set.
                for (int i = 0; i < 100; i += 5)
                {
                    Thread.Sleep(intervalMs);
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => {
                        ((MainWindow)System.Windows.Application.Current.MainWindow).statusProgressBar.Value = i;
                    }));
                }
                // The task name is cleared at the end even when taskName was empty.
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    MainWindow tmp = (MainWindow)System.Windows.Application.Current.MainWindow;
                    tmp.statusProgressBar.Value = 0;
                    tmp.tbTaskName.Text = "";
                }));
            });
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The serial settings window opens as soon as the window loads.
            showWinSerialCfg();
        }

        private void winSerialCfg_click(object sender, RoutedEventArgs e)
        {
            // Opens a new settings window only when none is stored in winSerialCfg.
            if (winSerialCfg == null)
            {
                showWinSerialCfg();
            }
        }

        private void showWinSerialCfg()
        {
            winSerialCfg = new WinSerialCfg(ma);
            winSerialCfg.Owner = this;
            winSerialCfg.Top = Top + 60;
            winSerialCfg.Left = Left + 60;
            winSerialCfg.Show();
        }

        private void btnAllCommands_click(object sender, RoutedEventArgs e)
        {
            showPageCommands();
        }

        private void btnExportFromAddr_click(object sender, RoutedEventArgs e)
        {
            if (pageExportFromAddr == null)
            {
                pageExportFromAddr = new PageExportFromAddr(ma);
            }
            contentFrm.Navigate(pageExportFromAddr);
            markClickedMenu(exportFromAddrMenu);
        }
        private void btnExportComboPages_click(object sender, RoutedEventArgs e)
        {
            if (pageExportComboPages== null)
            {
                pageExportComboPages = new ExportComboPages(ma);
            }
            contentFrm.Navigate(pageExportComboPages);
            markClickedMenu(exportComboPagesMenu);
        }

        private void btnBurnFromAddr_click(object sender, RoutedEventArgs e)
        {
            if (pageBurnFromAddr == null)
            {
                pageBurnFromAddr = new PageBurn(ma);
            }
            contentFrm.Navigate(pageBurnFromAddr);
            // Protection is read from the chip again on every visit, not only when the page is
            // first built.
            pageBurnFromAddr.refreshWriteProtectStatus();
            markClickedMenu(burnFromAddrMenu);
        }
        private void btnBurnComboPages_click(object sender, RoutedEventArgs e)
        {
            if (pageBurnComboPages == null)
            {
                pageBurnComboPages = new BurnComboPages(ma);
            }
            contentFrm.Navigate(pageBurnComboPages);
            pageBurnComboPages.refreshWriteProtectStatus();
            markClickedMenu(burnComboPagesMenu);
        }

        public void showPageCommands()
        {
            // Set as Content rather than navigated to, with a fresh page each time.
            contentFrm.Content = new PageCommands(ma);
            markClickedMenu(singleCmdMenu);
        }

        /// <summary>
        /// 确保 reinit serialPort 之后, ma.mcuIdStr 已经被重设!!
        /// </summary>
        public void showFirstPage()
        {
            PageChipInfo pageChipInfo;
            PageProtect pageProtect;
            // A read-protected chip gets the protect page instead of chip info.
            if (ma.inReadProtect)
            {
                pageProtect = new PageProtect(ma);
                contentFrm.Navigate(pageProtect);
            }
            else
            {
                pageChipInfo = new PageChipInfo(ma);
                contentFrm.Navigate(pageChipInfo);
            }
        }

        private void newProjectCfg_click(object sender, RoutedEventArgs e)
        {
            if (File.Exists(SystemCfg.ProjectCfgFile))
            {
                if (MessageBox.Show("当前选项文件 " + SystemCfg.ProjectCfgFile + " 已存在，你确定要清空, 重新生成吗？", "", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                {
                    return;
                }
                // Deleted first so Load finds no file and returns the serial defaults, which Save
                // then writes.
                File.Delete(SystemCfg.ProjectCfgFile);
            }
            CfgYamlFile fi = new CfgYamlFile(SystemCfg.ProjectCfgFile);
            fi.Save(fi.Load(), showMsg: true);
        }

        private void openProjectCfg_click(object sender, RoutedEventArgs e)
        {
            // Writes a default project file if the current one is missing; choosing a file below
            // only changes the path, and nothing is loaded.
            CfgYamlFile.GetCfgStruct();
            var openFileDialog = new Microsoft.Win32.OpenFileDialog();

            openFileDialog.Filter = "YAML文件(*.yml,*.yaml)|*.yml;*.yaml|所有文件|*.*";
            bool? result = openFileDialog.ShowDialog();
            if (result == true)
            {
                SystemCfg.ProjectCfgFile = openFileDialog.FileName;
            }
        }

        private void saveProjectCfgAs_click(object sender, RoutedEventArgs e)
        {
            // Ensures there is a current file to copy from.
            CfgYamlFile.GetCfgStruct();
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "YAML文件(*.yml, *.yaml)|*.yml;*.yaml|所有文件|*.*";
            // Allows typing a new file name.
            openFileDialog.CheckFileExists = false;
            bool? result = openFileDialog.ShowDialog();

            if (result == true)
            {
                if (File.Exists(openFileDialog.FileName))
                {
                    log.Info("save cfg as, sys cfg=" + SystemCfg.ProjectCfgFile + ", openFileDialog=" + openFileDialog.FileName);
                    // Case-insensitive compare, so the current file cannot be chosen as its own
                    // copy.
                    if (openFileDialog.FileName.ToLower() == SystemCfg.ProjectCfgFile.ToLower())
                    {
                        MessageBox.Show(SystemCfg.ProjectCfgFile + ", 就是当前正在使用的选项文件，请返回另选.");
                        return;
                    }
                    if (MessageBox.Show(openFileDialog.FileName + " 已存在，你确定要覆盖它吗？", "", MessageBoxButton.OKCancel) != MessageBoxResult.OK)
                    {
                        return;
                    }
                    // Deleted before copying because File.Copy without overwrite throws when the
                    // target exists.
                    File.Delete(openFileDialog.FileName);
                }
                string srcCfgFile = SystemCfg.ProjectCfgFile;
                File.Copy(SystemCfg.ProjectCfgFile, openFileDialog.FileName);
                // The copy becomes the current project file.
                SystemCfg.ProjectCfgFile = openFileDialog.FileName;
                MessageBox.Show("已将当前选项文件, " + srcCfgFile + ",\n复制到\n" + openFileDialog.FileName);
            }
        }
        private void btnChipInfo_click(object sender, RoutedEventArgs e)
        {
            // The chip info, protect, erase and status pages are rebuilt on each click and keep no
            // state between visits.
            PageChipInfo pageChipInfo = new PageChipInfo(ma);
            contentFrm.Navigate(pageChipInfo);
        }

        private void btnPageProtect_click(object sender, RoutedEventArgs e)
        {
            PageProtect pageProtect = new PageProtect(ma);
            contentFrm.Navigate(pageProtect);
        }

        private void btnPageErase_click(object sender, RoutedEventArgs e)
        {
            PageErase pageErase = new PageErase(ma);
            contentFrm.Navigate(pageErase);
        }

        private void btnChipStatus_click(object sender, RoutedEventArgs e)
        {
            PageChipStatus pageChipStatus = new PageChipStatus(ma);
            contentFrm.Navigate(pageChipStatus);
        }

        private void btnReadWrite_click(object sender, RoutedEventArgs e)
        {
            if (pageReadWrite == null)
            {
                pageReadWrite = new PageReadWrite(ma);
            }
            contentFrm.Navigate(pageReadWrite);
            markClickedMenu(readWriteMenu);
        }

        /// <summary>
        /// Ends a chip task: clears the progress bar and task name and shows the menu again.
        /// </summary>
        public void endTask()
        {
            statusProgressBar.Value = 0;
            tbTaskName.Text = "";
            HideShowMenu(true);
        }

        /// <summary>
        /// Disables all major menus, then re-enables them by state. A read-protected chip gets only
        /// the protect menu. Otherwise ma.actionBtn, which must be set beforehand, follows the
        /// argument, and the major menus come back only when the port is open and the chip has been
        /// identified by a nonzero mcuIdNum and a non-empty mcuIdStr.
        /// </summary>
        public void HideShowMenu(bool actionBtnIsEnabled = true)
        {
            foreach (MenuItem mi in MajorMenus)
            {
                mi.IsEnabled = false;
            }
            if (ma.inReadProtect)
            {
                readWriteProtectMenu.IsEnabled = true;
            }
            else
            {
                ma.actionBtn.IsEnabled = actionBtnIsEnabled;
                if (!actionBtnIsEnabled)
                {
                    // serialCfgMenu is not in MajorMenus, so it is switched separately and stays
                    // off while a task runs.
                    serialCfgMenu.IsEnabled = false;
                }
                else
                {
                    serialCfgMenu.IsEnabled = true;
                    if (ma.spChat != null && ma.spChat.sPort != null && ma.spChat.sPort.IsOpen &&
                        ma.mcuIdNum != 0 && ma.mcuIdStr != "")
                    {
                        foreach (MenuItem mi in MajorMenus)
                        {
                            mi.IsEnabled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends the read-unprotect request twice, each time requiring the reply "yy" and then
        /// sleeping ResetWaitSeconds on the calling thread, and returns the result of
        /// enterBootMode. A timeout or wrong reply on the first send shows a message; a wrong
        /// second reply returns false without one.
        /// </summary>
        public bool RemoveReadProtect()
        {
            string responseStr;

            responseStr = ma.readoutUnprotect();
            if (ma.spChat.ReadTimedOut)
            {
                Util.msg("第一次下发命令 0x92 超时", "提示", MessageBoxButton.OK);
                return false;
            }
            if (responseStr == "yy")
            {
                System.Threading.Thread.Sleep(SystemCfg.ResetWaitSeconds * 1000);
                responseStr = ma.readoutUnprotect();
                if (responseStr == "yy")
                {
                    System.Threading.Thread.Sleep(SystemCfg.ResetWaitSeconds * 1000);
                    return ma.enterBootMode();
                }
            }
            else
            {
                Util.msg("第一次下发命令 0x92 失败, 应收到 yy, 但实际收到：0x " + Util.str2HexStr(responseStr), "提示", MessageBoxButton.OK);
            }
            return false;
        }
    }
}
