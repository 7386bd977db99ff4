/*
 * Reads a range of MCU memory, given as a hex start address and byte count, and saves it as an
 * S-record, Intel hex or raw binary file. The constructor and the two preset buttons fill the
 * range from the chip configuration, using either the main flash bounds or the option area.
 * Starting an export checks the extension and the hex fields, records the start time, calls
 * HideShowMenu(false) and hands the range to ReadBlockFlash with saveData as its callback.
 * saveData reads the file name and start address from the page again, so edits made before it runs
 * change what is written.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;



namespace WelbeVel
{
    public partial class PageExportFromAddr : Page
    {
        public ILog log = LogManager.GetLogger("PageExport");
        McuAction ma;

        /// <summary>
        /// Count returned by the last save call; zero skips the success message.
        /// </summary>
        int bytesSaved;
        /// <summary>
        /// Set when an export starts, after the extension check, and read in saveData to report the
        /// elapsed seconds.
        /// </summary>
        DateTime startExportTime;


        internal PageExportFromAddr(McuAction _ma)
        {
            InitializeComponent();
            ma = _ma;
            // A zero ID triggers the ID query before chipCfg is read below.
            if (ma.mcuIdNum == 0)
            {
                ma.getCydebexMcuId();
            }
            tbStartAddr.Text = Util.uint2X9(ma.chipCfg.mainFlash[0], false);
            // The +1 treats mainFlash as inclusive bounds, e.g. 0x08000000..0x0800FFFF gives
            // 0x10000 bytes.
            tbByteCount.Text = Util.uint2X9(ma.chipCfg.mainFlash[1] - ma.chipCfg.mainFlash[0] + 1, false);
            tbFileName.Text = SystemCfg.SampleExportFile;

            pageExportGroupBox.Header = new Label()
            {
                Content = "从地址导出",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
            };
        }

        void btnChooseFile_click(object sender, RoutedEventArgs e)
        {
            string filter = "hex文件|*.hex|s19文件|*.s19|bin文件|*.bin|所有文件|*.*";
            SaveFileDialog dialog = new SaveFileDialog()
            {
                FileName = SystemCfg.SampleExportFile,
                InitialDirectory = SystemCfg.DialogInitDir,
                Filter = filter,
            };
            // ShowDialog returns bool?, so cancel or close (false or null) leaves the current
            // name.
            if (dialog.ShowDialog() != true) return;

            // The name is stored shortened; every later use expands it again with
            // exportedFileFullPath.
            tbFileName.Text = PageExport.exportedFileShortPath(dialog.FileName);
        }


        void btnStartExport_click(object sender, RoutedEventArgs e)
        {
            // The extension is lowercased, so ".HEX" passes, and saveData checks the same three
            // again.
            string fileExt = Path.GetExtension(PageExport.exportedFileFullPath(tbFileName.Text.Trim())).ToLower();
            if (!(new string[] { ".s19", ".bin", ".hex" }).Contains(fileExt))
            {
                Util.msg("不知如何处理文件格式 " + fileExt + " .", "提示", MessageBoxButton.OK);
                return;
            }

            startExportTime = DateTime.Now;

            // Both fields are parsed as hex after the spaces and "_" separators added on focus
            // loss are stripped. Bad text is refused with a message.
            uint startAddr;
            int byteCount;
            try
            {
                startAddr = Convert.ToUInt32(tbStartAddr.Text.Replace(" ", "").Replace("_", "").Trim(), 16);
                byteCount = Convert.ToInt32(tbByteCount.Text.Replace(" ", "").Replace("_", "").Trim(), 16);
            }
            catch (Exception)
            {
                Util.msg("起始地址和字节数需要16进制数", "提示", MessageBoxButton.OK);
                return;
            }
            // saveData rebuilds these bytes itself from the text box rather than reusing them.
            byte[] startAddrBytes = Util.uint2AddrFourBytes(startAddr);

            MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
            // Only an exact match with the option start address labels the task as option export;
            // any other start is labelled main flash.
            if (startAddr == ma.chipCfg.option[0])
            {
                mainWindow.tbTaskName.Text = ("导出选项字");
            }
            else
            {
                mainWindow.tbTaskName.Text = "导出主闪存";
            }

            // The McuAction is given the button that started this action before the read begins.
            ma.actionBtn = btnStartExport;
            mainWindow.HideShowMenu(false);

            tbNotice.Text = "";

            ReadBlockFlash rbf = new ReadBlockFlash(ma);
            // The read receives saveData, which gets the bytes that were read.
            rbf.readBlockFlashAndSave(startAddrBytes, byteCount, fileExt, saveData);
        }

        void btnShowBinaryFile_click(object sender, RoutedEventArgs e)
        {
            PageExport.showBinaryFileInNewWindow(tbFileName.Text.Trim());
        }

        /// <summary>
        /// Removing the separators leaves only hex digits to edit; tbLostFocus adds a "_" back.
        /// </summary>
        void tbGotFocus(object sender, RoutedEventArgs e)
        {
            ((TextBox)sender).Text = ((TextBox)sender).Text.Replace(" ", "").Replace("_", "");
        }

        void tbLostFocus(object sender, RoutedEventArgs e)
        {
            // Only text of exactly 8 characters is split, e.g. "08000000" becomes "0800_0000";
            // other lengths stay as typed.
            if (((TextBox)sender).Text.Length == 8)
            {
                ((TextBox)sender).Text = ((TextBox)sender).Text.Substring(0, 4) + "_" + ((TextBox)sender).Text.Substring(4, 4);
            }
        }

        void saveData(byte[] data)
        {
            string fileFullName = PageExport.exportedFileFullPath(tbFileName.Text.Trim());
            string fileExt = Path.GetExtension(fileFullName).ToLower();
            // There is no try here: this parse relies on the text still being what
            // btnStartExport_click already accepted.
            uint startAddr = Convert.ToUInt32(tbStartAddr.Text.Replace(" ", "").Replace("_", "").Trim(), 16);
            byte[] startAddrBytes = Util.uint2AddrFourBytes(startAddr);

            if (fileExt == ".s19")
            {
                bytesSaved = PageExport.saveS37(fileFullName, data, startAddrBytes);
            }
            else if (fileExt == ".hex")
            {
                bytesSaved = PageExport.saveBytesAsHex(fileFullName, data, startAddrBytes);
            }
            else if (fileExt == ".bin")
            {
                bytesSaved = PageExport.saveBin(fileFullName, data);
            }
            else
            {
                Util.msg("不识别的文件格式 " + fileExt + " .", "提示", MessageBoxButton.OK);
                return;
            }
            // A zero count from any of the three writers stops here without the timing message.
            if (bytesSaved == 0)
            {
                Util.msg("没读到数据，或读到的全是 0xFF. 不保存文件。", "提示", MessageBoxButton.OK);
                return;
            }

            double totalSeconds = (DateTime.Now - startExportTime).TotalSeconds;
            Util.msg(string.Format("已保存 {0} 个字节到: {1}.\n\n总用时: {2} 秒", bytesSaved, fileFullName, totalSeconds.ToString("F2")), "提示", MessageBoxButton.OK);
            // Text formats are loaded back into tbNotice; binary output is not shown as text.
            if (fileExt != ".bin")
            {
                tbNotice.Text = File.ReadAllText(PageExport.exportedFileFullPath(tbFileName.Text));
            }
        }

        void btnOption_click(object sender, RoutedEventArgs e)
        {
            tbStartAddr.Text = Util.uint2X9(ma.chipCfg.option[0], false);
            // The count is formatted as at least two hex digits, and both fields are locked so
            // this preset range is used unchanged.
            tbByteCount.Text = ma.optionByteCount.ToString("X2");
            tbStartAddr.IsEnabled = false;
            tbByteCount.IsEnabled = false;

            string fileExt = Path.GetExtension(tbFileName.Text).ToLower();
            // Only names starting with "flash." are swapped, case-insensitively, e.g. "Flash.hex"
            // becomes "option.hex"; any other name is kept.
            if (tbFileName.Text.ToLower().StartsWith("flash."))
            {
                tbFileName.Text = "option" + fileExt;
            }
        }

        void btnFlash_click(object sender, RoutedEventArgs e)
        {
            tbStartAddr.Text = Util.uint2X9(ma.chipCfg.mainFlash[0], false);
            tbByteCount.Text = Util.uint2X9(ma.chipCfg.mainFlash[1] - ma.chipCfg.mainFlash[0] + 1, false);
            tbStartAddr.IsEnabled = true;
            tbByteCount.IsEnabled = true;

            string fileExt = Path.GetExtension(tbFileName.Text).ToLower();
            // Mirrors btnOption_click: "option.s19" becomes "flash.s19", and the fields are
            // unlocked for editing.
            if (tbFileName.Text.ToLower().StartsWith("option."))
            {
                tbFileName.Text = "flash" + fileExt;
            }
        }

        /// <returns> 
        ///  = -1 有错误
        ///  = 0 没有读保护
        ///  = 1 部分保护
        ///  = 2 全部保护
        ///   </returns>
        private int getReadProtectStatus()
        {
            // Four bytes are read little-endian from the configured register address, and the
            // result comes back as a string.
            string readStateStr = ma.readMemory(Util.uint2AddrFourBytes(ma.chipCfg.flashObrRegister), 4, Endian.Little);
            if (ma.spChat.ReadTimedOut)
            {
                Util.msg("超时: 读取 读保护状态 寄存器 flashObrRegister", "提示", MessageBoxButton.OK);
                return -1;
            }
            if (readStateStr == "")
            {
                Util.msg("没读到 读保护状态 寄存器: flashObrRegister", "提示", MessageBoxButton.OK);
                return -1;
            }
            // 返回的数据可能不足四字节
            if (readStateStr.Length < 4)
            {
                Util.msg("读 flashObrRegister 时, 没读到足够的4字节数据: " + readStateStr, "提示", MessageBoxButton.OK);
                return -1;
            }
            // Only the first character's code is used; its low two bits give 0 or 1 directly, and
            // both 2 and 3 map to 2.
            byte readState = Convert.ToByte(readStateStr[0]);
            readState &= 0x03;
            if (readState == 0) return 0;
            if (readState == 1) return 1;
            return 2;
        }

    }
}
