/*
 * Writes address-to-bytes dictionaries as Motorola S-record (S1 or S3) or Intel HEX text, checks
 * record checksums, and merges or pads blocks. Each key is a block's start address and its value
 * the bytes from there. Every save sorts the keys so records come out in ascending address order.
 * saveHex hands record formatting to PageExport.getHexContent and clears
 * PageExport.previousHex386Str first, so that state is shared with PageExport.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO;

namespace WelbeVel
{
    // 保存dataDict为S19
    // 导出内存页时，不能跳过或合并 0xFFFF 等，必须保存成连续地址
    // FLASH有可能地址不连续
    // S37每行32字节, S19每行16字节
    public class DictData
    {
        public static void saveDictData2S19(string fileName, Dictionary<uint, byte[]> dataDict)
        {
            // keys 必须排序呀
            var startAddresses = dataDict.Keys.ToList();
            startAddresses.Sort();

            uint hexStrMaxBytes = 16;
            var ret = new List<string>();
            foreach (uint startAddr in startAddresses)
            {
                byte[] hexBytes = dataDict[startAddr];

                // S1 records carry a 16-bit address, so the block must end at or below 0xFFFF.
                if (startAddr + hexBytes.Length > 0x10000)
                {
                    Util.msg("起始地址 + 数据长度 > 0xFFFF (64KB), 无法保存为S19, 请考虑S28 或 S37", "提示", MessageBoxButton.OK);
                    return;
                }

                uint j = 0;
                while (j < hexBytes.Length)
                {
                    uint addr = startAddr + j;
                    // The count byte covers 2 address bytes, the data and 1 checksum byte. A full
                    // 16-byte line gives 16 + 3 = 0x13, and a final 5-byte line gives 0x08.
                    string hexStr = "S1" + (Math.Min(hexStrMaxBytes, hexBytes.Length - j) + 3).ToString("X2") + (addr & 0xffff).ToString("X4");
                    uint checkSum = ((addr >> 8) & 0xff) + (addr & 0xff) + (Convert.ToUInt32(Math.Min(hexStrMaxBytes, hexBytes.Length - j) + 3) & 0xff);
                    for (uint i = j; i < Math.Min(j + hexStrMaxBytes, hexBytes.Length); i++)
                    {
                        hexStr += hexBytes[i].ToString("X2");
                        checkSum += Convert.ToUInt32(hexBytes[i]);
                    }
                    // The checksum is the ones' complement of the low byte of count + address +
                    // data. For the S9 terminator, count 03 with address 0000 gives 0xFF - 0x03 =
                    // FC.
                    hexStr += (0xff - (checkSum & 0xff)).ToString("X2");
                    ret.Add(hexStr);
                    j += hexStrMaxBytes;
                }
            }
            ret.Add(@"S9030000FC" + "\n");
            File.WriteAllText(fileName, string.Join("\n", ret));
        }

        public static void saveS37(string fileName, Dictionary<uint, byte[]> dataDict)
        {
            // keys 必须排序呀
            var startAddresses = dataDict.Keys.ToList();
            startAddresses.Sort();

            uint hexStrMaxBytes = 32;
            var ret = new List<string>();
            foreach (uint startAddr in startAddresses)
            {
                byte[] hexBytes = dataDict[startAddr];

                // The S3 form uses a 4-byte address, so the count adds 5 and all four address
                // bytes enter the checksum below.
                if (startAddr + hexBytes.Length > 0xffffffff)
                {
                    Util.msg("起始地址 + 数据长度 > 0xFFFFFFFF (4GB), 无法保存为S37", "提示", MessageBoxButton.OK);
                    return;
                }

                uint j = 0;
                while (j < hexBytes.Length)
                {
                    uint addr = startAddr + j;
                    string hexStr = "S3" + (Math.Min(hexStrMaxBytes, hexBytes.Length - j) + 5).ToString("X2") + addr.ToString("X8");
                    uint checkSum = ((addr >> 24) & 0xff) + ((addr >> 16) & 0xff) + ((addr >> 8) & 0xff) + (addr & 0xff)
                        + (Convert.ToUInt32(Math.Min(hexStrMaxBytes, hexBytes.Length - j) + 5) & 0xff);
                    for (uint i = j; i < Math.Min(j + hexStrMaxBytes, hexBytes.Length); i++)
                    {
                        hexStr += hexBytes[i].ToString("X2");
                        checkSum += hexBytes[i];
                    }
                    hexStr += (0xff - (checkSum & 0xff)).ToString("X2");
                    ret.Add(hexStr);
                    j += hexStrMaxBytes;
                }
            }
            // The checksum is count 05 plus four zero address bytes, 0xFF - 0x05 = FA.
            ret.Add(@"S70500000000FA" + "\n");
            File.WriteAllText(fileName, string.Join("\n", ret));
        }

        public static int s19s37Checksum(string line)
        {
            int checksum = 0;
            // Starting at 2 skips the "Sx" type and stopping before Length - 3 skips the final
            // checksum pair, so only count, address and data bytes are summed. The line must not
            // have a trailing newline.
            for (int j = 2; j < line.Length - 3; j += 2)
            {
                checksum += Convert.ToInt16(line.Substring(j, 2), 16);
            }
            return 0xff - (checksum & 0xff);
        }

        public static bool checkS19S37Checksum(string line)
        {
            return PageExport.s19s37Checksum(line) == Convert.ToInt16(line.Substring(line.Length - 2), 16);
        }

        public static string hex386Str(uint uintStartAddr)
        {
            // The record is an Intel HEX extended linear address record holding the top 16 address
            // bits. Its checksum is the two's complement of 02 + 04 + byte3 + byte2. For
            // 0x08000000 that gives ":020000040800F2".
            uint byte3 = (uintStartAddr >> 24) & 0xff;
            uint byte2 = (uintStartAddr >> 16) & 0xff;
            return @":02000004" + byte3.ToString("X2") + byte2.ToString("X2")
                + (((0x100 - ((6 + byte3 + byte2) & 0xff)) & 0xff).ToString("X2") + "\n");
        }

        public static string hex86Str(uint uintStartAddr)
        {
            // HEX86 表示 16位偏移地址
            uint byte2 = (uintStartAddr >> 8) & 0xff;
            // The record uses the low 16 address bits as type 02 data. For 0x1234 the checksum is
            // 0x100 - (4 + 0x12 + 0x34) = 0xB6.
            uint byte1 = (uintStartAddr >> 0) & 0xff;
            return @":02000002" + byte2.ToString("X2") + byte1.ToString("X2")
                + (((0x100 - ((4 + byte2 + byte1) & 0xff)) & 0xff).ToString("X2") + "\n");
        }

        /*
         * saveHex 使用start_linear_address格式
         * 合并成连续的bytes要重算起始地址, 因为它没有record length
         */
        public static void saveHex(string fileName, Dictionary<uint, byte[]> dataDict)
        {
            // keys 必须排序
            var startAddresses = dataDict.Keys.ToList();
            // Dictionary order is not sorted, so sorting is what keeps blocks in ascending address
            // order in the file.
            startAddresses.Sort();

            var ret = new List<string>();
            // Reset so the file begins with its own extended address record.
            PageExport.previousHex386Str = "";
            using (StreamWriter sw = new StreamWriter(fileName))
            {
                foreach (uint startAddr in startAddresses)
                {
                    byte[] hexBytes = dataDict[startAddr];
                    sw.Write(PageExport.getHexContent(hexBytes, startAddr));
                }
                // The end-of-file record is always written, even for an empty dictionary.
                sw.Write(":00000001FF\n");
            }
        }

        public static uint toAddr32(byte[] byteAddr)
        {
            // The four bytes are read big-endian, so {0x08, 0x00, 0x10, 0x00} gives 0x08001000.
            return (uint)(byteAddr[0] << 24) | (uint)(byteAddr[1] << 16) | (uint)(byteAddr[2] << 8) | (uint)byteAddr[3];
        }

        public static int hexChecksum(string line)
        {
            int checksum = 0;
            // Index 1 skips the ':' and the last two characters, the stored checksum, are left
            // out. For ":00000001FF" the sum is 0x01 and the result is 0xFF.
            for (int j = 1; j < line.Length - 2; j += 2)
            {
                checksum += Convert.ToUInt16(line.Substring(j, 2), 16);
            }
            return (0x100 - (checksum & 0xff)) & 0xff;
        }

        public static bool checkHexChecksum(string line)
        {
            return hexChecksum(line) == Convert.ToUInt16(line.Substring(line.Length - 2), 16);
        }

        /// <summary>
        /// Merges blocks in address order when one ends exactly where the next starts, or within 3
        /// bytes after filling the gap with 0xFF. Empty blocks are skipped but
        /// stay in the dictionary.
        /// </summary>
        public static void mergeDataDictAndFill0xFF(Dictionary<uint, byte[]> dataDict)
        {
            var retBytes = new List<byte>(); // 存放连续数据
            var addresses = dataDict.Keys.ToList();
            if (addresses.Count == 0) { return; }
            addresses.Sort();
            uint preAddr = addresses[0];
            // preAddr is the start of the run being built. Merged keys are removed from the
            // dictionary, but the loop walks the sorted copy, so removal is allowed.
            foreach (uint addr in addresses.Skip<uint>(1))
            {
                if (dataDict[addr].Length == 0) { continue; }

                if (dataDict[preAddr].Length + preAddr == addr)
                {
                    dataDict[preAddr] = dataDict[preAddr].Concat(dataDict[addr]).ToArray();
                    dataDict.Remove(addr);
                    continue;
                }

                // fill the gap of under 4 bytes with 0xFF, so the next block keeps its address
                long gap = addr - (dataDict[preAddr].Length + preAddr);
                if (gap < 4)
                {
                    dataDict[preAddr] = dataDict[preAddr].Concat(Enumerable.Repeat((byte)0xFF, (int)Math.Max(gap, 0))).ToArray();
                    dataDict[preAddr] = dataDict[preAddr].Concat(dataDict[addr]).ToArray();
                    dataDict.Remove(addr);
                    continue;
                }
                // A gap of 4 or more starts a new run at this address. Earlier runs are left
                // unpadded.
                preAddr = addr;
            }
            // Only the last surviving run goes through Util.fillBytesTo4Fold.
            dataDict[preAddr] = Util.fillBytesTo4Fold(dataDict[preAddr]);
        }

        public static void dataDictFill0xFF(Dictionary<uint, byte[]> dataDict)
        {
            var addresses = dataDict.Keys.ToList();
            // The keys are copied first so entries can be removed or replaced while looping.
            foreach (uint addr in addresses)
            {
                if (dataDict[addr].Length == 0)
                {
                    dataDict.Remove(addr);
                    continue;
                }
                dataDict[addr] = Util.fillBytesTo4Fold(dataDict[addr]);
            }
        }

        public static int valuesCount(Dictionary<uint, byte[]> dataDict)
        {
            return dataDict.Values.ToArray().Select(ba => ba.Length).Sum();
        }
    }
}
