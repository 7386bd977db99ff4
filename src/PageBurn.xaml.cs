/*
 * Lets the user pick a bin image and burn it to the chip's main flash or option area through the
 * McuAction passed in, and shows which write-protect zones are locked. A file name arrives through
 * the dialog or a drag-and-drop into tbFileName, and is kept in the short form that PageExport
 * strips of SystemCfg.DialogInitDir. Starting a burn expands the name back, checks the target and
 * erase mode, takes the address range from ma.chipCfg and hands the work to BurnBinFile. The
 * handlers keep the compare pair and the target pair of radio buttons exclusive, and the erase
 * mode lives in the _eraseMode array that SelectedEraseMode reads.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static log4net.LogManager;
using static WelbeVel.Util;

namespace WelbeVel {
    /// <summary>
    /// Interaction logic for PageBurn.xaml
    /// </summary>
    public partial class PageBurn : Page {

        /// <summary>
        /// Supplied by the constructor; chip configuration, the write-protected zone list and the
        /// burn itself are all reached through it.
        /// </summary>
        private McuAction ma;
        /// <summary>
        /// Returns the backing array itself rather than a copy, so writing an element through this
        /// property changes what SelectedEraseMode reports.
        /// </summary>
        public bool[] EraseMode {
            get { return _eraseMode; }
        }

        /// <summary>
        /// Index of the first true element. With the default { true, false } this is 0, which the
        /// page treats as erase-all, and radioBtn_click checks rbErasePages for any other value. If
        /// no element is true the result is -1.
        /// </summary>
        public int SelectedEraseMode {
            get { return Array.IndexOf(_eraseMode, true); }
        }
        public ILog log = LogManager.GetLogger("PageBurn");
        /// <summary>
        /// Starts with erase-all selected.
        /// </summary>
        private bool[] _eraseMode = { true, false };





        internal PageBurn(McuAction _ma) {
            InitializeComponent();
            // Must be assigned before refreshWriteProtectStatus runs below, because that method
            // reads ma.chipCfg.
            ma = _ma;
            // The page is its own data context, so data bindings on it resolve against its public
            // properties.
            DataContext = this;
            //烧录Bin
            burnBinGroupBox.Header = new Label() {
                Content = "烧录Bin", FontSize = 13,
                FontWeight = FontWeights.Bold,

            };
            refreshWriteProtectStatus();
        }

        /// <summary>
        /// Rebuilds the status strip as an icon plus a label for each zone from 0 to zoneCount - 1,
        /// and shows a lock icon and a bold red label for zones listed in ma.writeProtectedZones.
        /// The panel is cleared first so repeated calls do not stack duplicates. When chipCfg is
        /// null nothing is touched and the old content stays.
        /// </summary>
        internal void refreshWriteProtectStatus() {
            if (ma.chipCfg != null) {
                // Called ahead of the loop, which reads ma.writeProtectedZones for each zone.
                ma.getWriteProtectZones();
                writeProtectStatus.Children.Clear();
                for (int i = 0; i < ma.chipCfg.zoneCount; i++) {
                    Image img = new Image() { Height = 16 };
                    TextBlock tbk = new TextBlock() { Text = string.Format("区{0}", i), Margin = new Thickness(3, 0, 15, 0) };
                    if (ma.writeProtectedZones.Contains(i)) {
                        img.Source = new BitmapImage(new Uri("pack://application:,,/rsc/icon/lock_16x.png"));
                        tbk.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("Red"));
                        tbk.FontWeight = FontWeights.UltraBold;
                    }
                    else {
                        img.Source = new BitmapImage(new Uri("pack://application:,,/rsc/icon/unlock_16x.png"));
                    }
                    writeProtectStatus.Children.Add(img);
                    writeProtectStatus.Children.Add(tbk);
                }
            }
        }

        /// <summary>
        /// Keeps the two compare buttons exclusive by unchecking the other one. btnCompareNo is
        /// null-checked because this handler can run while the page is still being built, before
        /// that field is set.
        /// </summary>
        private void btnCompare_checked(object sender, RoutedEventArgs e) {
            RadioButton rb = (RadioButton)sender;
            if (rb.Name == "btnCompareYes" && btnCompareNo != null) {
                btnCompareNo.IsChecked = false;
            }
            else if (rb.Name == "btnCompareNo") {
                btnCompareYes.IsChecked = false;
            }
        }

        /// <summary>
        /// Shows the open dialog in SystemCfg.DialogInitDir and stores the chosen name in short
        /// form. A non-.bin file has its whole content read as text into tbNotice, and choosing a
        /// .bin file clears the notice.
        /// </summary>
        private void btnChooseFile_click(object sender, RoutedEventArgs e) {
            OpenFileDialog dialog = new OpenFileDialog() {
                Filter = "bin文件|*.bin|所有文件|*.*",
                InitialDirectory = SystemCfg.DialogInitDir
            };

            // ShowDialog returns false or null on cancel, which leaves the current name unchanged.
            if (!(dialog.ShowDialog() == true)) {
                return;
            }
            // The directory prefix is stripped only when the file sits under DialogInitDir;
            // btnStartBurn expands a bare name back with exportedFileFullPath.
            tbFileName.Text = PageExport.exportedFileShortPath(dialog.FileName);
            if (Path.GetExtension(dialog.FileName).ToLower() != ".bin") {
                tbNotice.Text = File.ReadAllText(dialog.FileName);
            }
            else {
                tbNotice.Text = "";
            }
        }

        /// <summary>
        /// Checks run in order: erase-all on main flash with any locked zone, then no target
        /// chosen, then a missing file. Each failure shows a message and burns nothing. The chosen
        /// target then selects which two-entry range of chipCfg bounds the burn.
        /// </summary>
        private void btnStartBurn_click(object sender, RoutedEventArgs e) {
            // Recorded on ma before any check, so it is set even when the burn is refused.
            ma.actionBtn = btnStartBurn;
            // Erase-all of Main Flash is refused when any zone is write-protected.
            if (rbMainFlash.IsChecked == true && SelectedEraseMode == 0) {
                if (ma.writeProtectedZones.Length > 0) {
                    msg("有写保护区，无法全擦");
                    return;
                }
            }
            // A name with no backslash is taken as a file in DialogInitDir; any other name is used
            // as it is.
            string filePath = PageExport.exportedFileFullPath(tbFileName.Text.Trim());
            if (rbMainFlash.IsChecked == false && rbOption.IsChecked == false) {
                msg("请选择是要烧录到芯片哪一部份.");
                return;
            }
            if (rbMainFlash.IsChecked == true) {
                if (!File.Exists(filePath)) {
                    msg(filePath + "不存在");
                    return;
                }
                // mainFlash[0] is passed as the lowest address of the burn and mainFlash[1] as the
                // highest.
                burnMainFlashOrOptionFile(filePath, ma.chipCfg.mainFlash[0], ma.chipCfg.mainFlash[1]);
            }
            if (rbOption.IsChecked == true) {
                if (!File.Exists(filePath)) {
                    msg(filePath + "不存在");
                    return;
                }
                burnMainFlashOrOptionFile(filePath, ma.chipCfg.option[0], ma.chipCfg.option[1]);
            }
        }

        /// <summary>
        /// Only a .bin extension, compared case-insensitively, is burned; any other extension is
        /// reported and nothing is written. The current SelectedEraseMode is passed even for the
        /// option area, whose erase buttons radioBtn_click disables.
        /// </summary>
        private void burnMainFlashOrOptionFile(string fileName, uint addrMin, uint addrMax) {

            string ext = Path.GetExtension(fileName).ToLower();
            if (ext == ".bin") {
                new BurnBinFile(ma, fileName, addrMin, addrMax, SelectedEraseMode, btnCompareYes.IsChecked == true).burn();

            }
            else {
                msg("不识别的镜像文件格式: " + ext + " .");
            }
        }

        private void btnShowBinaryFile_click(object sender, RoutedEventArgs e) {
            PageExport.showBinaryFileInNewWindow(tbFileName.Text.Trim());
        }

        /// <summary>
        /// Keeps main flash and option exclusive. Choosing main flash re-enables the erase buttons
        /// and re-checks them from SelectedEraseMode so they show the stored mode; choosing option
        /// disables them.
        /// </summary>
        private void radioBtn_click(object sender, RoutedEventArgs e) {
            RadioButton clickedBtn = (RadioButton)sender;
            if (clickedBtn.Name == "rbMainFlash") {
                rbOption.IsChecked = false;
                rbEraseAll.IsEnabled = true;
                rbErasePages.IsEnabled = true;
                if (SelectedEraseMode == 0) {
                    rbEraseAll.IsChecked = true;
                    rbErasePages.IsChecked = false;
                }
                else {
                    rbEraseAll.IsChecked = false;
                    rbErasePages.IsChecked = true;
                }
            }
            else if (clickedBtn.Name == "rbOption") {
                rbMainFlash.IsChecked = false;
                rbEraseAll.IsEnabled = false;
                rbErasePages.IsEnabled = false;
            }
        }

        private void textBox_previewDragEnter(object sender, DragEventArgs e) {
            // 禁止拖入时也放入文本，只接受文件
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                e.Effects = DragDropEffects.Copy;
            }
            else {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Marking the preview event handled keeps the TextBox's own drag handling from replacing
        /// the effect, so a file drop can reach textBox_Drop.
        /// </summary>
        private void textBox_previewDragOver(object sender, DragEventArgs e) {
            e.Handled = true;
        }

        /// <summary>
        /// Takes only the first of the dropped files and keeps its full path. A name not ending in
        /// .bin raises a warning but is still kept.
        /// </summary>
        private void textBox_Drop(object sender, DragEventArgs e) {
            DataObject iData = e.Data as DataObject;
            // ContainsText(), GetText() ;   ContainsImage(), GetImage(),   ContainsAudio(), GetAudioStream(), ContainsFileDropList(), GetFileDropList()
            if (iData.ContainsFileDropList()) {
                tbFileName.Text = (iData.GetFileDropList())[0];
                if (System.IO.Path.GetExtension(tbFileName.Text).ToLower() != ".bin") {

                    msg("警告！不象是 bin 文件:\n  " + tbFileName.Text);
                }
            }
        }

    }
}
