/*
 * Reads and writes firmware images as raw bin, Motorola S-records (S19 with 16-bit S1 records, S37
 * with 32-bit S3 records) and Intel HEX, and gives the pages path helpers and an image viewer. The
 * loaders return a dictionary from each data record's address to its bytes, and loadS37 and
 * loadHex also return the lowest address seen. The S-record and HEX savers take a flat array plus
 * a start address and let clean4FF split it into address-keyed runs. They write the runs in
 * ascending address order, close the file with an end record and return the number of bytes in the
 * runs. mergeDataDictToBytes turns such a dictionary back into one flat array. The HEX writer
 * keeps the last extended address record in previousHex386Str across calls, and
 * saveBytesAsHex_uintAddr resets it at the start of each file, so two HEX saves must not run
 * interleaved.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static WelbeVel.Util;

namespace WelbeVel {
    public class PageExport : Page {

        public PageExport() {
        }

        /// <summary>
        /// Last type-04 record that getHexFileBlock emitted; a block writes a new one only when its
        /// own differs. Being static, it is shared by every caller.
        /// </summary>
        internal static string previousHex386Str = "";

        public static byte[] loadBin(string fileName) {
            return File.ReadAllBytes(fileName);
        }

        /// <summary>
        /// An empty array writes no file, leaving any existing one untouched, and returns 0.
        /// </summary>
        public static int saveBin(string fileName, byte[] bytesData) {
            if (bytesData.Length > 0) {
                File.WriteAllBytes(fileName, bytesData);
            }
            return bytesData.Length;
        }

        /// <summary>
        /// Parses S19 text into address → data for every S1 line. Lines are first trimmed from the
        /// end: a line is dropped while its trimmed length is 1 or less or its record-type digit is
        /// above '1', such as S9. For the lines S0, S1, S1, S9, "" the scan stops at the second S1,
        /// so only the first three lines are parsed. A bad checksum returns what was parsed so far,
        /// and a length that disagrees with the count throws.
        /// </summary>
        public static Dictionary<uint, byte[]> loadS19(string fileName) {
            Dictionary<uint, byte[]> dataDict = new Dictionary<uint, byte[]>();
            string[] allLines = File.ReadAllLines(fileName);
            int lastLineIndex = allLines.Length;
            for (int i = allLines.Length - 1; i >= 0; i--) {
                if (allLines[i].Trim().Length > 1 && allLines[i][1] <= '1') {
                    break;
                }
                lastLineIndex--;
            }
            if (lastLineIndex == 0) {
                return dataDict;
            }
            for (int i = 0; i < lastLineIndex; i++) {
                string line = allLines[i];
                // The S0 header record carries text, not data.
                if (line.StartsWith("S0")) {
                    continue;
                }
                if (!checkS19S37Checksum(line)) {
                    msg("s19 check sum 不正确: " + line);
                    return dataDict;
                }
                // The count byte covers the 2 address bytes, the data and the checksum, hence
                // minus 3. Count 0x13 gives 16 data bytes, and the line must then be 16 * 2 + 10 =
                // 42 characters.
                int s19LineDataByteLen = Convert.ToInt32(line.Substring(2, 2), 16) - 3;
                uint datAddr = Convert.ToUInt32(line.Substring(4, 4), 16);
                if (line.Trim().Length != s19LineDataByteLen * 2 + 4 + 6) {
                    string s = string.Format("s19 file, count {0}, wrong, line.Length={1}: line={2}", s19LineDataByteLen, line.Length, line);
                    msg(s);
                    throw new Exception(s);
                }
                List<byte> byteList = new List<byte>();
                for (int j = 0; j < s19LineDataByteLen; j++) {
                    // Data starts after "S1", the count and the four address digits, at character
                    // 8.
                    byteList.Add((byte)Convert.ToUInt16(line.Substring(j * 2 + 8, 2), 16));
                }
                // A later record with the same address replaces the earlier one.
                dataDict[datAddr] = byteList.ToArray();
            }
            return dataDict;
        }

        /// <summary>
        /// Same scheme as loadS19 for S3 lines with a 4-byte address. Only lines whose type digit
        /// is '7', or whose trimmed length is 1 or less, are trimmed from the end. The lowest
        /// record address is returned with the data; it is 0 for an empty file, and also after a
        /// bad checksum, which returns the records read so far.
        /// </summary>
        public static (Dictionary<uint, byte[]>, uint) loadS37(string fileName) {
            Dictionary<uint, byte[]> dataDict = new Dictionary<uint, byte[]>();
            string[] allLines = File.ReadAllLines(fileName);
            int lastLineIndex = allLines.Length;
            for (int i = allLines.Length - 1; i >= 0; i--) {
                if (allLines[i].Trim().Length > 1 && allLines[i][1] != '7') {
                    break;
                }
                lastLineIndex--;
            }
            if (lastLineIndex == 0) {
                return (dataDict, 0);
            }
            uint minAddress = 0;
            // Stays false until the first data record, so that record seeds minAddress whatever
            // its value.
            bool firstLine = false;
            for (int i = 0; i < lastLineIndex; i++) {
                string line = allLines[i];
                // The S0 header record carries text, not data.
                if (line.StartsWith("S0")) {
                    continue;
                }
                if (!checkS19S37Checksum(line)) {
                    msg("s37 check sum 不正确: " + line);
                    return (dataDict, 0);
                }
                // Minus 5 for the 4 address bytes and the checksum. Count 0x25 gives 32 data
                // bytes, so the line must be 32 * 2 + 14 = 78 characters, and data starts at
                // character 12.
                int s37LineDataByteLen = Convert.ToInt32(line.Substring(2, 2), 16) - 5;
                uint datAddr = Convert.ToUInt32(line.Substring(4, 8), 16);
                if (!firstLine || datAddr < minAddress) {
                    firstLine = true;
                    // The returned minimum is the smallest record address, so records may come in
                    // any order.
                    minAddress = datAddr;
                }
                if (line.Trim().Length != s37LineDataByteLen * 2 + 6 + 8) {
                    string s = string.Format("s37 file, count {0}, wrong, line.Length={1}: line={2}", s37LineDataByteLen, line.Length, line);
                    msg(s);
                    throw new Exception(s);
                }
                byte[] byteList = new byte[s37LineDataByteLen];
                for (int j = 0; j < s37LineDataByteLen; j++) {
                    byteList[j] = ((byte)Convert.ToUInt16(line.Substring(j * 2 + 12, 2), 16));
                }
                dataDict[datAddr] = byteList;
            }
            return (dataDict, minAddress);
        }

        /// <summary>
        /// 不会检查数据校验，如果数据为空，返回 0；数据不为空，返回写入的字节数量
        /// 返回实际输出的字节数量，也用于提示保存是否成功
        /// 如果数据文件为空，直接返回0
        /// 2022-09-04 添加 baseAddr 保存的字节开始地址，比如从 0x09000000 开始，S19 文件也不会从 0x09000000 开始保存，而是只有偏移。
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="bytesData"></param>
        /// <param name="startAddr"></param>
        public static int saveS19(string fileName, byte[] bytesData, byte[] startAddr, uint baseAddr) {
            // The four start-address bytes are read big-endian by toAddr32.
            uint startAddrNum = toAddr32(startAddr);
            Dictionary<uint, byte[]> dataDict = clean4FF(bytesData, startAddrNum);


            if (DictData.valuesCount(dataDict) == 0) {
                return 0;
            }
            // With start 0x09000100 and baseAddr 0x09000000 the records are written from offset
            // 0x100, and the check below then allows at most 0xFF00 bytes.
            startAddrNum -= baseAddr;
            // The shifted keys go into a new dictionary, so no entry lands on one not yet shifted.
            dataDict = dataDict.ToDictionary(kv => kv.Key - baseAddr, kv => kv.Value);
            // S1's address field has 16 bits, so the shifted data must end at or below 0xFFFF.
            if (startAddrNum + bytesData.Length > 0x10000) {
                msg("起始地址 + 数据长度 > 0xFFFF (64KB), 无法保存为S19, 请考虑S28 或 S37");
                return 0;
            }
            var keyList = dataDict.Keys.ToList();
            keyList.Sort();
            List<string> strList = new List<string>();
            foreach (var i in keyList) {
                strList.Add(getS19Content(dataDict[i], i));
            }

            // The end record S9 with address 0000 has checksum 0xFF - 0x03 = 0xFC.
            File.WriteAllText(fileName, String.Join("", strList) + "S9030000FC\n");
            // \n is needed, otherwise, it can't recognized as S-format file
            // \r is also not needed
            return dataDict.Values.Select(bytes => {
                return bytes.Length;
            }).ToArray().Sum();
        }

        /// <summary>
        /// Emits one S1 line per 16 bytes of a run. The count is data bytes + 3, so a full line has
        /// count 0x13 and a 5-byte tail has 0x08. The checksum is the ones' complement of the low
        /// byte of the sum of count, address bytes and data, the same value s19s37Checksum computes
        /// when reading.
        /// </summary>
        private static string getS19Content(byte[] bytesData, uint startAddrNum) {
            // s19 文件，每行 16个字节
            uint s19ByteLen = 16;
            string strData = "";
            for (uint j = 0; j < bytesData.Length; j += s19ByteLen) {
                uint addr = startAddrNum + j;
                // Only the low 16 bits of the address are written; saveS19 refuses data that
                // would need more.
                strData += "S1" + ((uint)Math.Min(s19ByteLen, bytesData.Length - j) + 3).ToString("X2") +
                (addr & 0xFFFF).ToString("X4") +
                    "";
                // Both address bytes come from the low 16 bits, matching the four address digits
                // written above.
                uint checkSum = ((addr >> 8) & 0xFF) + (addr & 0xFF) + (uint)((Math.Min(s19ByteLen, bytesData.Length - j) + 3) & 0xFF);
                for (uint k = j; k < Math.Min(j + s19ByteLen, bytesData.Length); k++) {
                    strData += bytesData[k].ToString("X2") + "";
                    checkSum += Convert.ToUInt32(bytesData[k]);
                }
                strData += (0xFF - (checkSum & 0xFF)).ToString("X2") + "\n";
            }
            return strData;
        }

        /// <summary>
        /// 不会检查数据校验，如果数据为空，返回 0；数据不为空，返回写入的字节数量
        /// 返回实际输出的字节数量，也用于提示保存是否成功
        /// 如果数据文件为空，直接返回0
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="bytesData"></param>
        /// <param name="startAddr"></param>
        public static int saveS37(string fileName, byte[] bytesData, byte[] startAddr) {

            // startAddrNum + bytesData.Length is evaluated as a long, since uint plus int widens,
            // so the sum can exceed 0xFFFFFFFF instead of wrapping.
            uint startAddrNum = toAddr32(startAddr);
            if ((startAddrNum + bytesData.Length) > 0xFFFFFFFF) {
                msg("起始地址 + 数据长度 > 0xFFFFFFFF (4GB), 无法保存为S37");
                return 0;
            }
            Dictionary<uint, byte[]> dataDict = clean4FF(bytesData, startAddrNum);
            if (DictData.valuesCount(dataDict) == 0) {
                return 0;
            }

            List<string> strList = new List<string>();
            var keyList = dataDict.Keys.ToList();
            keyList.Sort();
            foreach (var i in keyList) {
                strList.Add(getS37Content(dataDict[i], (uint)i));
            }

            // End record S7 with address 00000000; its checksum is 0xFF - 0x05 = 0xFA.
            strList.Add("S70500000000FA\n");
            File.WriteAllText(fileName, String.Join("", strList));
            return dataDict.Values.Select(bytes => {
                return bytes.Length;
            }).ToArray().Sum();
        }

        /// <summary>
        /// Emits one S3 line per 32 bytes with an 8-digit address. The count is data bytes + 4
        /// address bytes + 1 checksum byte, so a full line has count 0x25, and the checksum covers
        /// the count, all four address bytes and the data.
        /// </summary>
        public static string getS37Content(byte[] bytesData, uint startAddrNum) {
            // s37 文件，每行 32个字节
            uint s37ByteLen = 32;
            string strData = "";
            for (uint j = 0; j < bytesData.Length; j += s37ByteLen) {
                uint addr = startAddrNum + j;
                strData += "S3" +
                    ((uint)Math.Min(s37ByteLen, bytesData.Length - j) + 3 + 2).ToString("X2") +
                    addr.ToString("X8") +
                    "";
                uint checkSum = ((addr >> 24) & 0xFF) + ((addr >> 16) & 0xFF) + ((addr >> 8) & 0xFF) + (addr & 0xFF) +
                    (uint)((Math.Min(s37ByteLen, bytesData.Length - j) + 3 + 2) & 0xFF);
                for (uint k = j; k < Math.Min(j + s37ByteLen, bytesData.Length); k++) {
                    strData += bytesData[k].ToString("X2") + "";
                    checkSum += (bytesData[k]);
                }
                strData += (0xFF - (checkSum & 0xFF)).ToString("X2") + "\n";
            }
            return strData;
        }

        /// <summary>
        /// Adds the hex byte pairs from character 2, after the 'S' and the type digit, up to but
        /// not including the final pair, and returns the ones' complement of the low byte. For
        /// S9030000FC the pairs 03, 00, 00 sum to 3, giving 0xFC.
        /// </summary>
        public static int s19s37Checksum(string line) {
            int checkSum = 0;
            for (int j = 2; j < line.Length - 3; j += 2) {
                checkSum += Convert.ToInt16(line.Substring(j, 2), 16);
            }
            return 0xFF - (checkSum & 0xFF);
        }

        /// <summary>
        /// True when the last two characters hold the computed checksum.
        /// </summary>
        public static bool checkS19S37Checksum(string line) {
            return s19s37Checksum(line) == Convert.ToInt16(line.Substring(line.Length - 2), 16);
        }

        /// <summary>
        /// Parses Intel HEX into address → data per data record and also returns the lowest
        /// address. Blank lines at the end are skipped, and the last remaining line must be exactly
        /// the end record :00000001FF, otherwise it throws. Type 05 and type 03 records of 19
        /// characters are ignored, and type 04 and type 02 set the high part of later addresses.
        /// Any other line starting with ':' is parsed as data, and lines without ':' are skipped. A
        /// bad checksum returns what was read, with minAddr 0.
        /// </summary>
        public static (Dictionary<uint, byte[]>, uint minAddr) loadHex(string fileName) {
            Dictionary<uint, byte[]> dataDict = new Dictionary<uint, byte[]>();
            uint minAddr = 0;
            bool firstLine = false;
            var addrHigh16 = 0u;
            string[] allLines = File.ReadAllLines(fileName);
            int lastLineIndex = allLines.Length;
            for (int i = allLines.Length - 1; i >= 0; i--) {
                if (allLines[i].Trim() != "") {
                    break;
                }
                lastLineIndex--;
            }
            if (lastLineIndex == 0) {
                return (dataDict, 0);
            }
            var lastLine = allLines[lastLineIndex - 1].Trim();
            if (lastLine != ":00000001FF") {
                throw new Exception("Unknown last line in hex file: " + allLines[lastLineIndex - 1]);
            }
            else {
                lastLineIndex -= 1;
            }
            for (int i = 0; i < lastLineIndex; i++) {
                string line = allLines[i].Trim();
                // Note that the address field (bytes 3 and 4 of the data record) is always 
                // set to 0000 and should be ignored by the loader program.  
                if (line[0] == ':') {
                    if (line.Length == 19 && line.Substring(0, 9) == ":04000005") {
                        // 起始线性地址记录，忽略
                    }
                    else if (!(line.Length == 19 && line.Substring(0, 9) == ":04000003")) {
                        if (line.Length == 15 && line.Substring(0, 9) == ":02000004") {
                            // The record's 4 digits become the upper 16 bits: :020000040800F2 sets
                            // 0x08000000, so a following data record at 0x1000 lands at
                            // 0x08001000.
                            addrHigh16 = Convert.ToUInt32(line.Substring(9, 4), 16) << 16;

                        }
                        else if (line.Length == 15 && line.Substring(0, 9) == ":02000002") {
                            // Type 02 sets the base to the segment times 16, replacing the
                            // current high part.
                            addrHigh16 = Convert.ToUInt32(line.Substring(9, 4), 16) * 16;

                        }
                        else {
                            if (checkHexChecksum(line)) {
                                int lineDataByteLenNum = Convert.ToInt32(line.Substring(1, 2), 16);
                                uint datAddr = Convert.ToUInt32(line.Substring(3, 4), 16) + addrHigh16;
                                if (!firstLine || datAddr < minAddr) {
                                    firstLine = true;
                                    minAddr = datAddr;
                                }
                                // The line must be ':' plus count, 4 address digits, type, data
                                // and checksum, which is count * 2 + 11 characters; 16 data bytes
                                // give 43.
                                if (line.Trim().Length != lineDataByteLenNum * 2 + 8 + 3) {
                                    msg(string.Format("hex file, wrong byte count, line.Length={0}, count: {1}", line.Length, lineDataByteLenNum));
                                    throw new Exception("hex file, line data count is wrong: " + line);
                                }
                                List<byte> byteList = new List<byte>();
                                for (int j = 0; j < lineDataByteLenNum; j++) {
                                    byteList.Add((byte)Convert.ToUInt16(line.Substring(j * 2 + 9, 2), 16));
                                }
                                dataDict[datAddr] = byteList.ToArray();
                            }
                            else {
                                msg("Wrong hex check sum:\n  " + line + "\nShould be:\n0x" + hexChecksum(line).ToString("X2") + ", but last 2 character is: " + line.Substring(line.Length - 2));
                                return (dataDict, 0);
                            }

                        }


                    }

                }

            }

            return (dataDict, minAddr);
        }

        /// <summary>
        /// Builds the type-04 record for the upper 16 bits of an address, with a two's-complement
        /// checksum over 02, 04 and the two address bytes. For 0x08001234 the bytes are 08 and 00,
        /// the sum is 0x0E, and the result is :020000040800F2.
        /// </summary>
        public static string hex386Str(uint uintStartAddr) {
            // 获取 addrHigh16
            // 获取 checksum
            uint addrByte3 = (uintStartAddr >> 24) & 0xff;
            uint addrByte2 = (uintStartAddr >> 16) & 0xff;
            return ":02000004" + addrByte3.ToString("X2") + addrByte2.ToString("X2") + (((0x100 - ((6 + addrByte3 + addrByte2) & 0xFF)) & 0xFF).ToString("X2")) + "\n";
        }

        public static int saveBytesAsHex(string fileName, byte[] bytesData, byte[] startAddr) {
            // Same big-endian reading as toAddr32; the array needs at least 4 bytes.
            uint startAddrNum = (((uint)startAddr[0]) << 24) + (((uint)startAddr[1]) << 16) + (((uint)startAddr[2]) << 8) + (uint)startAddr[3];
            return saveBytesAsHex_uintAddr(fileName, bytesData, startAddrNum);
        }
        /// <summary>
        /// 不会检查数据校验，如果数据为空，返回 0；数据不为空，返回写入的字节数量
        /// 返回实际输出的字节数量，也用于提示保存是否成功
        /// 如果数据文件为空，直接返回0
        /// 优化了逻辑：1. 保存创建了所有字节的大字符串，对硬件压力影响较大，使用 list 来存储，存盘时一次性写入
        ///     2. 只在开头及地址变化时，才插入  ^:02000004XXXX**\n ，包括开头！！
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="bytesData"></param>
        /// <param name="startAddr"></param>
        public static int saveBytesAsHex_uintAddr(string fileName, byte[] bytesData, uint startAddrNum) {
            // Cleared so the first block of this file always writes its type-04 record, even when
            // the previous file ended in the same 64 KiB bank.
            previousHex386Str = "";

            Dictionary<uint, byte[]> dataDict = clean4FF(bytesData, startAddrNum);
            if (DictData.valuesCount(dataDict) == 0) {
                return 0;
            }
            List<string> strList = new List<string>();
            var keyList = dataDict.Keys.ToList();
            keyList.Sort();
            foreach (var i in keyList) {
                strList.Add(getHexContent(dataDict[i], (uint)i));
            }

            strList.Add(":00000001FF\n");
            File.WriteAllText(fileName, String.Join("", strList));
            return dataDict.Values.Select(bytes => {
                return bytes.Length;
            }).ToArray().Sum();
        }

        /// <summary>
        /// 假如 addr = 2, count = 253
        /// （256 - (2 % 256)) == 254
        /// 文件名不存在返回空
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="data"></param>
        public static string getHexContent(byte[] bytesData, uint startAddrNum) {
            List<string> resList = new List<string>();
            uint posInFile = startAddrNum % 65536;
            int pos = 0;
            while (pos < bytesData.Length) {
                int len = Math.Min(bytesData.Length - pos, 65536);
                if (pos == 0) {
                    len = (int)Math.Min(len, 65536 - posInFile);
                }
                resList.Add(getHexFileBlock(bytesData.Skip(pos).Take(len).ToArray(), (uint)(startAddrNum + pos)));
                pos += len;
            }
            return string.Join("", resList);
        }

        /// <summary>
        /// 首先修改写入文件的逻辑，基本完成。
        /// 检测地址在65525 - 65535 之间、block 小于16
        /// </summary>
        /// <param name="bytesData"></param>
        /// <param name="uintStartAddr"></param>
        /// <returns></returns>
        public static string getHexFileBlock(byte[] bytesData, uint uintStartAddr) {
            if (bytesData.Length == 0) {
                return "";
            }
            string resStr = "";
            string this386Str = hex386Str(uintStartAddr);
            if (this386Str != previousHex386Str) {
                previousHex386Str = this386Str;
                resStr = hex386Str(uintStartAddr);
            }
            // When called from getHexContent the block stays inside one bank, so pos + addrLower
            // fits in 16 bits.
            uint addrLower = uintStartAddr & 0xFFFF;
            for (uint pos = 0; pos < bytesData.Length; pos += 16) {
                uint lineCheckSum = 0;
                uint lineDataSize = Math.Min(16, (uint)bytesData.Length - pos);
                uint addr1 = ((pos + addrLower) >> 8) & 0xFF;
                uint addr2 = (pos + addrLower) & 0xFF;
                resStr += ":" + lineDataSize.ToString("X2") + addr1.ToString("X2") + addr2.ToString("X2") + "00";
                lineCheckSum += lineDataSize;
                lineCheckSum += addr1;
                lineCheckSum += addr2;

                for (uint i = pos; i < pos + lineDataSize; i++) {
                    resStr += bytesData[i].ToString("X2");
                    lineCheckSum += bytesData[i];
                }



                resStr += ((0x100 - (lineCheckSum & 0xFF)) & 0xFF).ToString("X2") +

                    "\n";
            }

            return resStr;

        }

        /// <summary>
        /// Big-endian: { 0x08, 0x00, 0x10, 0x00 } gives 0x08001000. Only the first four bytes are
        /// read.
        /// </summary>
        public static uint toAddr32(byte[] byteAddr) {
            return (((uint)byteAddr[0]) << 24) + (((uint)byteAddr[1]) << 16) + (((uint)byteAddr[2]) << 8) + (uint)byteAddr[3];

        }

        /// <summary>
        /// Adds the byte pairs from character 1, after ':', up to the final pair, and returns the
        /// two's complement of the low byte. For :00000001FF the pairs sum to 1, giving 0xFF.
        /// </summary>
        public static int hexChecksum(string line) {
            int checkSum = 0;
            // addr[2] , type[2] 各有 2 byte，起始位置是 1
            for (int j = 1; j < line.Length - 2; j += 2) {
                checkSum += Convert.ToUInt16(line.Substring(j, 2), 16);
            }
            return ((0x100 - (checkSum & 0xFF)) & 0xFF);

        }

        public static bool checkHexChecksum(string line) {
            return hexChecksum(line) == Convert.ToUInt16(line.Substring(line.Length - 2), 16);
        }




        /// <summary>
        /// A name without a backslash is treated as a file in DialogInitDir; anything else is
        /// returned unchanged.
        /// </summary>
        public static string exportedFileFullPath(string fileName) {
            if (fileName.IndexOf("\\") < 0) {
                fileName = SystemCfg.DialogInitDir + "\\" + fileName;
            }
            return fileName;
        }

        /// <summary>
        /// Strips DialogInitDir and the backslash after it. A file directly in that folder comes
        /// back as a bare name, which exportedFileFullPath turns back into the full path.
        /// </summary>
        public static string exportedFileShortPath(string fileName) {
            if (fileName.StartsWith(SystemCfg.DialogInitDir + "\\")) {
                fileName = fileName.Substring(SystemCfg.DialogInitDir.Length + 1);
            }
            return fileName;
        }

        /// <summary>
        /// Resolves the name the same way as exportedFileFullPath and reports a missing file.
        /// Otherwise it opens a WinBinary window owned by the main window, offset 60 pixels down
        /// and right from it. The window is never shown when getDataDictContentLength returns 0.
        /// </summary>
        public static void showBinaryFileInNewWindow(string fileName) {
            if (fileName.IndexOf("\\") < 0) {
                fileName = SystemCfg.DialogInitDir + "\\" + fileName;
            }
            if (!File.Exists(fileName)) {
                msg("文件 " + fileName + " 不存在.");
                return;
            }
            MainWindow mainWin = (MainWindow)Application.Current.MainWindow;

            WinBinary win = new WinBinary(fileName);
            if (win.getDataDictContentLength() == 0) {
                return;
            }
            win.Owner = mainWin;
            win.Top = mainWin.Top + 60;
            win.Left = mainWin.Left + 60;
            win.Show();
        }

        /// <summary>
        /// 合并内存为一个连续的 byte[]
        /// 要求地址必须为 4 的倍数
        /// </summary>
        /// <param name="dataDict">地址必须是 4 的倍数，否则返回 null</param>
        /// <param name="gapChar">地址间隙使用的填充字符 </param>
        /// <returns></returns>
        public static byte[] mergeDataDictToBytes(Dictionary<uint, byte[]> dataDict, byte gapChar = 0xFF) {
            var byteList = new List<byte>();
            var keyList = dataDict.Keys.ToList();
            if (keyList.Count == 0) {
                msg("源文件为空？");
                return null;
            }
            keyList.Sort();
            if (keyList[0] % 4 != 0) {
                msg("不指望数据文件中最小的地址" + uint2X9(keyList[0], true) + ", 不是4的倍数。我不知道是要向下填充到4的倍数，还是数据文件出错了。");
                return null;
            }
            byteList.AddRange(dataDict[keyList[0]].ToList());
            for (int i = 0; i < keyList.Count - 1; i++) {
                // The gap is the next key minus the end of this run: 0x108 - 0x100 - 4 = 4 fill
                // bytes.
                for (int j = 0; j < keyList[i + 1] - keyList[i] - dataDict[keyList[i]].Length; j++) {
                    byteList.Add(gapChar);
                }
                byteList.AddRange(dataDict[keyList[i + 1]].ToList());
            }
            return byteList.ToArray();
        }


    }
}
