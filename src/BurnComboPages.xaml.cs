/*
 * Page for burning a Hex or S19 file. The user picks or drops a file and its text is shown as a
 * preview. On start, the file is parsed into address-keyed blocks, merged into one 0xFF-filled
 * buffer, and passed to BurnDataDict with the chosen erase mode and compare flag. The page also
 * draws a lock or unlock icon for each write-protect zone, read from the shared McuAction.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WelbeVel
{
    public partial class BurnComboPages : Page
    {
        McuAction ma;
        public ILog log = LogManager.GetLogger("PageBurn");  //全局日志
        /// <summary>
        /// Bound through DataContext to the erase-mode choices; index 0 means full-chip erase in
        /// BurnDataDict, and the default selects it.
        /// </summary>
        bool[] _eraseMode = { true, false };

        public bool[] EraseMode
        {
            get
            {
                return _eraseMode;
            }
        }

        public int SelectedEraseMode
        {
            get
            {
                // Index of the first true entry, or -1 when none is set.
                return Array.IndexOf(_eraseMode, true);
            }
        }

        internal BurnComboPages(McuAction _ma)
        {
            InitializeComponent();

            ma = _ma;

            DataContext = this;

            burnComboPagesGroupBox.Header = new Label() { Content = "烧录Hex/S19", FontSize = 13, FontWeight = FontWeights.Bold };

            refreshWriteProtectStatus();
        }

        internal void refreshWriteProtectStatus()//刷新芯片的页面保护状态
        {
            // Without a chip configuration the existing icons are left as they are.
            if (ma.chipCfg != null)
            {
                ma.getWriteProtectZones();//获取写保护扇区的列表, 存储在 writeProtectedZones 内

                // Rebuilds one icon and one label per zone, with the label red and bold for a
                // protected zone.
                writeProtectStatus.Children.Clear();
                for (int i = 0; i < ma.chipCfg.zoneCount; i++)
                {

                    Image img = new Image() { Height = 16 };
                    TextBlock txtBlock = new TextBlock() { Text = string.Format("区{0}", i), Margin = new Thickness(3, 0, 15, 0) };
                    if (ma.writeProtectedZones.Contains(i)) //这一区被写保护
                    {

                        img.Source = new BitmapImage(new Uri("pack://application:,,/rsc/icon/lock_16x.png", UriKind.RelativeOrAbsolute));

                        txtBlock.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("Red"));
                        txtBlock.FontWeight = FontWeights.UltraBold;
                    }
                    else
                    {
                        img.Source = new BitmapImage(new Uri("pack://application:,,/rsc/icon/unlock_16x.png", UriKind.RelativeOrAbsolute));
                    }

                    writeProtectStatus.Children.Add(img);
                    writeProtectStatus.Children.Add(txtBlock);
                }
            }
        }

        internal void refreshEraseZones()
        {
        }


        private void btnChooseFile_click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();

            fileDialog.Filter = "hex文件|*.hex|s19文件|*.s19|所有文件|*.*";
            fileDialog.InitialDirectory = SystemCfg.DialogInitDir;
            bool? result = fileDialog.ShowDialog();
            if (result != true)
            {
                return;
            }

            // The box holds the short form of the path; btnStartBurn_click expands it again with
            // exportedFileFullPath.
            tbFileName.Text = PageExport.exportedFileShortPath(fileDialog.FileName);

            tbNotice.Text = File.ReadAllText(fileDialog.FileName);
        }

        private void btnStartBurn_click(object sender, RoutedEventArgs e)
        {
            // A missing file is reported and nothing is sent to the chip.
            string fileFullPath = PageExport.exportedFileFullPath(tbFileName.Text.Trim());
            string ext = Path.GetExtension(fileFullPath).ToLower();
            if (File.Exists(fileFullPath) == false)
            {
                Util.msg(fileFullPath + "不存在", "提示");
                return;
            }
            // HideShowMenu enables and disables this button around the burn, so it is registered
            // before starting.
            ma.actionBtn = btnStartBurn;
            burnComboFile(fileFullPath);
        }


        private void burnComboFile(string fileName)
        {
            string ext = Path.GetExtension(fileName).ToLower();
            Dictionary<UInt32, byte[]> dataDict = new Dictionary<uint, byte[]>();
            uint startAddr = 0;
            (Application.Current.MainWindow as MainWindow).tbTaskName.Text = "读文件";

            // .s19 files are parsed by loadS37; any extension other than .hex leaves the
            // dictionary empty with start address 0.
            if (ext == ".s19")
            {
                (dataDict, startAddr) = PageExport.loadS37(fileName);
                if (dataDict.Keys.Count == 0)
                {
                    Util.msg(fileName + "里没读到任何数据.", "提示");
                    return;
                }
            }
            else if (ext == ".hex")
            {
                (dataDict, startAddr) = PageExport.loadHex(fileName);
                if (dataDict.Keys.Count == 0)
                {
                    Util.msg(fileName + "里没读到任何数据.", "提示");
                    return;
                }
            }
            // Gaps between blocks are filled with 0xFF, and the result is stored again as one
            // block under startAddr before empty runs are cleaned.
            var dataBuf = PageExport.mergeDataDictToBytes(dataDict, 0xff);
            dataDict.Clear();
            dataDict[startAddr] = dataBuf;
            if (dataBuf == null)
            {
                return;
            }
            Util.cleanDict4FF(dataDict);
            // The compare flag is true only when the Yes button is checked.
            BurnDataDict burn = new BurnDataDict(ma, dataDict, SelectedEraseMode, btnCompareYes.IsChecked == true);
            burn.burn();
        }

        private void btnShowBinaryFile_click(object sender, RoutedEventArgs e)
        {
            PageExport.showBinaryFileInNewWindow(tbFileName.Text.Trim());
        }

        private void btnCompare_checked(object sender, RoutedEventArgs e)
        {
            // Keeps the two buttons exclusive by hand; btnCompareNo can still be null if this
            // fires while the XAML is being loaded.
            RadioButton rdo = (RadioButton)sender;
            if (rdo.Name == "btnCompareYes")
            {
                if (btnCompareNo != null)
                {
                    btnCompareNo.IsChecked = false;
                }

            }
            else if (rdo.Name == "btnCompareNo")
            {
                btnCompareYes.IsChecked = false;
            }
        }

        private void textBox_previewDragEnter(object sender, DragEventArgs e)
        {
            //当拖入文件时，改变鼠标形状表示可接受（Copy）
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
        }

        /// <summary>
        /// A TextBox handles drag-over itself and does not accept file drops unless this event is
        /// marked handled.
        /// </summary>
        private void textBox_previewDragOver(object sender, DragEventArgs e)
        {
            //设置为已处理，这个事件不冒泡，这样父容器的DragOver事件就不会被触发
            e.Handled = true;
        }

        private void textBox_Drop(object sender, DragEventArgs e)
        {
            DataObject dataObject = e.Data as DataObject;
            if (dataObject.ContainsFileDropList())
            {
                // Only the first dropped file is used; a wrong extension still leaves its path in
                // the box but skips the preview.
                tbFileName.Text = dataObject.GetFileDropList()[0];
                string ext = Path.GetExtension(tbFileName.Text).ToLower();
                if (ext != ".s19" && ext != ".hex")
                {
                    Util.msg("警告！不象是 hex/s19 文件:\n  " + tbFileName.Text, "提示");
                    return;
                }

                tbNotice.Text = File.ReadAllText(tbFileName.Text);
            }
        }

    }
}
