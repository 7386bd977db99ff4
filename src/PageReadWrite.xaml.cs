/*
 * Reads and writes microcontroller memory over a serial link, driven from a WPF page. The page
 * parses hex addresses and data from its text boxes, checks alignment and write-protected zones
 * through McuAction, and reports each outcome in a message box. ReadBlockFlash splits larger
 * ranges into readMemory calls of at most SystemCfg.BytesPerCmd bytes, optionally on a background
 * task that updates progress through the dispatcher. SerialPortChat owns the SerialPort. WriteCmd
 * reconnects, clears the shared InBytes buffer and sends the bytes. The DataReceived handler
 * appends incoming ISO-8859-1 text to InBytes, and ReadWithinTimeout polls InBytes until enough
 * bytes arrive or the wait times out.
 */
using log4net;
using SharpYaml.Serialization;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace WelbeVel
{
    /// <summary>
    /// PageReadWrite.xaml 的交互逻辑
    /// </summary>
    public partial class PageReadWrite : Page
    {
        private McuAction ma; // mcuAction
        public ILog log = LogManager.GetLogger("PageReadWrite");
        /// <summary>
        /// True while the address boxes point at the option area rather than main flash; only
        /// btnSwitchAddress_click flips it.
        /// </summary>
        private bool entryAddrInOption=false;


        /// <summary>
        /// When the MCU has no id yet (mcuIdNum 0 or an empty mcuIdStr), this returns before
        /// InitializeComponent, so the XAML content is not loaded and no defaults are set.
        /// </summary>
        internal PageReadWrite(McuAction _ma)
        {
            ma = _ma;
            if (ma.mcuIdNum == 0 || ma.mcuIdStr == "")
                return;
            InitializeComponent();
            // Both address boxes start at the first main-flash address, formatted by Util.uint2X9,
            // matching the main-flash mode that entryAddrInOption false stands for.
            writeMemoryStartAddr.Text = Util.uint2X9(ma.chipCfg.mainFlash[0]);
            readMemoryStartAddr.Text = Util.uint2X9(ma.chipCfg.mainFlash[0]);
            MainWindow mw = (MainWindow)Application.Current.MainWindow;
            mw.markClickedMenu(mw.readWriteMenu);
            readGroupBox.Header = new Label() { Content = "读取", FontSize = 13, FontWeight = FontWeights.Bold };
            writeGroupBox.Header = new Label() { Content = "写入", FontSize = 13, FontWeight = FontWeights.Bold };

        }

        /// <summary>
        /// Strips a reply framed by ma.ack at both ends: ack + "AB" + ack gives "AB". A string
        /// shorter than two characters, or one with a wrong first or last character, is reported to
        /// the user and yields an empty string.
        /// </summary>
        private string removeHeadTail(string s)
        {
            if (s.Length < 2 || s[0] != ma.ack || s[s.Length - 1] != ma.ack)
            {
                Util.msg("结果首尾不对(应都是y/0x79): " + s, "提示", MessageBoxButton.OK);
                return "";
            }
          
            return s.Substring(1, s.Length - 2);
        }

        private void btnReadMemory_click(object sender, RoutedEventArgs e)
        {
            // Spaces and underscores are removed first because tbLostFocus shows eight-digit
            // addresses as XXXX_XXXX, which Convert.ToUInt32 cannot parse in base 16. Empty or
            // non-hex text, and a count that is no number in the short range, are refused.
            byte[] startAddr;
            int bytesCount;
            try
            {
                startAddr = Util.uint2AddrFourBytes(Convert.ToUInt32(readMemoryStartAddr.Text.Replace(" ", "").Replace("_", "").Trim(), 16));
                // Convert.ToInt16 throws for counts outside -32768..32767, which sends them to the
                // catch, while zero and negatives pass through to the range checks below.
                bytesCount = Convert.ToInt16(readMemoryCount.Text);
            }
            catch (Exception)
            {
                Util.msg("起始地址需要16进制数, 数量需要1到256的数", "提示", MessageBoxButton.OK);
                return;
            }
            if (startAddr.Length != 4)
            {
                Util.msg("起始地址需要4个字节", "提示", MessageBoxButton.OK);
                return;
            }
            // The count must be between 1 and 256.
            if (bytesCount > 256)
            {
                Util.msg("数量不能大于256", "提示", MessageBoxButton.OK);
                return;
            }
            if (bytesCount < 1)
            {
                Util.msg("数量不能小于1", "提示", MessageBoxButton.OK);
                return;
            }
            SerialPortChat spChat = ma.spChat;
            string s = ma.readMemory(startAddr, bytesCount, Endian.Little);
            // On a timeout the result box is emptied rather than left showing the previous read.
            if (spChat.ReadTimedOut)
            {
                resultTextBlock.Text = "";
                return;
            }
            // The byte count shown is the reply string's length, one character per byte. For a
            // 12-byte read the text reads "读值(12字节): 0x " followed by the hex from
            // Util.str2HexStr.
            resultTextBlock.Text = string.Format("读值({0}字节): 0x {1}", s.Length, Util.str2HexStr(s));
        }

        private void btnDirectWriteMemory_click(object sender, RoutedEventArgs e)
        {
            directWrite();
        }

        /// <summary>
        /// 写入选项字页, 重启
        /// </summary>
        private void btnWriteToOption_click(object sender, RoutedEventArgs e)
        {
            // The status bar is told to run for twice ResetWaitSeconds, the same span the
            // background task sleeps below.
            MainWindow mw = (MainWindow)Application.Current.MainWindow;
            mw.tbTaskName.Text = "写入选项字页, 重启";
            mw.statusBarShowDuration(2*SystemCfg.ResetWaitSeconds, "");
            // directWrite reads text boxes and shows message boxes, so it is marshalled to the UI
            // thread. The pool thread then sleeps twice ResetWaitSeconds (2000 ms with the default
            // of 1) before calling ma.enterBootMode.
            Task.Run(() => {
                Application.Current.Dispatcher.Invoke(directWrite);
                Thread.Sleep(SystemCfg.ResetWaitSeconds * 1000 * 2);
                ma.enterBootMode();
            });
            
            
           
        }

        /// <summary>
        /// Writes the data box to the address with a single writeMemoryOneCmd call and no erase.
        /// The address must be 4-aligned, and the data is passed through Util.fillBytesTo4Fold
        /// before both the protection check and the write, so both use the same length.
        /// </summary>
        private void directWrite()
        {
            uint startAddr = Convert.ToUInt32(writeMemoryStartAddr.Text.Replace(" ", "").Replace("_", "").Trim(), 16);
            if (Util.uint2AddrFourBytes(startAddr).Length != 4)
            {
                Util.msg("起始地址需要4个字节", "提示", MessageBoxButton.OK);
                return;
            }
            // Example: 0x08000004 % 4 is 0 and passes; 0x08000006 leaves 2 and is refused.
            if ((startAddr % 4) != 0)
            {
                Util.msg("起始地址必须是4的倍数", "提示", MessageBoxButton.OK);
                return;
            }
            byte[] dataToCmp = Util.fillBytesTo4Fold(Util.hexStr2ByteArray(writeMemoryData.Text));
            // The zones are fetched immediately before dataInWriteProtectedZones, the same order
            // used in btnEraseThenWriteMemory_click.
            ma.getWriteProtectZones();
            if (ma.dataInWriteProtectedZones(startAddr, dataToCmp.Length))
            {
                Util.msg("数据在写保护区！无法完成任务.", "提示", MessageBoxButton.OK);
                return;
            }
            bool res = ma.writeMemoryOneCmd(startAddr, dataToCmp);
            // The timeout is tested before res, so a timed-out write shows the timeout message and
            // never the generic failure text.
            if (ma.spChat.ReadTimedOut)
            {
                Util.msg("命令超时", "提示", MessageBoxButton.OK);
                return;
            }
            if (res)
            {
                Util.msg("写入成功", "提示", MessageBoxButton.OK);
                return;
            }
            Util.msg("写入结果异常", "提示", MessageBoxButton.OK);
        }

        /// <summary>
        /// Erases every flash page the data touches, then writes it with one command. Unlike
        /// directWrite, there is no alignment check or padding here. Only a timeout is reported
        /// after the write, and the user is told to read the memory back to confirm the result.
        /// </summary>
        private void btnEraseThenWriteMemory_click(object sender, RoutedEventArgs e)
        {
            byte[] startAddr = Util.uint2AddrFourBytes(Convert.ToUInt32(writeMemoryStartAddr.Text.Replace(" ", "").Replace("_", "").Trim(), 16));
            if (startAddr.Length != 4)
            {
                Util.msg("起始地址需要4个字节", "提示", MessageBoxButton.OK);
                return;
            }
            byte[] dataToCmp = Util.hexStr2ByteArray(writeMemoryData.Text);
            uint addr = Util.fourBytes2Uint(startAddr, Endian.Big);

            ma.getWriteProtectZones();
            if (ma.dataInWriteProtectedZones(addr, dataToCmp.Length))
            {
                Util.msg("数据在写保护区！无法完成任务.", "提示", MessageBoxButton.OK);
                return;
            }
            List<int> pages = ma.getDataInFlashPages(addr, dataToCmp.Length);
            // Convert.ToByte throws an OverflowException for any page index above 255 or below 0,
            // so only pages 0..255 can be erased this way.
            ma.eraseFlashPages(pages.Select(n => Convert.ToByte(n)).ToArray());

            ma.writeMemoryOneCmd(addr, dataToCmp);
            if (ma.spChat.ReadTimedOut)
            {
                Util.msg("操作超时", "提示", MessageBoxButton.OK);
                return;
            }
            Util.msg("已写入. 成功与否待测, 请读出内存比较", "提示", MessageBoxButton.OK);
        }

        /// <summary>
        /// Switches both address boxes between the first option address and the first main-flash
        /// address. It also swaps the enabled write buttons: option mode allows only
        /// write-and-restart, and main-flash mode allows only direct write and erase-then-write.
        /// </summary>
        private void btnSwitchAddress_click(object sender, RoutedEventArgs e)
        {
            entryAddrInOption = !entryAddrInOption;
            string x;
            if (entryAddrInOption)
            {
                x = Util.uint2X9(ma.chipCfg.option[0]);
                readMemoryStartAddr.Text = x;
                writeMemoryStartAddr.Text = x;
                // The read count becomes optionByteCount only when that is below 256; otherwise
                // the box keeps its earlier value.
                if (ma.optionByteCount < 256)
                    readMemoryCount.Text = ma.optionByteCount.ToString();
                btnWriteToOption.IsEnabled = true;
                btnEraseThenWrite.IsEnabled = false;
                btnDirectWrite.IsEnabled = false;

            }
            else
            {
                x = Util.uint2X9(ma.chipCfg.mainFlash[0]);
                readMemoryStartAddr.Text = x;
                writeMemoryStartAddr.Text = x;
                // Returning to main flash always resets the count to 12.
                readMemoryCount.Text = "12";
                btnWriteToOption.IsEnabled = false;
                btnEraseThenWrite.IsEnabled = true;
                btnDirectWrite.IsEnabled = true;
            }
        }

        private void tbGotFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            // Removes the separators tbLostFocus inserts, so the user edits plain hex digits.
            textBox.Text = textBox.Text.Replace(" ", "").Replace("_", "");
        }

        private void tbLostFocus(object sender, RoutedEventArgs e)
        {
            TextBox textBox = (TextBox)sender;
            // Only text of exactly eight characters is split: 08001000 becomes 0800_1000. Other
            // lengths stay as typed.
            if (textBox.Text.Length == 8)
                textBox.Text = textBox.Text.Substring(0, 4) + "_" + textBox.Text.Substring(4, 4);
        }

    }

    /// <summary>
    /// Reads ranges larger than one command by issuing consecutive readMemory calls of up to
    /// SystemCfg.BytesPerCmd bytes and joining the reply strings.
    /// </summary>
    class ReadBlockFlash
    {
        private McuAction ma; // mcuAction
        public ILog log = LogManager.GetLogger("ReadBlockFlash");

        internal ReadBlockFlash(McuAction _ma)
        {
            ma = _ma;
        }

        // 总是读出多个64字节
        internal byte[] readBlockFlash(byte[] startAddr, int bytesCount, int pageIndex = 0, int totalCmds = 0, bool doCleanEndFf = true)
        {
            // Example with BytesPerCmd 64 and bytesCount 150: nCmd is 2, plus 1 for the remainder
            // 22. That gives reads of 64, 64 and 22 bytes at address, address+64 and address+128.
            // Any read error returns an empty array, dropping blocks already read.
            uint address = Util.fourBytes2Uint(startAddr, Endian.Big);
            List<string> strList = new List<string>();
            int nCmd = bytesCount / SystemCfg.BytesPerCmd;
            if (bytesCount % SystemCfg.BytesPerCmd > 0)
                nCmd += 1;
            for (int i = 0; i < nCmd; i++)
            {
                string s = ma.readMemory(
                    Util.uint2AddrFourBytes(address + (uint)(i * SystemCfg.BytesPerCmd)),
                    Math.Min(SystemCfg.BytesPerCmd, bytesCount - i * SystemCfg.BytesPerCmd), Endian.Little
                    );
                if (ma.ReadError)
                    return new byte[] { };
                strList.Add(s);
                // A totalCmds of 0 turns off progress. Each pageIndex is treated as 1024 bytes:
                // with BytesPerCmd 64, page 2 starts at command offset 32, so command i reports
                // (i+32)*100/totalCmds percent.
                if (totalCmds > 0)
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ((MainWindow)Application.Current.MainWindow).statusProgressBar.Value = (int)((i + pageIndex * 1024 / SystemCfg.BytesPerCmd) * 100.0 / totalCmds);
                    });
                }
            }
            // Trailing 0xFF bytes are trimmed by default; callers pass false to keep the full
            // length.
            if (doCleanEndFf)
                strListCleanEndFF(strList);
            return Util.str2Bytes(string.Join("", strList));
        }

        /// <summary>
        /// Returns at once while a pool thread does the reading, touching controls only through
        /// Dispatcher.Invoke. The outcome is stored in ma.readoutCompareResult and shown in a
        /// message box. The count is split into commands exactly as in readBlockFlash.
        /// </summary>
        internal void readBlockFlashAndCompare(uint addr, int count, byte[] dataToCmp)
        {
            List<string> strList = new List<string>();
            int nCmd = count / SystemCfg.BytesPerCmd;
            if (count % SystemCfg.BytesPerCmd > 0)
                nCmd += 1;
            Task.Run(() =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ((MainWindow)Application.Current.MainWindow).tbTaskName.Text = "读出比较";
                });
                for (int i = 0; i < nCmd; i++)
                {
                    string s = ma.readMemory(Util.uint2AddrFourBytes(addr + (uint)(i * SystemCfg.BytesPerCmd)),
                        Math.Min(SystemCfg.BytesPerCmd, count - i * SystemCfg.BytesPerCmd), Endian.Little);
                    if (ma.ReadError)
                        break;
                    strList.Add(s);
                    // Progress is i*100/(nCmd-1), so the last command reaches 100: four commands
                    // report 0, 33, 66 and 100.
                    Application.Current.Dispatcher.Invoke(() => {
                        ((MainWindow)Application.Current.MainWindow)
                        .statusProgressBar.Value = (int)(i * 100.0 / (nCmd - 1));
                    });
                }

                // A read error, already shown by readMemory, leaves dataRead short, so the
                // compare below fails and is reported.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MainWindow mw = ((MainWindow)Application.Current.MainWindow);
                    mw.statusProgressBar.Value = 0;
                    mw.tbTaskName.Text = "";
                });
                byte[] dataRead = Util.str2Bytes(string.Join("", strList));
                // SequenceEqual also requires equal lengths, so the result is true only for an
                // identical byte-for-byte readback.
                ma.readoutCompareResult = dataToCmp.SequenceEqual(dataRead);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ((MainWindow)Application.Current.MainWindow).HideShowMenu(true);
                    // In DevMode the dialog dumps both byte arrays in hex with the address;
                    // otherwise it shows only a success line or the two lengths.
                    if (SystemCfg.DevMode)
                        Util.msg(string.Format("写进去的data: {0}字节:\n", dataToCmp.Length)
                            + Util.bytes2HexStr(dataToCmp) + "\n"
                            + string.Format("再读出的data: {0}字节:\n", dataRead.Length)
                            + Util.bytes2HexStr(dataRead) + "\n"
                            + "在地址: " + Util.uint2X9(addr, true) + ",\n"
                            + string.Format("比较结果: {0}", ma.readoutCompareResult), "提示", MessageBoxButton.OK);
                    else
                    {
                        if (ma.readoutCompareResult)
                            Util.msg("恭喜，写入与读出，完全一样!", "提示", MessageBoxButton.OK);
                        else
                            Util.msg(string.Format("糟糕, 在地址: {0}, 写进去 {1} 字节, ", Util.uint2X9(addr, true), dataToCmp.Length)
                                + string.Format("再读出 {0} 字节, ", dataRead.Length)
                                + "比较结果有差异", "提示", MessageBoxButton.OK);
                    }
                });
            });
        }


        /// <summary>
        /// Reads count bytes in the background and hands them to saveExportData on the UI thread,
        /// then calls mainWin.endTask. For any extension other than .bin, trailing 0xFF bytes are
        /// first trimmed per chunk. Util.byteArrayCleanEndFF is then applied to the joined bytes
        /// for every extension.
        /// </summary>
        internal void readBlockFlashAndSave(byte[] startAddr, int count, string ext, Action<byte[]> saveExportData)
        {
            uint addr = Util.fourBytes2Uint(startAddr, Endian.Big);
            List<string> strList = new List<string>();
            int nCmd = count / SystemCfg.BytesPerCmd;
            if (count % SystemCfg.BytesPerCmd > 0)
                nCmd += 1;

            // The main window is fetched on the calling thread before Task.Run, and the task then
            // uses it only inside Dispatcher.Invoke.
            MainWindow mainWin = ((MainWindow)Application.Current.MainWindow);
            Task.Run(() =>
            {
                for (int i = 0; i < nCmd; i++)
                {
                    string s = ma.readMemory(Util.uint2AddrFourBytes(addr + (uint)(i * SystemCfg.BytesPerCmd)),
                        Math.Min(SystemCfg.BytesPerCmd, count - i * SystemCfg.BytesPerCmd), Endian.Little);
                    if (ma.ReadError)
                    {
                        // The read error was shown by readMemory; the task ends with nothing saved.
                        Application.Current.Dispatcher.Invoke(mainWin.endTask);
                        return;
                    }
                    strList.Add(s);
                    Application.Current.Dispatcher.Invoke(() => {
                        ((MainWindow)Application.Current.MainWindow)
                        .statusProgressBar.Value = (int)(i * 100.0 / (nCmd - 1));
                    });
                }
                if (ext != ".bin")
                    strListCleanEndFF(strList);
                byte[] data = Util.byteArrayCleanEndFF(Util.str2Bytes(string.Join("", strList)));
                Application.Current.Dispatcher.Invoke(() =>
                {
                    saveExportData(data);
                    mainWin.endTask();
                });
            });
        }

        /// <summary>
        /// Trims trailing 0xFF bytes across the reply strings, one byte per character. Scanning
        /// from the last string backwards, all-0xFF or empty strings are removed, and the first
        /// string holding another byte is cut just after it. Example: ["AB", "A\xFF\xFF", "\xFF"]
        /// becomes ["AB", "A"]. A list of only 0xFF ends empty.
        /// </summary>
        private void strListCleanEndFF(List<string> strList)
        {
            // j stays -1 while every string scanned so far holds only 0xFF; the first hit ends the
            // method, so j is never carried from one string to the next.
            var j = -1;
            for (var i = strList.Count - 1; i >= 0; i--)
            {
                string s = strList[i];
                for (var k = s.Length - 1; k >= 0; k--)
                {
                    if ((byte)s[k] != 0xff)
                    {
                        j = k;
                        break;
                    }
                }
                if (j != -1)
                {
                    strList[i] = strList[i].Substring(0,j+1);
                    return;
                }

                strList.RemoveAt(i); //全ff移除
            }

        }
    }


    /// <summary>
    /// Serial settings taken from the YAML config. Parity and StopBits are stored as ints and cast
    /// to the System.IO.Ports enums in Connect.
    /// </summary>
    public class SerialInfo
    {
        public string PortName = "";
        public int BaudRate;
        public int Parity;
        public int StopBits;
        public int DataBits;
        /// <summary>
        /// Used both for SerialPort.ReadTimeout, raised to at least one second, and as the polling
        /// limit in ReadWithinTimeout.
        /// </summary>
        public int ReadTimeoutSeconds = 1;
    }

    // 对串口进行简单的读写操作        
    public class SerialPortChat
    {
        public SerialPort sPort;
        public ILog log = LogManager.GetLogger("SerialPortChat");
        public SerialInfo si ;


        /// <summary>
        /// Reset at the start of each ReadWithinTimeout and set there when the wait expires;
        /// callers check it right after an exchange.
        /// </summary>
        public bool ReadTimedOut = false;
        /// <summary>
        /// While true, the DataReceived handler discards input and ReadWithinTimeout stops waiting.
        /// Connect reattaches the handler and clears the flag.
        /// </summary>
        public bool PleasePause = false;

        /// <summary>
        /// Holds only the latest chunk from ReadExisting.
        /// </summary>
        public string InStr = "";
        public List<byte> InBytes = new List<byte>();

        public SerialPortChat() {
            // si is the SerialCfg object from the config at construction; Connect reads its fields
            // on every call.
            CfgStruct cs = CfgYamlFile.GetCfgStruct();
            si = cs.SerialCfg;
           
        }

        /// <summary>
        /// Reuses an open port after clearing its input, reattaching the handler if Pause detached
        /// it; otherwise it builds a new port from si. A zero baud rate is refused before anything
        /// else.
        /// </summary>
        public bool Connect()
        {
            if (si.BaudRate == 0)
            {
                Util.msg("波特率没设置", "提示", MessageBoxButton.OK);
                return false;
            }
            InStr = "";
            lock (InBytes) InBytes.Clear();
            if (sPort != null && sPort.IsOpen)
            {
                sPort.DiscardInBuffer();
                if (PleasePause)
                {
                    sPort.DataReceived += sPortDataReceived;
                    PleasePause = false;
                }
                return true;
            }
       
            PleasePause = false;
            // The name must be at least four characters and start with COM, such as COM3; null,
            // "COM" alone and other prefixes are refused.
            if (si.PortName == null || si.PortName.Length < 4 || si.PortName.Substring(0, 3) != "COM")
            {
                MessageBox.Show("好象串口端口没有选项。");
                return false;
            }
            try
            {
                sPort = new SerialPort(si.PortName, si.BaudRate, (Parity)si.Parity, si.DataBits, (StopBits)si.StopBits);
            }
            catch (Exception exp)
            {
                MessageBox.Show("打开串口报错, 好象串口设置有错: " + exp.ToString());
                return false;
            }
            // Example: ReadTimeoutSeconds 0 still gives 1000 ms.
            sPort.ReadTimeout = Math.Max(1, si.ReadTimeoutSeconds) * 1000;
            sPort.WriteTimeout = 1000;
            // A threshold of 1 raises DataReceived as soon as any byte arrives.
            sPort.ReceivedBytesThreshold = 1; // one byte
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // ISO-8859-1 maps each byte 0x00..0xFF to the character with the same code, so strings
            // from the port carry raw bytes one per character. The handler below turns them back
            // into bytes the same way.
            sPort.Encoding = System.Text.Encoding.GetEncoding("iso-8859-1");
            sPort.DataReceived += sPortDataReceived;
            try
            {
                sPort.Open();
            }
            catch
            {
                System.Windows.MessageBox.Show("未能打开端口： " + si.PortName);
                // A failed Open leaves sPort null, so the next Connect builds a fresh port.
                sPort = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Detaches the handler and sets PleasePause, then sleeps 200 ms; the port stays open, and
        /// the next Connect resumes it.
        /// </summary>
        public void Pause()
        {
            if (sPort != null && sPort.IsOpen)
            {
                PleasePause = true;
                sPort.DataReceived -= sPortDataReceived;
                System.Threading.Thread.Sleep(200);
            }
        }
        /// <summary>
        /// Like Pause, but also closes and drops the port, so the next Connect opens a new one.
        /// </summary>
        public void Close()
        {
            if (sPort != null && sPort.IsOpen)
            {
                PleasePause = true;
                sPort.DataReceived -= sPortDataReceived;
                System.Threading.Thread.Sleep(200);
                sPort.Close();
                sPort = null;
            }
        }

        /// <summary>
        /// SerialPort raises this event on a worker thread, not the UI thread.
        /// </summary>
        public void sPortDataReceived(Object sender, SerialDataReceivedEventArgs e)
        {
            // While paused, arriving input is thrown away, so stale bytes do not reach the next
            // exchange.
            if (PleasePause)
            {
                if (sPort != null)
                    sPort.DiscardInBuffer();
                return;
            }
            SerialPort port = (SerialPort)sender;
            try
            {
                // InStr holds only the latest chunk, while InBytes accumulates everything since
                // the last clear; InBytes is locked, as the sending thread clears and copies it.
                InStr = port.ReadExisting();
                lock (InBytes) InBytes.AddRange(System.Text.Encoding.GetEncoding("iso-8859-1").GetBytes(InStr));
            }
            catch {
                MessageBox.Show("Read serial error, connection closed?");
            }
            
        }
        /// <summary>
        /// Seconds since 1970 based on local DateTime.Now; here it is only used to measure elapsed
        /// time.
        /// </summary>
        public double unixTime()
        {
            return DateTime.Now.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
        }

        /// <summary>
        /// 最多等到收到maxReceivedBytes字节(为-1时收到任意字节即可), 直到超时. 超时则置ReadTimedOut
        /// </summary>
        public void ReadWithinTimeout(int maxReceivedBytes = -1)
        {
            // Example: with ReadTimeoutSeconds 1 and maxReceivedBytes 10, it polls every
            // SleepMilliSecondsBetweenRead ms and gives up after more than 1.2 s with fewer than
            // 10 bytes. A maxReceivedBytes of 0 returns at once. Pausing ends the wait without
            // setting ReadTimedOut.
            ReadTimedOut = false;
            double t0 = unixTime();
            while (!PleasePause)
            {
                if ((maxReceivedBytes == -1 && InBytes.Count > 0)
                     || (maxReceivedBytes >= 0 && InBytes.Count >= maxReceivedBytes))
                    break;
                Thread.Sleep(SystemCfg.SleepMilliSecondsBetweenRead);
                if (unixTime() - t0 > si.ReadTimeoutSeconds + 0.2)
                {
                    ReadTimedOut = true;
                    break;
                }
            }
        }

        /// <summary>
        /// 发送数据到串口, 在这里传byte[], 以避免外部string编码
        /// </summary>
        public int WriteCmd(byte[] cmd)
        {
            // Connect opens or resumes the port first. Both buffers are then cleared before
            // writing, so the next ReadWithinTimeout counts only the reply to this command.
            Connect();
            try
            {
                InStr = "";
                lock (InBytes) InBytes.Clear();
                if (sPort != null)
                {
                    sPort.DiscardInBuffer();
                    sPort.DiscardOutBuffer();
                    sPort.Write(cmd, 0, cmd.Length);
                }
                return cmd.Length;
            }
            catch
            {
                // A failed send is only logged to the console and reported as 0 bytes written.
                Console.WriteLine("Send error\n\r建议一: 请重新插拔USB串口, 检查是否被其他软件占用");
            }
            return 0;
        }

    }

}
