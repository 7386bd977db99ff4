/*
 * Drives a microcontroller's serial boot loader through SerialPortChat. Each command goes out as a
 * byte frame, and the reply is read within a timeout and decoded byte for byte into a string whose
 * first character is checked against the ACK 'y'. Memory reads of up to 256 bytes, chunked writes
 * of SystemCfg.BytesPerCmd, page erases, option-area read-modify-write and the protection commands
 * are all built from runCmd and runByteArray. chipCfg holds defaults until getCydebexMcuId
 * recognises the chip, and the address checks, page maths and option writes all read it;
 * getWriteProtectZones fills the list that dataInWriteProtectedZones consults. The bulk writers
 * run on a pool thread, update the main window through the dispatcher, and verify through a
 * compare callback that reports back in readoutCompareResult and readoutCompareWrongData.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using log4net;


namespace WelbeVel {
    class  McuAction {
        /// <summary>
        /// Maps the 16-bit ID built by getCydebexMcuId to the name handed to ChipCfgYamlFile; the
        /// constructor fills it with a single entry.
        /// </summary>
        internal Dictionary<int, string> productIdDict = new Dictionary<int, string>();
        public ILog log = LogManager.GetLogger("McuAction");
        public SerialPortChat spChat = null;
        /// <summary>
        /// Replies are decoded as ISO-8859-1, where byte 0x79 becomes the character 'y', so
        /// comparing with ack and comparing with 'y' test the same byte.
        /// </summary>
        public byte ack = 0x79;
        public byte nack = 0x1f;
        public string mcuIdStr = "";
        public string mcuProductIdStr = "";
        public int mcuIdNum = 0;
        public Button actionBtn = new Button() { IsEnabled = true };
        /// <summary>
        /// Set by getReadProtectStatus when the status byte is 1 or more, and reset at the start of
        /// each query, so a timed-out or malformed query leaves it false.
        /// </summary>
        public bool inReadProtect = false;
        /// <summary>
        /// Cleared when readMemoryFromAddr starts its protocol exchange and set by each failed step
        /// there, so it describes only the latest read.
        /// </summary>
        public bool ReadError = false;
        /// <summary>
        /// Command byte to display name, loaded from cmds.yml and used only to label timeout
        /// messages in runByteArray.
        /// </summary>
        public Dictionary<int, string> knownCmds = new Dictionary<int, string>();

        /// <summary>
        /// Until getCydebexMcuId loads a matching configuration, this holds default values, and
        /// every range check here still runs against it.
        /// </summary>
        public ChipCfgStructNumber chipCfg = new ChipCfgStructNumber();
        /// <summary>
        /// Inclusive sizes derived from chipCfg in getCydebexMcuId; for example, an option range
        /// 0x1000..0x100F gives 16.
        /// </summary>
        public int optionByteCount = 0;
        public int mainFlashByteCount = 0;
        /// <summary>
        /// Zone indices filled by getWriteProtectZones; while this is empty,
        /// dataInWriteProtectedZones never reports a conflict.
        /// </summary>
        public int[] writeProtectedZones = new int[] { };
        private DateTime startBurnTime;
        /// <summary>
        /// Written by a compare callback: writeDataDict reads both fields right after each callback
        /// call, so the callback must set both before returning, as compareWithReadoutDontShowOnUI
        /// does.
        /// </summary>
        public bool readoutCompareResult = false;
        public byte[] readoutCompareWrongData = new byte[] { };

        /// <summary>
        /// getKnownCmds reads cmds.yml from the working directory, so File.ReadAllLines throws and
        /// construction fails if that file is missing.
        /// </summary>
        public McuAction() {
            spChat = new SerialPortChat();
            getKnownCmds();
            getProductIds();
        }

        private void getProductIds() {
            productIdDict[0xa802] = "ms32f031";
        }

        /// <summary>
        /// The hex text is parsed into raw bytes first, so the timeout and reply rules are those of
        /// runByteArray.
        /// </summary>
        public string runHexStr(string s, int maxBytesToReceive = -1) {
            return runByteArray(Util.hexStr2ByteArray(s), maxBytesToReceive);
        }

        /// <summary>
        /// Sends the frame and then waits for the reply. On timeout it returns an empty string,
        /// which callers treat as failure, and in developer mode it labels the command by its first
        /// byte via knownCmds.
        /// </summary>
        public string runByteArray(byte[] ba, int maxBytesToReceive = -1) {
            spChat.WriteCmd(ba);
            spChat.ReadWithinTimeout(maxBytesToReceive);
            if (spChat.ReadTimedOut) {
                string cmdName = "";
                if (knownCmds.ContainsKey(ba[0])) {
                    cmdName = "(" + knownCmds[ba[0]] + ")";
                }
                if (SystemCfg.DevMode) {
                    Util.msg(string.Format("超时(命令总长: {0}字节): {1} {2}", ba.Length, Util.bytes2HexStr(ba), cmdName), "提示");
                }
                return "";
            }
            // ISO-8859-1 maps each byte 0..255 to the character with the same code, so callers can
            // index the string and cast characters back to bytes without loss; the buffer is
            // locked during the copy so other code locking the same list cannot change it
            // meanwhile.
            lock (spChat.InBytes) return Encoding.GetEncoding("iso-8859-1").GetString(spChat.InBytes.ToArray());
        }

        public bool enterBootMode() {
            // The byte is formatted as "7F" and parsed back by runHexStr; unlike runCmd, no
            // complement byte is added.
            const byte b = 0x7f;
            string ret = runHexStr(b.ToString("X"));
            if (ret == "")
                return false;

            // Only a one-character ACK reply counts as success; anything longer is reported as an
            // abnormal reply.
            if (ret.Length == 1 && ret[0] == 'y')
                return true;

            if (SystemCfg.DevMode) {
                Util.msg("自举失败, 串口返回数据异常: " + ret, "提示"); 
            }

            return false;
        }

        private void checkTimedOut() {
            if (spChat.ReadTimedOut) {
                MessageBox.Show("读数据超时");
            }
        }
        
        public string runCmd(byte cmd, int maxBytesToReceive = -1) {
            // Each command goes out as the byte followed by its complement; for example, 0x11 is
            // sent as 0x11 0xEE.
            return runByteArray(new byte[] { cmd, (byte)(255 - cmd) }, maxBytesToReceive);
        }

        /// <summary>
        /// 下列那些数据包含 ACK(闭包确认位, 字节值 y/0x79)
        /// </summary>
        /// <returns></returns>
        public string getCapableCmds() {
            return runCmd(0x00, -1);
        }

        public string getVersionAndStatus() {
            return runCmd(0x01, 5);
        }

        /// <summary>
        /// 返回值 0 = 没有读保护
        ///         1 = 读保护
        ///         2 = 未解除读保护(此时 M0 行为异常, 另处理)
        ///        -1 = 超时
        ///        -2 = 返回的数据异常
        /// </summary>
        /// <returns></returns>
        public int getReadProtectStatus() {
            inReadProtect = false;
            // Uses the same command and five-byte reply as getVersionAndStatus: ACK, three bytes,
            // ACK.
            string s = runCmd(0x01, 5);
            if (spChat.ReadTimedOut) {
                return -1;
            }
            if (s.Length != 5) {
                if (SystemCfg.DevMode) {
                    Util.msg(string.Format("查询读保护时, 结果长度不对({0}): '{1}'", s.Length, s), "提示");
                }
                return -2;
            }
            // Both ends must be ACK. The status is the fourth byte, so a reply of y, ?, ?, 0x01, y
            // returns 1; any value up to 255 passes through unchanged.
            if (s[0] != 'y' || s[4] != 'y') {
                if (SystemCfg.DevMode) {
                    Util.msg("查询读保护时, 首或尾非 'y' ", "提示");
                }
                return -2;
            }
            short readProtect = Convert.ToInt16(s[3]); 
            if (readProtect >= 1) {
                inReadProtect = true;
            }
            return readProtect;
        }

        public string getId() {
            return runCmd(0x02, 5);
        }

        public int getCoreId() {
            string s = getId();
            if (spChat.ReadTimedOut)
                return 0;
            if (s.Length < 3)
                return 0;
            // Drops the first and last characters; only a five-character reply leaves the three
            // characters required below.
            string id16bitsStr = s.Substring(1, s.Length - 2);
            if (id16bitsStr.Length != 3) {
                Util.msg(string.Format("读MCU ID时, 数据长度不对({0}): '{1}'", id16bitsStr.Length, id16bitsStr), "提示");
                return 0;
            }

            // The first of the three is ignored and the other two form the ID, high byte first;
            // for example, codes 0x12 and 0x34 give 0x1234. Every failure returns 0.
            return (id16bitsStr[1] << 8) + id16bitsStr[2];
        }

        /// <summary>
        /// 读内存, 主要是读EEPROM 与 Flash, 其它内存地址也可以读但不建议。
        /// </summary>
        public string readMemory(byte[] startAddrByteArray, int byteCount, Endian returnEndian = Endian.Little) {
            // The four address bytes are read big-endian, most significant first.
            uint startAddr = Util.fourBytes2Uint(startAddrByteArray, Endian.Big);
            return readMemoryFromAddr(startAddr, byteCount, returnEndian);
        }

        public string readMemoryFromAddr(uint addr, int byteCount, Endian returnEndian = Endian.Little) {
            // Both the first and the last byte of the range are checked, and a range around the
            // area, so a read that only spills into or spans the boot loader or production info
            // area is also refused.
            if (checkAddrInBootLoader(addr) || checkAddrInBootLoader((uint)(addr + byteCount - 1))
                || (addr < chipCfg.bootLoader[0] && addr + byteCount - 1 > chipCfg.bootLoader[1])) {
                Util.msg("不能读系统内存里面的自举程序(boot loader)区.", "提示");
                return "";
            }

            // Outside developer mode the production info area is refused as well; the boot loader
            // area is refused in every mode.
            if (SystemCfg.DevMode == false) {
                if (checkAddrInProductionInfo(addr) || checkAddrInProductionInfo((uint)(addr + byteCount - 1))
                    || (addr < chipCfg.productionInfo[0] && addr + byteCount - 1 > chipCfg.productionInfo[1])) {
                    Util.msg("非开发者模式下，不能读生产信息区.", "提示");
                    return "";
                }
            }

            if (byteCount <= 0)
                return "";

            // The count travels as one byte holding count minus one, so 256 (sent as 255) is the
            // most it can express.
            if (byteCount > 256) {
                Util.msg("最长一次读256字节.", "提示");
                return "";
            }

            ReadError = false;
            string ret = runCmd(0x11, -1);
            // The reply to 0x11 passes if it is a single byte that is either the ACK or equal to
            // the command code itself.
            if (ret.Length != 1 || (ret[0] != ack && ret[0] != 0x11)) {
                string MsgStr = "读内存时出错，发 0x11 0xEE 后，应收到 y, 但实际";
                if (ret == "") {
                    MsgStr += "没收到任何数据. ";
                } else {
                    MsgStr += "收到 0x" + Util.str2HexStr(ret) + ". ";
                }
                MsgStr += "\n象是处于读保护状态, 或系统运行不正常。 请检查:\n\n  1. 芯片有没有连上?\n  2. Boot脚有没有置高,让芯片从系统区启动?\n\n并请试试复位.";
                Util.msg(MsgStr, "提示");
                ReadError = true;
                return "";
            }

            // 写起始地址, 分为 4 个字节
            byte[] addrBytes = Util.uint2AddrFourBytes(addr);
            // The four address bytes get an XOR byte appended, and a single ACK must come back
            // before the count is sent.
            ret = runByteArray(Util.addXorByte(addrBytes), -1);
            if (ret.Length != 1 || ret[0] != ack) {
                Util.msg("读内存时出错，发地址后，应收到 y, 但实际收到 0x" + Util.str2HexStr(ret) + ". " +
                    "象是处于读保护状态, 或系统运行不正常。 请试试硬件复位?", "提示");
                ReadError = true;
                return "";
            }

            // 打算读的字节数, N 是字节数减 1, 比如想读1字节, 则要输入 0
            ret = runCmd((byte)(byteCount - 1), byteCount + 1);
            if (ret == "") {
                Util.msg(string.Format("读内存出错，发字节数 {0} 后, 无返回值.", byteCount - 1), "提示");
                ReadError = true;
                return "";
            }

            if (ret[0] == 'y') {
                // Big reverses the order of the whole data string; Little returns the bytes in the
                // order received.
                if (returnEndian == Endian.Big)
                    return string.Join("", ret.Substring(1).Reverse());
                return ret.Substring(1);
            }

            Util.msg(string.Format("读内存出错，发字节数 {0} 后, 返回值: 0x{1}, 首字节非 ACK(0x79/y), 不返回数据。", byteCount - 1, Util.str2HexStr(ret)), "提示");
            ReadError = true;
            return "";
        }

        public string go(byte[] address) {
            // Only a timeout stops the jump here; the content of the first reply is not checked
            // before the address is sent.
            string ret = runCmd(0x21, -1 );
            if (spChat.ReadTimedOut) {
                Util.msg("跳转命令超时: " + Util.str2HexStr(ret), "提示");
                return "";
            }
            // Sends the address plus XOR byte and awaits one byte. Success means exactly "y", and
            // the reply is returned either way.
            ret = runByteArray(Util.addXorByte(address), 1);
            if (ret != "y") {
                Util.msg("跳转命令, 发送地址后0x" + Util.bytes2HexStr(Util.addXorByte(address)) + 
                               "，结果不是y(0x79): 0x" + Util.str2HexStr(ret), "提示");
            }
            return ret;
        }

        public string eraseFlashAllPages() {
            // A lone 0xff is the marker that eraseFlashPages treats as erase-all.
            byte[] allPages = new byte[] { 0xff };
            return eraseFlashPages(allPages);
        }

        public string eraseFlashPages(byte[] pages) {
            if (pages.Length == 0)
                return "";
            string ret = runCmd(0x43, -1);
            if (spChat.ReadTimedOut) {
                Util.msg("下发0x43指令后超时, 可能没进模式，请重启重连接试试。", "提示");
                return "";
            }
            if (ret.Length != 1 || ret[0] != ack) {
                Util.msg("擦除闪存页，下发0x43指令后没收到y, 结果异常: 0x " + Util.str2HexStr(ret) +
                    ", 象是没进模式，请重启重连接试试。", "提示");
                return ret;
            }

            // 如果擦除全部页, 只需发 0xff xx 而不是更多字节
            if (pages.Length == 1 && pages[0] == 0xff) {
                // runCmd frames the marker as 0xff 0x00. A list holding only page 255 takes this
                // path too.
                ret = runCmd(0xff, -1);
            }
            else {
                // Any other page list is framed by Util.addCountAndXor before sending.
                ret = runByteArray(Util.addCountAndXor(pages), -1);
            }

            if (ret != "y") {
                Util.msg("擦除页面失败: " + string.Join(", ", pages.Select(p => p.ToString())), "提示");
            }
            // The 60 ms pause runs whether or not the erase succeeded, so the next command is
            // never sent straight after.
            Thread.Sleep(60);
            return ret;
        }

        /// <returns>返回值不是 y(0x79) 就有问题(也可能芯片重启了)</returns>
        public string writeProtect(byte[] wpSectors) {

            if (wpSectors.Length == 0)
                return "";

            string ret = runCmd(0x63, -1);

            if (spChat.ReadTimedOut) {
                return "";
            }
            // A NACK to the command is handed back, so the sector list is not sent as a command.
            if (ret.Length != 1 || ret[0] != ack) {
                return ret;
            }

            return runByteArray(Util.addCountAndXor(wpSectors), -1);
        }

        public string WriteUnprotectAll() {
            // Like the readout commands below, this awaits two reply bytes and returns them
            // unchecked.
            return runCmd(0x73, 2);
        }

        /// <summary>
        /// 收到 yy(79 79) 后系统就复位.
        /// </summary>
        /// <returns></returns>
        public string readoutProtect() {
            return runCmd(0x82, 2);
        }

        public string readoutUnprotect() {
            return runCmd(0x92, 2);
        }

        /// <summary>
        /// Each line of the form "number: name" adds an entry; for example, "17: Read Memory" maps
        /// 17 to "Read Memory". Blank lines and lines without ": " after the first character are
        /// skipped.
        /// </summary>
        private void getKnownCmds() {
            string[] lines = File.ReadAllLines("cmds.yml");
            foreach (string line in lines) {
                string lineTrim = line.Trim();
                if (lineTrim == "" || lineTrim.IndexOf(": ") <= 0)
                    continue;
                string[] seg = lineTrim.Split(char.Parse(":"));
                // Convert.ToInt32 parses decimal text, so a key written as 0x11 throws
                // FormatException. Only the text between the first and second colon becomes the
                // name, and a repeated key keeps its last line.
                knownCmds[Convert.ToInt32(seg[0])] = seg[1].Trim();
            }
        }

        public void getWriteProtectZones() {
            List<int> zone = new List<int>();

            // Four bytes are read, but only the first is decoded below.
            string readout = this.readMemory(Util.uint2AddrFourBytes(chipCfg.flashWrprRegister), 4, Endian.Little);

            // After a failed read, the previous zone list stays in place.
            if (readout == "") {
                return;
            }
            byte wrpr = (byte)readout[0];
            for (int i = 0; i < 8; i++) {
                // For example, 0xFA (11111010) has bits 0 and 2 clear, giving zones 0 and 2; the
                // single byte can describe at most 8 zones.
                int zoneBit = (wrpr >> i) & 0x01;

                // 位为0表示那个Flash区域被写保护了
                if (zoneBit == 0) {
                    zone.Add(i);
                }
            }

            writeProtectedZones = zone.ToArray();
        }

        public int getCydebexMcuId() {
            // Resetting first means a failed read reports ID 0 with empty strings, never an
            // earlier chip's values.
            mcuIdNum = 0;
            mcuIdStr = "";
            mcuProductIdStr = "";



            // This read is itself checked against the chipCfg then in force, which is the default
            // configuration the first time.
            string readout = this.readMemory(new byte[] { 0x40, 0x01, 0x00, 0xfc }, 4, Endian.Little);


            // 返回值应由硬件相关的程序译码
            if (readout.Length < 4)
                return mcuIdNum;

            // Bytes at indices 3 and 2 form the ID, index 3 high; for example, 0x12 and 0x34 give
            // 0x1234 and mcuIdStr "1234".
            mcuIdNum = (readout[3] << 8) + readout[2];
            this.mcuIdStr = Convert.ToByte(readout[3]).ToString("X2") + Convert.ToByte(readout[2]).ToString("X2");
            // An unknown ID leaves chipCfg and both byte counts as they were.
            if (productIdDict.ContainsKey(mcuIdNum)) {
                mcuProductIdStr = productIdDict[mcuIdNum];
                chipCfg = ChipCfgYamlFile.GetChipCfgStruct(mcuProductIdStr);
                optionByteCount = (int)(chipCfg.option[1] - chipCfg.option[0]) + 1;
                mainFlashByteCount = (int)(chipCfg.mainFlash[1] - chipCfg.mainFlash[0]) + 1;
            }
            return mcuIdNum;
        }

        public (string, string, string,string) readUUID() {
            // The four fields lie back to back from uuid_wafer_x_addr in the order x, y, wafer
            // number, lot number, and their total goes through readMemory, so it must not exceed
            // 256.
            int UUIDBytes = chipCfg.uuid_wafer_x_bytes +
                            chipCfg.uuid_wafer_y_bytes +
                            chipCfg.uuid_wafer_no_bytes +
                            chipCfg.uuid_lot_no_bytes;
            string readout = readMemory(Util.uint2AddrFourBytes(chipCfg.uuid_wafer_x_addr), UUIDBytes, Endian.Little);
            if (readout.Length < UUIDBytes) {
                return ("", "", "","");
            }


            // Each field is cut out by its running offset and length and rendered as hex; a short
            // read has already returned four empty strings.
            string uuid_wafer_x = Util.bytes2HexStr(Util.str2Bytes(readout.Substring(0, chipCfg.uuid_wafer_x_bytes)));
            string uuid_wafer_y = Util.bytes2HexStr(Util.str2Bytes(readout.Substring(chipCfg.uuid_wafer_x_bytes, chipCfg.uuid_wafer_y_bytes)));
            string uuid_wafer_no = Util.bytes2HexStr(Util.str2Bytes(readout.Substring(chipCfg.uuid_wafer_x_bytes + chipCfg.uuid_wafer_y_bytes,
                                                                                                      chipCfg.uuid_wafer_no_bytes)));
            string uuid_lot_no = Util.bytes2HexStr(Util.str2Bytes(readout.Substring(chipCfg.uuid_wafer_x_bytes +
                                                                                                      chipCfg.uuid_wafer_y_bytes +
                                                                                                      chipCfg.uuid_wafer_no_bytes,
                                                                                                     chipCfg.uuid_lot_no_bytes)));

            return (uuid_wafer_x, uuid_wafer_y, uuid_wafer_no, uuid_lot_no);
        }

        public void writeDataDict(Dictionary<uint, byte[]> dataDict, bool compareResult, uint optionStartAddr,
                                byte[] optionData, Action<uint, byte[]> compareFunction) {
            // These first steps touch WPF controls directly, so the method must be called on the
            // UI thread.
            MainWindow mainWin = (MainWindow)(Application.Current.MainWindow);
            mainWin.tbTaskName.Text = "写入数据";
            mainWin.HideShowMenu(false);
            startBurnTime = DateTime.Now;
            // 在另一线程上写芯片
            Task.Run(() => {
                int totalCmds = getTotalWriteCmd(dataDict);
                List<uint> startAddrList = dataDict.Keys.ToList();
                // Blocks are written in ascending address order, and the comparison later walks
                // the same sorted list.
                startAddrList.Sort();
                int curCmds = 0;
                foreach (uint addr in startAddrList) {
                    byte[] data = dataDict[addr];

                    // This is the ceiling of length over BytesPerCmd. With 256 per command, a
                    // 600-byte block gives 599 / 256 + 1 = 3 commands of 256, 256 and 88 bytes.
                    int nCmd = (data.Length - 1) / SystemCfg.BytesPerCmd + 1;

                    // 每次写一条命令的字节数
                    for (int i = 0; i < nCmd; i++) {
                        uint newAddr = (uint)(addr + i * SystemCfg.BytesPerCmd);
                        var newData = data.Skip(SystemCfg.BytesPerCmd * i).Take(SystemCfg.BytesPerCmd);

                        if (!writeMemoryOneCmd(newAddr, newData.ToArray())) {
                            Util.msg("在地址0x" + Util.uint2HexStr(newAddr) + string.Format("写入{0}字节出错。原因待查.", SystemCfg.BytesPerCmd), "提示");
                            // A failed chunk ends the whole task, so later blocks, the option
                            // write and the comparison are all skipped.
                            Application.Current.Dispatcher.Invoke(mainWin.endTask);
                            return;
                        }
                        // Dispatcher.Invoke waits for the lambda to finish, so it sees the current
                        // i and curCmds. Progress counts commands across all blocks; for example,
                        // 10 of 40 shows 25.
                        Application.Current.Dispatcher.Invoke(() => {
                            MainWindow window = (MainWindow)(Application.Current.MainWindow);
                            window.statusProgressBar.Value = (curCmds + i) * 100 / totalCmds;
                        });
                    }

                    curCmds += nCmd;
                }

                if (optionData.Length != 0) {
                    // With showUI false, the option write sleeps through the reset wait on this
                    // pool thread and then re-enters boot mode before the timer below is read.
                    writeOptionCmd(optionStartAddr, optionData, false);
                }

                Application.Current.Dispatcher.Invoke(() => {
                    MainWindow window = (MainWindow)(Application.Current.MainWindow);
                    window.statusProgressBar.Value = 0;
                    window.tbTaskName.Text = "";
                });
                // The measured time covers the chunk writes and the option write with its reset
                // wait, but not the comparison.
                double secondsUsed = (DateTime.Now - startBurnTime).TotalSeconds;

                if (compareResult) {
                    Application.Current.Dispatcher.Invoke(() => {
                        MainWindow window = (MainWindow)(Application.Current.MainWindow);
                        window.tbTaskName.Text = "读出校验";
                    });

                    // 将读出的数据与原数据比较
                    int nGood = 0;
                    List<uint> wrongAddrList = new List<uint>();
                    List<byte[]> originDataList = new List<byte[]>();
                    List<byte[]> wrongDataList = new List<byte[]>();
                    int totalCmdsToCmp = 0;
                    // Uses the same ceiling as the write loop, so the compare progress spans every
                    // chunk.
                    for (int iAddr = 0; iAddr < startAddrList.Count; iAddr++) {
                        uint addr = startAddrList[iAddr];
                        byte[] data = dataDict[addr];
                        int needCmds = data.Length / SystemCfg.BytesPerCmd;
                        if (data.Length % SystemCfg.BytesPerCmd > 0) {
                            needCmds += 1;
                        }
                        totalCmdsToCmp += needCmds;
                    }

                    int iCmdToCmp = 0;
                    for (int iAddr = 0; iAddr < startAddrList.Count; iAddr++) {
                        uint addr = startAddrList[iAddr];
                        byte[] data = dataDict[addr];
                        int needCmds = data.Length / SystemCfg.BytesPerCmd;
                        if (data.Length % SystemCfg.BytesPerCmd > 0) {
                            needCmds += 1;
                        }
                        for (int iCmd = 0; iCmd < needCmds; iCmd++) {
                            uint newAddr = (uint)(addr + iCmd * SystemCfg.BytesPerCmd);
                            // The Math.Min length equals what Take alone would yield; only the
                            // last chunk of a block is shorter.
                            byte[] newData = data.Skip(iCmd * SystemCfg.BytesPerCmd).Take(Math.Min(SystemCfg.BytesPerCmd, data.Length - iCmd * SystemCfg.BytesPerCmd)).ToArray();

                            // The callback reports through readoutCompareResult and
                            // readoutCompareWrongData, which are read immediately after it
                            // returns.
                            compareFunction(newAddr, newData);
                            if (readoutCompareResult) {
                                nGood += 1;
                            }
                            else {
                                wrongAddrList.Add(newAddr);
                                originDataList.Add(newData);
                                wrongDataList.Add(readoutCompareWrongData);
                            }

                            Application.Current.Dispatcher.Invoke(() => {
                                MainWindow window = (MainWindow)(Application.Current.MainWindow);
                                window.statusProgressBar.Value = (iCmdToCmp * 100) / totalCmdsToCmp;
                            });
                            iCmdToCmp += 1;
                        }
                    }

                    // 比较选项区
                    if (optionData.Length != 0) {
                        // The option area is compared as one whole block and adds one more result
                        // to the counts.
                        compareFunction(optionStartAddr, optionData);
                        if (readoutCompareResult) {
                            nGood += 1;
                        }
                        else {
                            wrongAddrList.Add(optionStartAddr);
                            originDataList.Add(optionData);
                            wrongDataList.Add(readoutCompareWrongData);
                        }
                    }

                    Application.Current.Dispatcher.Invoke(() => {
                        mainWin.endTask();

                        if (wrongAddrList.Count == 0) {
                            Util.msg(string.Format("恭喜, {0}次写入的数据, 与再读出, 完全相同.\n\n", nGood) +
                                              "写入总用时: " + secondsUsed.ToString("F2") + " 秒", "提示");
                            return;
                        }

                        var diffs = string.Format("写入与再读出, {0}条相同, ", nGood) +
                                     string.Format("{0}条不同:\n", wrongAddrList.Count);
                        for (int iDiff = 0; iDiff < wrongAddrList.Count; iDiff++) {
                            uint diffAddr = wrongAddrList[iDiff];
                            diffs += "地址: " + diffAddr.ToString("X8") + ",\n";
                            diffs += "  写入: " + Util.bytes2HexStr(originDataList[iDiff]) + ",\n";
                            diffs += "  读出: " + Util.bytes2HexStr(wrongDataList[iDiff]) + "\n";
                        }

                        // The full list overwrites error.txt in SystemCfg.DialogInitDir, while the
                        // dialog shows at most ten entries.
                        string saveFile = SystemCfg.DialogInitDir + "\\error.txt";
                        File.WriteAllText(saveFile, diffs);
                        string diffsToShow = string.Format("糟糕, 写入与再读出, {0}次相同, ", nGood) +
                                                             string.Format("{0}次不同(已保存到\n  {1} .\n下面展示最多10次):\n",
                                                                wrongAddrList.Count, saveFile);

                        for (int iDiff = 0; iDiff < Math.Min(10, wrongAddrList.Count); iDiff++) {
                            uint diffAddr = wrongAddrList[iDiff];
                            diffsToShow += "地址: " + diffAddr.ToString("X8") + ",\n";
                            diffsToShow += "  写入: " + Util.bytes2HexStr(originDataList[iDiff]) + ",\n";
                            diffsToShow += "  读出: " + Util.bytes2HexStr(wrongDataList[iDiff]) + "\n";

                        }
                        Util.msg(diffsToShow, "提示");
                    });
                }
                else {
                    // Without verification, the menu is shown again directly instead of through
                    // endTask.
                    Application.Current.Dispatcher.Invoke(() => {
                        Util.msg("烧录完成, 未校验.", "提示");
                        mainWin.HideShowMenu(true);
                    });
                }
            });
        }

        public void writeBinDataToMainFlash(uint addr, byte[] data, bool compareResult, Action<uint, byte[]> compareFunction) {
            // This checks against writeProtectedZones as last filled by getWriteProtectZones.
            if (dataInWriteProtectedZones(addr, data.Length)) {
                Util.msg("数据在写保护区，无法完成任务.", "提示");
                return;
            }

            // mainFlash[1] is the last valid address, so data may end exactly on it.
            if (addr + data.Length - 1 > chipCfg.mainFlash[1]) {
                Util.msg("地址 + 数据超过主闪存物理地址.", "提示");
                return;
            }

            MainWindow mainWin = (MainWindow)(Application.Current.MainWindow);
            mainWin.tbTaskName.Text = "写入主闪存";
            // 在另一线程上写芯片
            Task.Run(() => {
                // Uses the same ceiling split as writeDataDict.
                int nCmd = (data.Length - 1) / SystemCfg.BytesPerCmd + 1;

                // 每次写一条命令的字节数
                for (int i = 0; i < nCmd; i++) {
                    uint newAddr = (uint)(addr + i * SystemCfg.BytesPerCmd);
                    var newData = data.Skip(SystemCfg.BytesPerCmd * i).Take(SystemCfg.BytesPerCmd);

                    if (!writeMemoryOneCmd(newAddr, newData.ToArray())) {
                        Util.msg("在地址0x" + Util.uint2HexStr(newAddr) + string.Format("写入{0}字节出错。原因待查.", SystemCfg.BytesPerCmd), "提示");
                        // On failure this returns without resetting the progress bar or showing
                        // the menu again.
                        return;
                    }
                    Application.Current.Dispatcher.Invoke(() => {
                        MainWindow window = (MainWindow)(Application.Current.MainWindow);
                        // Progress peaks at (nCmd - 1) * 100 / nCmd before being reset to 0; for
                        // example, three commands show 0, 33 and 66.
                        window.statusProgressBar.Value = i * 100 / nCmd;
                    });
                }

                // Send is the highest dispatcher priority, so this runs ahead of other queued UI
                // work.
                Application.Current.Dispatcher.Invoke(() => {
                    MainWindow window = (MainWindow)(Application.Current.MainWindow);
                    window.statusProgressBar.Value = 0;
                    window.tbTaskName.Text = "";

                    // With verification, the callback runs on the UI thread and the menu is not
                    // shown again here.
                    if (compareResult) {
                        compareFunction(addr, data);
                        return;
                    }
                    Util.msg("烧录完成, 未校验.", "提示");
                    mainWin.HideShowMenu(true);

                }, System.Windows.Threading.DispatcherPriority.Send);
            });
        }

        private int getTotalWriteCmd(Dictionary<uint, byte[]> dataDict) {
            int totalCmds = 0;

            foreach (byte[] data in dataDict.Values) {
                // Same ceiling per block as the write loop, so the progress denominator matches
                // the commands actually sent.
                totalCmds += (data.Length - 1) / SystemCfg.BytesPerCmd + 1;
            }
            return totalCmds;
        }

        public void writeOptionCmd(uint addr, byte[] data, bool showUI = true) {
            if (checkAddrInFlashOrOptionOrRam(addr) != 1) {
                Util.msg("地址0x" + Util.uint2HexStr(addr) + "不在选项(Option)区", "提示");
                return;
            }

            // For example, with a 16-byte option area at 0x1000, writing 4 bytes at 0x100C gives
            // 12 + 4 = 16 and passes, while 5 bytes gives 17 and is refused.
            if (addr - chipCfg.option[0] + data.Length > optionByteCount) {
                Util.msg("地址0x" + Util.uint2HexStr(addr) + " - " +
                    string.Format("{0}+ 数据长 {1} ", Util.uint2HexStr(chipCfg.option[0]), data.Length) +
                    string.Format("> {0}", optionByteCount), "提示");
                return;
            }

            List<byte> option = new List<byte>();

            // The whole option area is read, patched and written back as one command, so bytes
            // outside data keep their current values. The area must therefore fit both
            // readMemory's 256-byte limit and SystemCfg.BytesPerCmd.
            string readout = this.readMemory(Util.uint2AddrFourBytes(chipCfg.option[0]), optionByteCount, Endian.Little);

            if (readout.Length < optionByteCount) {
                Util.msg(string.Format("异常: 从Option没读到 {0} 个字节，只读到{1}. 不再读选项区", optionByteCount, readout.Length), "提示");
                return;
            }



            for (int i = 0; i < readout.Length; i++) {
                option.Add((byte)readout[i]);
            }

            // 根据写入的地址, 写入数据
            for (int i = 0; i < data.Length; i++) {
                // The offset of addr within the area places data among the bytes read back.
                option[i + (int)(addr - chipCfg.option[0])] = data[i];
            }

            if (!writeMemoryOneCmd(chipCfg.option[0], option.ToArray())) {
                // A failed write returns before the reset wait, so boot mode is not re-entered.
                return;
            }
            if (showUI) {
                MainWindow window = (MainWindow)(Application.Current.MainWindow);
                window.tbTaskName.Text = "写入选项字页";
                window.statusBarShowDuration(SystemCfg.ResetWaitSeconds, "");
            }

            // 有些产品在写FLASH的选项字页后, 会自动产生一次重启
            // With showUI the caller is the UI thread, so the wait runs on a pool thread and the
            // countdown can update.
            Action waitAndReenter = () => {
                Thread.Sleep(SystemCfg.ResetWaitSeconds * 1000);
                // The result of re-entering boot mode is not checked.
                enterBootMode();
            };
            if (showUI) {
                Task.Run(waitAndReenter);
            }
            else {
                waitAndReenter();
            }
        }

        /// <summary>
        /// 芯片类型决定了每个闪存的页数
        /// </summary>
        private uint getMainFlashPage(uint addr) {
            // Pages are fixed here at 1024 bytes counted from mainFlash[0]; for example, offset
            // 0x0C00 is page 3, and getPageBaseAddr is the inverse.
            return (addr - chipCfg.mainFlash[0]) / 1024;
        }

        private uint getPageBaseAddr(uint iPage) {
            return chipCfg.mainFlash[0] + iPage * 1024;
        }

        private int checkAddrInFlashOrOptionOrRam(uint addr) {
            // All ranges are inclusive and tested in the order flash, option, SRAM. The first
            // match wins, and -1 means outside all three.
            if (addr >= chipCfg.mainFlash[0] && addr <= chipCfg.mainFlash[1]) {
                return 0;
            }

            if (addr >= chipCfg.option[0] && addr <= chipCfg.option[1]) {
                return 1;
            }

            if (addr >= chipCfg.sram[0] && addr <= chipCfg.sram[1]) {
                return 2;
            }

            return -1;
        }
        private bool checkAddrInSysMemory(uint addr) {
            if (addr >= chipCfg.sysMemory[0] && addr <= chipCfg.sysMemory[1]) {
                return true;
            }
            return false;
        }

        private bool checkAddrInBootLoader(uint addr) {
            if (addr >= chipCfg.bootLoader[0] && addr <= chipCfg.bootLoader[1]) {
                return true;
            }
            return false;
        }
        private bool checkAddrInProductionInfo(uint addr) {
            if (addr >= chipCfg.productionInfo[0] && addr <= chipCfg.productionInfo[1]) {
                return true;
            }
            return false;
        }

        public bool dataInWriteProtectedZones(uint addr, int dataLength) {
            // This is integer division; for example, 32 pages in 8 zones gives 4 pages per zone.
            int pagesInAZone = chipCfg.pageCount / chipCfg.zoneCount;

            // Covers the page holding the first byte up to the one holding the last. For example,
            // offset 2560 with 2048 bytes ends at (2560 + 2048 + 1023) / 1024 = 5, so pages 2, 3
            // and 4 are checked, which touch zones 0 and 1 at 4 pages per zone.
            for (int iPage = (int)((addr - chipCfg.mainFlash[0]) / 1024);
                 iPage < ((long)(addr - chipCfg.mainFlash[0]) + dataLength + 1023) / 1024;
                 iPage += 1) {
                if (writeProtectedZones.Contains(iPage / pagesInAZone)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 写内存, (1次最多 SystemCfg.BytesPerCmd 字节)
        /// </summary>
        /// <returns>命令本身是否发生成功</returns>
        public bool writeMemoryOneCmd(uint addr, byte[] data) {
            // The first and last byte must each fall in one of the three areas, though not
            // necessarily the same one.
            if (checkAddrInFlashOrOptionOrRam(addr) < 0
                || checkAddrInFlashOrOptionOrRam((uint)(addr + data.Length - 1)) < 0) {

                Util.msg("地址越界了, 只能写主闪存区, 选项字区, 与 RAM", "提示");

                return false;
            }

            if (data.Length > SystemCfg.BytesPerCmd) {
                Util.msg(string.Format("不期望一条命令处理字节的长度 > {0}.", SystemCfg.BytesPerCmd), "提示");
                return false;
            }

            if (addr % 4u != 0u) {
                Util.msg("地址 0x" + addr.ToString("X8") + " 不是4倍数.", "提示");
                return false;
            }

            // A timeout returns false with no message here beyond runByteArray's own
            // developer-mode note.
            string ret = runCmd(0x31, -1);
            if (spChat.ReadTimedOut) {
                return false;
            }
            if (ret.Length != 1 || ret[0] != ack) {
                Util.msg("写内存结果异常: 0x " + Util.str2HexStr(ret), "提示");
                return false;
            }

            // 写 4 字节起始地址 +1 字节XOR
            var addrBytes = Util.addXorByte(Util.uint2AddrFourBytes(addr));
            ret = runByteArray(addrBytes, -1);

            if (ret.Length != 1 || ret[0] != ack) {
                Util.msg(string.Format("写内存, 发送起始地址 (0x {0}) 后, 结果不对: 0x {1}, 不是ACK(y, 0x79)",
                                  Util.bytes2HexStr(addrBytes), Util.str2HexStr(ret)), "提示");
                return false;
            }
            // The frame is a length byte holding count minus one, then the data, then the XOR
            // byte; for example, 8 bytes go out as 0x07, the 8 bytes and a check byte, 10 in all.
            var order = Util.addXorByte(new byte[] { (byte)(data.Length - 1) }.Concat(data).ToArray());
            ret = runByteArray(order, -1);
            if (ret == "y")
                return true;
            Util.msg("写内存, 发送数据后 (" + Util.bytes2HexStr(order) +
                        ")，结果不是y/0x79, 而是:0x " + Util.str2HexStr(ret), "提示");

            return false;
        }

        public void compareWithReadout(uint addr, byte[] data) {
            ReadBlockFlash readBlockFlash = new ReadBlockFlash(this);
            readBlockFlash.readBlockFlashAndCompare(addr, data.Length, data);
        }

        public void compareWithReadoutDontShowOnUI(uint addr, byte[] dataToCmp) {
            ReadBlockFlash readBlockFlash = new ReadBlockFlash(this);
            byte[] dataReadout = readBlockFlash.readBlockFlash(Util.uint2AddrFourBytes(addr), dataToCmp.Length, 0, 0, false);
            // Sets both result fields on every call, with empty wrong data on a match; this is
            // what writeDataDict expects from its callback.
            readoutCompareResult = dataToCmp.SequenceEqual(dataReadout);
            if (!readoutCompareResult) {
                readoutCompareWrongData = dataReadout;
            }
            else {
                readoutCompareWrongData = new byte[] { };
            }
        }
        public List<int> getDataInFlashPages(uint addr, int dataLen) {
            List<int> pagesList = new List<int>();

            // Uses the same page range as dataInWriteProtectedZones, but returns the page indices
            // instead of testing zones.
            for (int iPage = (int)(addr - chipCfg.mainFlash[0]) / 1024;
                 iPage < ((long)(addr - chipCfg.mainFlash[0]) + dataLen + 1023) / 1024;
                 iPage += 1) {
                pagesList.Add(iPage);
            }

            return pagesList;
        }

        public List<int> getDataDictInFlashPages(Dictionary<uint, byte[]> dataDict) {
            List<int> pagesList = new List<int>();
            List<uint> startAddrList = dataDict.Keys.ToList();
            startAddrList.Sort();

            foreach (uint addr in startAddrList) {
                int dataLen = dataDict[addr].Length;
                for (int iPage = (int)(addr - chipCfg.mainFlash[0]) / 1024;
                        iPage < ((long)(addr - chipCfg.mainFlash[0]) + dataLen + 1023) / 1024;
                        iPage += 1) {
                    // Blocks are visited in ascending address order and each page is listed once,
                    // in order of first appearance. For example, blocks at offset 0 (1500 bytes)
                    // and offset 0x400 (10 bytes) give [0, 1].
                    if (!pagesList.Contains(iPage))
                        pagesList.Add(iPage);
                }
            }
            return pagesList;
        }
    }
}
