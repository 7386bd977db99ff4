/*
 * Helpers that convert between strings, byte arrays and unsigned integers, mostly as
 * space-separated two-digit hex text, and that frame a packet with a leading count byte and a
 * trailing XOR byte. Another group splits address-keyed byte buffers at all-0xFF four-byte words:
 * clean4FF splits one buffer after padding it with fillBytesTo4Fold, and cleanDict4FF applies that
 * to every dictionary entry in place.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Windows;
using log4net;

namespace WelbeVel
{
  class Util
    {
        public static ILog log = LogManager.GetLogger("Util");
        public static string str2HexStr(string s)
        {
            if (s == null) return "";
            List<string> list = new List<string>();
            foreach (char c in s)
            {
                // The cast keeps only the char's low 8 bits, so a char above 0xFF shows just its
                // low byte.
                byte b = (byte)c;
                list.Add(b.ToString("X2"));
            }
            return string.Join(" ", list);
        }
        public static string bytes2HexStr(byte[] bytes)
        {
            return string.Join(" ", bytes.Select(x => x.ToString("X2")));
        }
        public static string byteList2HexStr(List<byte> bList)
        {
            return string.Join(" ", bList.Select(x => x.ToString("X2")));
        }
        public static List<byte> hexStr2ByteList(string s)
        {
            if (s == null || s == "") return new List<byte>();
            // Tokens are split on single spaces and read as base 16; a value above FF makes
            // Convert.ToByte throw.
            string[] strArr = s.Trim().Split(char.Parse(" "));
            List<byte> bList = new List<byte>();
            foreach (string item in strArr)
            {
                bList.Add(Convert.ToByte(Convert.ToInt16(item, 16)));
            }
            return bList;
        }
        public static byte[] hexStr2ByteArray(string s)
        {
            if (s == null || s == "") return new byte[] { };
            string[] strArr = s.Trim().Split(char.Parse(" "));
            byte[] bArr = new byte[strArr.Length];
            for (int i = 0; i < strArr.Length; i++)
            {
                // A token longer than two digits shows a message box and ends parsing, so that
                // slot and every later slot stay zero.
                if (strArr[i].Length > 2)
                {
                    msg("请用空格分隔每一个字节");
                    return bArr;
                }
                int si = Convert.ToInt16(strArr[i], 16);
                bArr[i] = Convert.ToByte(si);
            }
            return bArr;

        }

        /// <summary>
        /// Appends the XOR of all bytes, so {01,02,04} gets 07; an array of 0 or 1 bytes is
        /// returned unchanged, without a check byte.
        /// </summary>
        public static byte[] addXorByte(byte[] data)
        {
            if (data.Length <= 1) return data;
            byte xorResult = data[0];
            for (int i = 1; i < data.Length; i++)
            {
                xorResult ^= data[i];
            }
            return data.Concat(new byte[] { xorResult }).ToArray();
        }
        /// <summary>
        /// Prepends the length minus one, so {0A,0B,0C} becomes {02,0A,0B,0C}; the cast keeps only
        /// the low 8 bits of that value.
        /// </summary>
        public static byte[] insertAheadDataCount(byte[] data)
        {
            if (data.Length < 1) return data;
            return (new byte[] { (byte)(data.Length - 1) }).Concat(data).ToArray();
        }
        /// <summary>
        /// The count goes in first so the XOR also covers it: {0A,0B} becomes {01,0A,0B}, then
        /// {01,0A,0B,00}.
        /// </summary>
        public static byte[] addCountAndXor(byte[] data)
        {
            return addXorByte(insertAheadDataCount(data));
        }
        public static string checkY(string s)
        {
            if (s == "y") return "成功";
            else return "0x " + str2HexStr(s);
        }
        public static MessageBoxResult msg(string s, string title = "提示", MessageBoxButton buttons = MessageBoxButton.OK)
        {
            return MessageBox.Show(s, title, buttons);
        }
        /// <summary>
        /// BitConverter follows the machine's byte order, so on a little-endian machine this
        /// reversal puts the high byte first: 0x12345678 gives 12 34 56 78.
        /// </summary>
        public static byte[] uint2AddrFourBytes(uint x)
        {
            byte[] res = new byte[4];
            byte[] bArr = BitConverter.GetBytes(x);
            // BE
            res[0] = bArr[3];
            res[1] = bArr[2];
            res[2] = bArr[1];
            res[3] = bArr[0];
            return res;
        }
        public static string uint2HexStr(uint x)
        {
            return bytes2HexStr(uint2AddrFourBytes(x));
        }

        /// <summary>
        /// High and low 16-bit halves as four upper-case hex digits joined by an underscore:
        /// 0x0800ABCD gives "0x0800_ABCD".
        /// </summary>
        public static string uint2X9(uint x, bool add0x = true)
        {
            var s = Convert.ToString(x >> 16, 16).ToUpper().PadLeft(4, '0') + "_" + Convert.ToString(x & (0xffff), 16).ToUpper().PadLeft(4, '0');
            if (add0x) return "0x" + s;
            else return s;
        }
        /// <summary>
        /// The first four chars are read as little-endian bytes: codes 01,02,03,04 give
        /// "0x0403_0201". A string shorter than four chars gives "".
        /// </summary>
        public static string str2X9(string s, bool add0x = true)
        {
            if (s.Length < 4) return "";
            var x = ((byte)s[3] << 8) + (byte)s[2];
            var y = ((byte)s[1] << 8) + (byte)s[0];
            var s1 = Convert.ToString(x, 16).ToUpper().PadLeft(4, '0') + "_" + Convert.ToString(y, 16).ToUpper().PadLeft(4, '0');
            if (add0x) return "0x" + s1;
            else return s1;
        }

        public static uint fourBytes2Uint(byte[] ba, Endian endn = Endian.Big)
        {
            if (endn == Endian.Little)
            {
                // Little means the array holds the least significant byte first, so it is reversed
                // into the high-byte-first order the formula below reads.
                ba = ba.Reverse().ToArray();
            }
            // The check follows the optional reverse, so either order needs exactly four bytes;
            // big-endian {12,34,56,78} gives 0x12345678.
            if (ba.Length != 4) throw new Exception("Not 4 bytes");
            return ((uint)ba[0] << 24) + ((uint)ba[1] << 16) + ((uint)ba[2] << 8) + ba[3];
        }

        public static byte[] reverseByteOrder(byte[] x)
        {
            List<byte> list = new List<byte>();
            foreach (var y in x) {
                list.Insert(0, y);
            }
            return list.ToArray();
        }

        public static byte[] str2Bytes(string s)
        {
            List<byte> list = new List<byte>();
            foreach (char c in s)
            {
                list.Add((byte)c);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Endian 0 puts the first char in the lowest byte and any other value puts it in the
        /// highest, so "AB" gives 0x4241 or 0x4142.
        /// </summary>
        public static uint str2Uint(string s, int endian = 0)
        {
            List<byte> list = new List<byte>();
            foreach (char c in s)
            {
                list.Add((byte)c);
            }
            uint x = 0;
            // little endian
            if (endian == 0)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    x += (uint)list[i] << i * 8;
                }
            }
            else
            {
                for (int i = 0; i < list.Count; i++)
                {
                    x += (uint)list[i] << (list.Count - 1 - i) * 8;
                }
            }

            return x;
        }

        /// <summary>
        /// With firstAddr 0x100 and words W0, FFFFFFFF, W2, the result holds 0x100 -&gt; W0 and
        /// 0x108 -&gt; W2. An empty buffer gives an empty dictionary, and a buffer under four bytes
        /// is stored whole at firstAddr.
        /// </summary>
        public static Dictionary<uint, byte[]> clean4FF(byte[] data, uint firstAddr)
        {
            Dictionary<uint, byte[]> dict = new Dictionary<uint, byte[]>();
            if (data.Length == 0) return dict;
            if (data.Length < 4)
            {
                dict[firstAddr] = data;
                return dict;
            }
            if (data.Length % 4 != 0)
            {
                // The padding is 0xFF, so every loop step can read a full word, and the padding
                // can end up inside the final block.
                data = fillBytesTo4Fold(data);
            }
            uint start = 0;
            bool inBlock = false;
            // start and inBlock carry the open block from one word to the next: an all-0xFF word
            // closes it, and the next data word opens a new one.
            for (uint index = 0; index <= data.Length - 4; index += 4)
            {
                if (data[index] == 0xff && data[index + 1] == 0xff && data[index + 2] == 0xff && data[index + 3] == 0xff)
                {
                    if (inBlock)
                    {
                        dict[start + firstAddr] = data.Slice((int)start, (int)index);
                        inBlock = false;
                    }
                    continue;
                }
                else
                {
                    if (!inBlock)
                    {
                        start = index;
                        inBlock = true;
                    }
                }
            }
            // last 4 bytes
            if (data[data.Length - 4] != 0xff || data[data.Length - 3] != 0xff || data[data.Length - 2] != 0xff || data[data.Length - 1] != 0xff)
            {
                // A block still open at the end was never closed inside the loop. If no word is
                // all 0xFF, start is still 0 and the whole buffer is stored.
                dict[start + firstAddr] = data.Slice((int)start, data.Length);
            }

            return dict;

        }
        /// <summary>
        /// A 6-byte array gets 2 bytes of 0xFF; an array whose length is already a multiple of four
        /// is returned as is.
        /// </summary>
        public static byte[] fillBytesTo4Fold(byte[] data)
        {
            if (data.Length % 4 != 0)
            {
                List<byte> list = new List<byte>();
                for (int i = 0; i < 4 - data.Length % 4; i++)
                {
                    list.Add(0xff);
                }
                return data.Concat(list.ToArray()).ToArray();
            }
            return data;
        }

        /// <summary>
        /// Keeps bytes up to the last one that is not 0xFF; an array that is empty or all 0xFF
        /// comes back unchanged.
        /// </summary>
        public static byte[] byteArrayCleanEndFF(byte[] ba)
        {
            int count = -1;
            for (int i = ba.Length - 1; i >= 0; i--)
            {
                if (ba[i] != 0xff)
                {
                    count = i;
                    break;
                }
            }
            if (count != -1)
            {
                return ba.Take(count + 1).ToArray();
            }

            return ba;
        }
        public static void cleanDict4FF(Dictionary<uint, byte[]> d)
        {
            // Keys are copied to a list first because the loop removes and adds keys. An entry of
            // four or more bytes that are all 0xFF is dropped.
            foreach (uint addr in d.Keys.ToList())
            {
                Dictionary<uint, byte[]> clean = clean4FF(d[addr], addr);
                if (clean.Count() == 0)
                {
                    d.Remove(addr);
                }
                else if (clean.Count() == 1)
                {
                    // A single block can still move to a new key when leading 0xFF words shift its
                    // start.
                    uint addr1 = clean.Keys.ToList()[0];
                    d.Remove(addr);
                    d[addr1] = clean[addr1];
                }
                else
                {
                    d.Remove(addr);
                    foreach (uint addr1 in clean.Keys)
                    {
                        d[addr1] = clean[addr1];
                    }
                }
            }
        }

    }
}
