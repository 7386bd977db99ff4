/*
 * Backs a page of single boot-mode commands. Each button handler reads its inputs from text boxes,
 * makes one call on the object passed to the constructor, and checks the timeout flag on its
 * serial chat. It then writes a decoded result into resultTextBlock or a message box. Read replies
 * carry the ack character at both ends, and removeHeadTail strips that frame before any length
 * check. The write handlers fetch the write-protected zones and refuse data that falls inside
 * them. The three address boxes start at the main flash start address, and btnSwitchAddress_click
 * toggles them together between that address and the option page start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;

using log4net;

namespace WelbeVel
{
    /// <summary>
    /// 单个的命令
    /// </summary>
    public partial class PageCommands : System.Windows.Controls.Page
    {
        /// <summary>
        /// 日志对象
        /// </summary>
        public ILog log = LogManager.GetLogger("PageFunction");
        /// <summary>
        /// McuAction对象
        /// </summary>
        McuAction ma;
        /// <summary>
        /// 是否显示选项字页的入口地址。初始显示主闪存区，点切换按钮后显示选项字页
        /// </summary>
        bool entryAddrInOption = false;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="_ma"></param>
        internal PageCommands(McuAction _ma)
        {
            ma = _ma;
            // With no MCU ID the constructor returns before InitializeComponent, so the page is
            // left without its XAML content and none of the controls below are set up.
            if (ma.mcuIdNum == 0 || ma.mcuIdStr == "") return;  //没连接上，就不初始化页
            InitializeComponent();
            // The first entry of mainFlash is the start address, and the three boxes begin on it,
            // which matches entryAddrInOption starting out false.
            writeMemoryStartAddr.Text = Util.uint2HexStr(ma.chipCfg.mainFlash[0]);
            readMemoryStartAddr.Text = Util.uint2HexStr(ma.chipCfg.mainFlash[0]);
            tbGoAddress.Text = Util.uint2HexStr(ma.chipCfg.mainFlash[0]);
            //设置菜单被点击式样
            MainWindow win = (MainWindow)System.Windows.Application.Current.MainWindow;
            win.markClickedMenu(win.singleCmdMenu);

            commandsGroupBox.Header = new Label { Content = "单独的命令", FontSize = 13, FontWeight = FontWeights.Bold };
        }

        /// <summary>
        /// 读可执行的命令按钮被点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnReadCapableCmds_click(object sender, RoutedEventArgs e)
        {
            // The reply is expected to be the ack character, then a leading count character, then
            // the command bytes, then ack again.
            string result = ma.getCapableCmds();
            if (ma.spChat.ReadTimedOut)  return;  //超时了，已经显示了，直接return

            string cmds = removeHeadTail(result);
            // An empty string means removeHeadTail has already logged and shown the bad frame.
            if (cmds == "") return;
            // The stripped payload must be two characters longer than the value of its first
            // character; for example, a first character of 11 requires 13 characters in all.
            if (cmds.Length != cmds[0] + 2)
            {
                Util.msg($"长度不对({cmds.Length}) != {Convert.ToByte(cmds[0]).ToString()}: '{cmds}'", "提示", MessageBoxButton.OK);
                return;
            }
            int iCount = 0;
            string strCapableCmd = "MCU支持的命令:\n";
            // The loop walks every character, including the leading count, so entry #0 in the list
            // shows that count byte.
            foreach (char c in cmds)
            {
                byte b = (byte)c;
                string cmdStr = "";
                // Bytes missing from knownCmds are still listed, with an empty name after the hex
                // value.
                if (ma.knownCmds.ContainsKey(b))
                    cmdStr = ma.knownCmds[b];
                strCapableCmd += $"#{iCount}: 0x{b.ToString("X2")}, {cmdStr}\n";
                iCount++;
            }
            resultTextBlock.Text = strCapableCmd + "\n";
        }

        /// <summary>
        /// 读内核ID按钮被点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnReadCoreId_click(object sender, RoutedEventArgs e)
        {
            string result = ma.getId();
            if (ma.spChat.ReadTimedOut)  return;  //超时了，已经显示了，直接return

            string idStr = removeHeadTail(result);
            // Exactly three payload characters are accepted: a byte count followed by the two ID
            // bytes.
            if (idStr.Length != 3)
            {
                Util.msg($"长度不对({idStr.Length}): '{idStr}'", "提示", MessageBoxButton.OK);
                return;
            }
            // The second and third characters are joined big-endian, so the bytes 0x04 and 0x44
            // give 0x0444. Convert.ToInt16 on a char gives its character code.
            int idNum = (Convert.ToInt16(idStr[1]) << 8) + Convert.ToInt16(idStr[2]);
            log.Debug("coreId = " + idNum.ToString("X4"));
            string coreDesc = "";
            // Only this one ID value gets a label; any other ID is shown with no description.
            if (idNum == 0x444) coreDesc = " (ARM Cortex M0)";
            resultTextBlock.Text = $"字节数(永为1):\t{Convert.ToByte(idStr[0])}\n"
                                 + "CPU核ID:\t0x" + Convert.ToByte(idStr[1]).ToString("X2") + " " + Convert.ToByte(idStr[2]).ToString("X2")
                                 + coreDesc;
        }

        /// <summary>
        /// 读MCU的ID按钮被点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnReadCydebexMcuId_click(object sender, RoutedEventArgs e)
        {
            // This call already returns the ID as a number, so there is no frame to strip or
            // length to check here.
            int idNum = ma.getCydebexMcuId();
            if (ma.spChat.ReadTimedOut)  return;  //超时了，已经显示了，直接return

            string desc = "";
            // Only this one value gets a description appended; any other ID is shown as bare hex.
            if (idNum == 0xA802) desc = " (MS32F031)";
            resultTextBlock.Text = "Cydebex MCU ID: 0x" + idNum.ToString("X4") + desc;
        }

        /// <summary>
        /// 去掉字符串的首尾
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        string removeHeadTail(string s)
        {
            // The input needs at least two characters with the ack character at both ends. For
            // example, ack + "AB" + ack yields "AB". Anything else is logged, shown to the user
            // and turned into an empty string.
            if (s.Length < 2 || s[0] != ma.ack || s[s.Length - 1] != ma.ack)
            {
                log.Error("read result wrong, head/tail not both 'y': " + s);
                Util.msg("结果首尾不对(应都是y/0x79): " + s, "提示", MessageBoxButton.OK);
                return "";
            }
            // The Substring drops exactly one character from each end, so a bare two-ack reply
            // yields an empty payload.
            return s.Substring(1, s.Length - 2);
        }

        /// <summary>
        /// 读版本按钮被点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnReadVersion_click(object sender, RoutedEventArgs e)
        {
            string result = ma.getVersionAndStatus();
            if (ma.spChat.ReadTimedOut)  return;  //超时了，已经显示了，直接return

            string verOption = removeHeadTail(result);
            // Three payload bytes are required, and each is shown as two hex digits under its own
            // label.
            if (verOption.Length != 3)
            {
                Util.msg($"长度不对({verOption.Length}): '{verOption}'", "提示", MessageBoxButton.OK);
                return;
            }
            resultTextBlock.Text = "自举程序版本:\t0x" + Convert.ToByte(verOption[0]).ToString("X2")
                                + "\n兼容性选项字节1:\t0x" + Convert.ToByte(verOption[1]).ToString("X2")
                                + "\n读保护的状态:\t0x" + Convert.ToByte(verOption[2]).ToString("X2");
        }

        /// <summary>
        /// 读内存按钮被点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnReadMemory_click(object sender, RoutedEventArgs e)
        {
            // The start address must parse to exactly four bytes. The bytes are handed to
            // readMemory as they are, together with Endian.Little.
            byte[] startAddr = Util.hexStr2ByteArray(readMemoryStartAddr.Text);
            if (startAddr.Length != 4) { Util.msg("起始地址需要4个字节", "提示", MessageBoxButton.OK); return; }
            // Text that is not a decimal number in the short range is refused; only counts from 1
            // to 256 are sent.
            if (!short.TryParse(readMemoryCount.Text, out short count)) { Util.msg("数量需要1到256的数", "提示", MessageBoxButton.OK); return; }
            if (count > 256) { Util.msg("数量不能大于256", "提示", MessageBoxButton.OK); return; }
            if (count < 1) { Util.msg("数量不能小于1", "提示", MessageBoxButton.OK); return; }

            string result = ma.readMemory(startAddr, count, Endian.Little);
            if (ma.spChat.ReadTimedOut) { resultTextBlock.Text = ""; return; }  //超时了，已经显示了
            // The reply length is reported in characters, one per byte read, followed by the hex
            // dump.
            resultTextBlock.Text = $"读值({result.Length}字节): 0x {Util.str2HexStr(result)}";
        }

        /// <summary>
        /// 直接写按钮被点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnDirectWriteMemory_click(object sender, RoutedEventArgs e)
        {
            // This handler shares its body with the option-page button, which calls directWrite
            // through the dispatcher.
            directWrite();
        }

        /// <summary>
        /// “改选项页”按钮被点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnWriteToOption_click(object sender, RoutedEventArgs e)
        {
            MainWindow win = (MainWindow)System.Windows.Application.Current.MainWindow;
            win.tbTaskName.Text = "写入选项字页, 重启";
            // The status bar runs for twice ResetWaitSeconds, the same length as the sleep in the
            // task below.
            win.statusBarShowDuration(SystemCfg.ResetWaitSeconds * 2);
            Task.Run(() =>
            {
                // directWrite reads text boxes and sets resultTextBlock, so it is invoked on the
                // UI thread. The background task only waits and then calls enterBootMode.
                Application.Current.Dispatcher.Invoke(new Action(directWrite));
                // This waits twice ResetWaitSeconds, converted to milliseconds, for the restart
                // named in the task title before boot mode is entered again.
                System.Threading.Thread.Sleep(SystemCfg.ResetWaitSeconds * 1000 * 2);
                ma.enterBootMode();
            });
        }

        /// <summary>
        /// 直接写内存。用于写主闪存和选项字页
        /// </summary>
        void directWrite()
        {
            byte[] startAddr = Util.hexStr2ByteArray(writeMemoryStartAddr.Text);
            if (startAddr.Length != 4) { Util.msg("起始地址需要4个字节", "提示", MessageBoxButton.OK); return; }
            // The four address bytes are read big-endian, so 12 34 56 78 gives 0x12345678.
            uint memoryAddrNum = Util.fourBytes2Uint(startAddr, Endian.Big);
            // The data box may parse to any length, and that length is what the protected-zone
            // check and the write receive.
            byte[] data = Util.hexStr2ByteArray(writeMemoryData.Text);

            // The protected zones are fetched before dataInWriteProtectedZones checks the address
            // and data length against them. The erase-then-write handler uses the same two calls
            // in the same order.
            ma.getWriteProtectZones();
            if (ma.dataInWriteProtectedZones(memoryAddrNum, data.Length))
            { Util.msg("数据在写保护区！无法完成任务.", "提示", MessageBoxButton.OK); return; }

            // The whole data buffer is sent in one call. Its bool picks the message unless a
            // timeout was flagged.
            bool writeResult = ma.writeMemoryOneCmd(memoryAddrNum, data);
            if (ma.spChat.ReadTimedOut) { resultTextBlock.Text = ""; return; }  //超时了，已经显示了
            if (writeResult) resultTextBlock.Text = "写入成功";
            else resultTextBlock.Text = "写入异常";
        }

        /// <summary>
        /// 先擦后写按钮被点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnEraseThenWriteMemory_click(object sender, RoutedEventArgs e)
        {
            byte[] startAddr = Util.hexStr2ByteArray(writeMemoryStartAddr.Text);
            if (startAddr.Length != 4) { Util.msg("起始地址需要4个字节", "提示", MessageBoxButton.OK); return; }
            byte[] data = Util.hexStr2ByteArray(writeMemoryData.Text);
            uint memoryAddrNum = Util.fourBytes2Uint(startAddr, Endian.Big);

            ma.getWriteProtectZones();
            if (ma.dataInWriteProtectedZones(memoryAddrNum, data.Length))
            { Util.msg("数据在写保护区！无法完成任务.", "提示", MessageBoxButton.OK); return; }

            // The pages touched by address and length are worked out, then turned into bytes for
            // the erase. Convert.ToByte throws for a page number above 255.
            List<int> dataPages = ma.getDataInFlashPages(memoryAddrNum, data.Length);
            ma.eraseFlashPages(dataPages.Select(n => Convert.ToByte(n)).ToArray());

            // The write runs right after the erase, and only the timeout flag is checked
            // afterwards.
            ma.writeMemoryOneCmd(memoryAddrNum, data);
            if (ma.spChat.ReadTimedOut) { resultTextBlock.Text = ""; return; }  //超时了，已经显示了
            resultTextBlock.Text = "已写入. 成功与否待测, 请读出内存比较";
        }

        /// <summary>
        /// 擦全部按钮被点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnEraseMemoryPageAll_click(object sender, RoutedEventArgs e)
        {
            // The single page value 0xFF requests erasing every page, the same meaning PageErase
            // gives it.
            string result = ma.eraseFlashPages(new byte[] { 0xFF });
            if (ma.spChat.ReadTimedOut) { resultTextBlock.Text = ""; return; }  //超时了，已经显示了
            resultTextBlock.Text = "擦除结果: " + Util.checkY(result);
        }

        /// <summary>
        /// 擦部分按钮被点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnEraseMemoryPageArray_click(object sender, RoutedEventArgs e)
        {
            // Empty input does nothing. Any 0xFF in the list is refused because on its own that
            // value means erase all pages.
            byte[] pagesToErase = Util.hexStr2ByteArray(eraseMemoryPages.Text);
            if (pagesToErase.Length == 0) return;
            foreach (byte n in pagesToErase)
                if (n == 0xFF) { Util.msg("不能是 0xFF", "提示", MessageBoxButton.OK); return; }
            string result = ma.eraseFlashPages(pagesToErase);
            if (ma.spChat.ReadTimedOut) { resultTextBlock.Text = ""; return; }  //超时了，已经显示了
            resultTextBlock.Text = "擦除结果: " + Util.checkY(result);
        }

        /// <summary>
        /// 写保护按钮被点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnWriteProtect_click(object sender, RoutedEventArgs e)
        {
            byte[] sectorsToWriteProtect = Util.hexStr2ByteArray(tbWriteProtectSectors.Text);
            if (sectorsToWriteProtect.Length == 0) return;
            // The reply must be exactly "y". On success, a 2000 ms sleep runs after the user
            // closes the message box, then boot mode is entered again and only success is
            // reported.
            string result = ma.writeProtect(sectorsToWriteProtect);
            if (ma.spChat.ReadTimedOut) { resultTextBlock.Text = ""; return; }  //超时了，已经显示了
            if (result == "y")
            {
                Util.msg("写保护成功. 重启，需2-3秒, 之后会重进自举模式", "提示", MessageBoxButton.OK);
                System.Threading.Thread.Sleep(2000);
                if (ma.enterBootMode())
                    Util.msg("已成功重新进入自举模式", "提示", MessageBoxButton.OK);
            }
            else
                Util.msg("写保护结果异常(不是y): " + result, "提示", MessageBoxButton.OK);
        }

        /// <summary>
        /// 写解保护按钮被点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnWriteUnprotectAll_click(object sender, RoutedEventArgs e)
        {
            string result = ma.WriteUnprotectAll();
            if (ma.spChat.ReadTimedOut) { resultTextBlock.Text = ""; return; }  //超时了，已经显示了
            // A reply of one or two ack characters is taken as success, and the same restart and
            // boot-mode steps follow as for write protect.
            if (result == "yy" || result == "y")
            {
                Util.msg("移除全部写保护结果: 成功(yy). 会重启，需2-3秒, 之后会重进自举模式", "提示", MessageBoxButton.OK);
                System.Threading.Thread.Sleep(2000);
                if (ma.enterBootMode())
                    Util.msg("已成功重新进入自举模式", "提示", MessageBoxButton.OK);
            }
            else
                Util.msg("移除全部写保护结果异常: " + result, "提示", MessageBoxButton.OK);
        }

        /// <summary>
        /// 跳转到按钮被点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnGoTo_click(object sender, RoutedEventArgs e)
        {
            byte[] goAddr = Util.hexStr2ByteArray(tbGoAddress.Text);
            // Only an empty parse is refused here; the parsed bytes go to go whatever their count.
            if (goAddr.Length == 0) return;
            string result = ma.go(goAddr);
            if (ma.spChat.ReadTimedOut) { resultTextBlock.Text = ""; return; }  //超时了，已经显示了
            resultTextBlock.Text = "跳转结果: " + Util.checkY(result);
        }

        /// <summary>
        /// 地址切换按钮被点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void btnSwitchAddress_click(object sender, RoutedEventArgs e)
        {
            // The flag records which address set is showing. All three boxes are set together,
            // then the flag flips, so every click alternates between main flash and the option
            // page.
            if (entryAddrInOption)
            {
                string strMainFlashStartAddr = Util.uint2HexStr(ma.chipCfg.mainFlash[0]);
                readMemoryStartAddr.Text = strMainFlashStartAddr;
                writeMemoryStartAddr.Text = strMainFlashStartAddr;
                tbGoAddress.Text = strMainFlashStartAddr;
            }
            else
            {
                string strOptionPageStartAddr = Util.uint2HexStr(ma.chipCfg.option[0]);
                readMemoryStartAddr.Text = strOptionPageStartAddr;
                writeMemoryStartAddr.Text = strOptionPageStartAddr;
                tbGoAddress.Text = strOptionPageStartAddr;
            }
            entryAddrInOption = !entryAddrInOption;
        }
    }
}
