/*
 * Lets the user tick 1024-byte flash pages, reads them from the MCU off the UI thread, and saves
 * the result as an .s19 or .hex file. The constructor needs an MCU id. Only then does
 * showFlashPages build the grid of page checkboxes "page{n}" and row buttons "zone{i}". Those
 * controls are registered by name, so the other handlers find them with FindName.
 * btnStartExport_click gathers the checked pages and reads each through ReadBlockFlash. It drops
 * blank bytes with Util.clean4FF and optionally adds the option bytes. It then hands the address
 * dictionary to saveDictData, which writes it through DictData and times the export from
 * startExportTime.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using log4net;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace WelbeVel
{
    /// <summary>
    /// ExportComboPages.xaml 的交互逻辑
    /// </summary>
    public partial class ExportComboPages : Page
    {
        public ILog log = LogManager.GetLogger("ExportPages");

        private McuAction ma;
        private DateTime startExportTime;
        internal ExportComboPages(McuAction _ma)
        {
            InitializeComponent();
            ma = _ma;
            if (ma.mcuIdNum == 0) { ma.getCydebexMcuId(); }
            // If the id is still 0, the page stays without a file name or page grid. The FindName
            // lookups below then return null, and the checks for null cover that case.
            if (ma.mcuIdNum == 0) { return; }

            tbFileName.Text = SystemCfg.SampleExportFile ?? "";
            tbOptionSize.Text = $"({ma.optionByteCount}字节)";
            showFlashPages();

            exportPagesGroupBox.Header = new Label() { Content = "按页导出", FontSize = 13, FontWeight = FontWeights.Bold };
        }

        private void btnChooseFile_click(object sender, RoutedEventArgs e)
        {
            string fileFilter = @"hex文件|*.hex|s19文件|*.s19|所有文件|*.*";
            SaveFileDialog dialog = new SaveFileDialog()
            {
                FileName = SystemCfg.SampleExportFile,
                InitialDirectory = SystemCfg.DialogInitDir,
                Filter = fileFilter
            };
            bool? result = dialog.ShowDialog();
            if (result != true) { return; }

            tbFileName.Text = PageExport.exportedFileShortPath(dialog.FileName);
        }

        private void btnStartExport_click(object sender, RoutedEventArgs e)
        {
            if (!checkFileExt()) { Util.msg("不识别的文件格式/扩展名", "提示", MessageBoxButton.OK); return; }
            List<int> checkedPages = getCheckedPages();

            startExportTime = DateTime.Now;

            ReadBlockFlash rbf = new ReadBlockFlash(ma);
            Dictionary<uint, byte[]> dictData = new Dictionary<uint, byte[]>();

            int totalPages = checkedPages.Count;
            // Integer progress total: with 8 pages and BytesPerCmd = 256, it is 8 * 1024 / 256 =
            // 32 commands.
            int totalCmds = totalPages * 1024 / SystemCfg.BytesPerCmd;

            if (cbOption.IsChecked == true)
            {
                totalPages += 1;
                // The option byte read counts as one more step in the progress total.
                totalCmds += 1; // 20200908 修正了进度
            }
 
            tbNotice.Text = "";
            MainWindow mainWin = (MainWindow)Application.Current.MainWindow;
            mainWin.tbTaskName.Text = "导出内存";
            ma.actionBtn = btnStartExport;
            mainWin.HideShowMenu(false);
            // Pages are read off the UI thread. A read error, already shown by readMemory, ends
            // the task and shows the menu again.
            Task.Run(() =>
            {
                for (int i = 0; i < checkedPages.Count; i++)
                {
                    int page = checkedPages[i];
                    // With mainFlash[0] = 0x08000000, page 3 starts at 0x08000C00.
                    uint uintPageStartAddr = ma.chipCfg.mainFlash[0] + (uint)(page * 1024);
                    byte[] bytes = rbf.readBlockFlash(Util.uint2AddrFourBytes(uintPageStartAddr), 1024, i, totalCmds, true);
                    if (ma.ReadError)
                    {
                        // 在这里 InvokeRequired 总是为 false ? 不能在这里弹出消息窗口
                        Application.Current.Dispatcher.Invoke(mainWin.endTask);
                        return;
                    }
                    // clean4FF may split a page into several address-keyed pieces. Each piece is
                    // written under its own start address.
                    foreach (var d in Util.clean4FF(bytes, uintPageStartAddr)) { dictData[d.Key] = d.Value; }
                }

                // The rest runs on the UI thread because it reads cbOption and sets the progress
                // bar. The option bytes are therefore read there, blocking the UI for that one
                // read.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (cbOption.IsChecked == true)
                    {
                        mainWin.statusProgressBar.Value = 99;
                        // The option bytes are stored under the option area's start address,
                        // alongside the flash pieces.
                        dictData[ma.chipCfg.option[0]] = rbf.readBlockFlash(Util.uint2AddrFourBytes(ma.chipCfg.option[0]), ma.optionByteCount, 0, 0, true);
                    }

                    saveDictData(dictData);

                    mainWin.endTask();
                });
            });
        }

        private bool checkFileExt()
        {
            string ext = System.IO.Path.GetExtension(tbFileName.Text.Trim()).ToLower();
            if (ext == ".s19" || ext == ".hex") { return true; }
            return false;
        }

        private void saveDictData(Dictionary<uint, byte[]> dictData)
        {
            // The total counts only bytes kept after the blank-byte cleaning, so an all-0xFF read
            // gives 0.
            int totalLen = dictData.Values.ToArray().Select(ba => ba.Length).Sum();
            if (totalLen == 0)
            {
                Util.msg("没读到数据，或读到的数据全是0xFF, 不保存文件.", "提示", MessageBoxButton.OK);
                return;
            }

            string fileName = PageExport.exportedFileFullPath(tbFileName.Text.Trim());
            string ext = System.IO.Path.GetExtension(fileName).ToLower();
            if (ext == ".s19")
            {
                DictData.saveS37(fileName, dictData);
            }
            else if (ext == ".hex")
            {
                DictData.saveHex(fileName, dictData);
            }
            else
            {
                Util.msg("不识别的文件格式 " + ext + " .", "提示", MessageBoxButton.OK);
                return;
            }
            // The elapsed time covers both the reads and the file write.
            double consumeSeconds = (DateTime.Now - startExportTime).TotalSeconds;
            Util.msg($"已保存 {totalLen} 字节到: {fileName} .\n\n总用时: {consumeSeconds.ToString("F2")} 秒.", "提示", MessageBoxButton.OK);
            // The saved file is shown for checking, read through the same trimmed path.
            if (File.Exists(fileName))
            {
                tbNotice.Text = File.ReadAllText(fileName);
            }
        }

        private void setAllCheckbox(bool trueOrFalse)
        {
            // Page names run from 0 to pageCount - 1, matching the names showFlashPages registers.
            for (int i = 0; i < ma.chipCfg.pageCount; i++)
            {
                // A page checkbox is missing when showFlashPages did not run (no MCU id).
                CheckBox cb = (CheckBox)(this.FindName($"page{i}"));
                if (cb != null) cb.IsChecked = trueOrFalse;
            }
        }

        private void btnSelectFlashAllPages_click(object sender, RoutedEventArgs e)
        {
            setAllCheckbox(true);
            for (int z = 0; z < ma.chipCfg.zoneCount; z++)
            {
                Button zb = (Button)(this.FindName($"zone{z}"));
                if (zb != null && zb.Content != null)
                {
                    // The first two characters are the select or unselect prefix. Substring(2)
                    // keeps the page range, so "勾选页0~3" becomes "不选页0~3".
                    zb.Content = "不选" + zb.Content.ToString().Substring(2);
                }
            }
        }

        private void btnUnselectFlashAllPages_click(object sender, RoutedEventArgs e)
        {
            setAllCheckbox(false);
            for (int z = 0; z < ma.chipCfg.zoneCount; z++)
            {
                Button zb = (Button)(this.FindName($"zone{z}"));
                if (zb != null)
                {
                    zb.Content = "勾选" + zb.Content.ToString().Substring(2);
                }
            }
        }

        private int getReadProtectStatus() // 读保护状态
        {
            // A result of -1 means the register could not be read: a timeout, an empty reply or
            // fewer than 4 characters. Each case has already shown a message.
            string readProtectResult = ma.readMemory(Util.uint2AddrFourBytes(ma.chipCfg.flashObrRegister), 4, Endian.Little);
            if (ma.spChat.ReadTimedOut)
            {
                Util.msg("超时: 读取 读保护状态 寄存器 flashObrRegister", "提示", MessageBoxButton.OK);
                return -1;
            }
            if (readProtectResult == "") { Util.msg("没读到 读保护状态 寄存器: flashObrRegister", "提示", MessageBoxButton.OK); return -1; }
            if (readProtectResult.Length < 4) { Util.msg("读 flashObrRegister 时, 没读到足够的4字节数据: " + readProtectResult, "提示", MessageBoxButton.OK); return -1; }
            // byte3, byte2 存 User设置的数据, byte1=byte3取反, byte0=byte2取反
            int readProtectStatus = Convert.ToByte(readProtectResult[0]) & 0x03;
            if (readProtectStatus == 0)
            {
                return 0; // 无保护
            }
            else if (readProtectStatus == 1)
            {
                return 1; // 第1级保护
            }
            return 2; // 第2级保护
        }

        private void showFlashPages() // 显示Flash页
        {
            if (ma.mcuIdNum == 0) { Util.msg("ma.chipCfg.mcuId == 0, 没成功进入模式?", "提示", MessageBoxButton.OK); return; }
            // Each row holds 4 pages, and its button's caption and click cover those 4 pages.
            for (int i = 0; i < ma.chipCfg.pageCount / 4; i++)
            {
                RowDefinition rowd = new RowDefinition();
                rowd.Height = new GridLength(25);
                PagesGrid.RowDefinitions.Add(rowd);

                Button zoneBtn = new System.Windows.Controls.Button();
                zoneBtn.Name = $"zone{i}";
                zoneBtn.Content = $"勾选页{i * 4}~{i * 4 + 3}";
                zoneBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                zoneBtn.Margin = new System.Windows.Thickness(10, 2, 0, 0);
                zoneBtn.Width = 85;
                zoneBtn.Background = null;

                zoneBtn.Click += zoneBtnClicked;

                System.Windows.Controls.Grid.SetRow(zoneBtn, i);
                System.Windows.Controls.Grid.SetColumn(zoneBtn, 4);
                PagesGrid.Children.Add(zoneBtn);
                // RegisterName is what lets FindName find these controls made in code. Registering
                // a name twice throws, so this runs once per page instance.
                this.RegisterName(zoneBtn.Name, zoneBtn);

                for (int j = 0; j < 4; j++)
                {
                    System.Windows.Shapes.Rectangle rect = new System.Windows.Shapes.Rectangle();
                    rect.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#eee")); //灰色
                    System.Windows.Controls.Grid.SetRow(rect, i);
                    System.Windows.Controls.Grid.SetColumn(rect, j);
                    PagesGrid.Children.Add(rect);

                    CheckBox nameCb = new CheckBox();
                    nameCb.Name = $"page{i * 4 + j}";
                    nameCb.Content = $"页{i * 4 + j}";
                    nameCb.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    nameCb.IsChecked = false;
                    nameCb.Margin = new System.Windows.Thickness(0, 6, 0, 0);
                    System.Windows.Controls.Grid.SetRow(nameCb, i);
                    System.Windows.Controls.Grid.SetColumn(nameCb, j);

                    PagesGrid.Children.Add(nameCb);
                    this.RegisterName(nameCb.Name, nameCb);
                }
            }
        }

        void zoneBtnClicked(object sender, RoutedEventArgs e)
        {
            // Everything after the four-letter "zone" prefix is the row number, so "zone5" toggles
            // pages 20 to 23.
            int zoneNumber = Convert.ToInt32(((Button)sender).Name.Substring(4));
            bool isChecked = false;
            // The button's prefix decides the action: "勾选" selects the four pages and flips the
            // caption to "不选", and the reverse clears them.
            if (sender != null && ((Button)sender).Content.ToString().Substring(0, 2) == "勾选")
            {
                isChecked = true;
                ((Button)sender).Content = "不选" + ((Button)sender).Content.ToString().Substring(2);
            }
            else { ((Button)sender).Content = "勾选" + ((Button)sender).Content.ToString().Substring(2); }

            for (int j = 0; j < 4; j++)
            {
                var nameCb = (CheckBox)(this.FindName($"page{zoneNumber * 4 + j}"));
                nameCb.IsChecked = isChecked;
            }
        }
        private List<int> getCheckedPages()
        {
            // Pages are collected in ascending order, which sets both the read order and the
            // progress index.
            List<int> checkedPages = new List<int>();
            for (int page = 0; page < ma.chipCfg.pageCount; page++)
            {
                CheckBox nameCb = (CheckBox)(this.FindName($"page{page}"));
                if (nameCb?.IsChecked == true)
                {
                    checkedPages.Add(page);
                }
            }
            return checkedPages;
        }

        // 显示导出的文本/16进制文件, 方便查错
        private void btnShowBinaryFile_click(object sender, RoutedEventArgs e)
        {
            PageExport.showBinaryFileInNewWindow(tbFileName.Text.Trim());
        }
    }
}
