using System;
using System.Collections.Generic;
using WelbeVel;
using Xunit;

namespace WelbeVel.Tests
{
    /// <summary>
    /// The byte helpers that every chip command, read-back and burn goes through.
    /// </summary>
    public class UtilTests
    {
        [Fact]
        public void CommandFrames_CarryCountAndXorOfAllBytes()
        {
            // Erase pages 0, 1, 2: count N-1 first, then the pages, then the XOR of all of them.
            Assert.Equal(new byte[] { 0x02, 0x00, 0x01, 0x02, 0x01 }, Util.addCountAndXor(new byte[] { 0, 1, 2 }));
            // A read/write/go address is sent big-endian with its XOR byte.
            Assert.Equal(new byte[] { 0x08, 0x00, 0x10, 0x00, 0x18 }, Util.addXorByte(Util.uint2AddrFourBytes(0x08001000)));
        }

        [Fact]
        public void FourBytes2Uint_DecodesBothByteOrders()
        {
            // Big: high byte first, as uint2AddrFourBytes writes an address and as the MCU id address is given.
            Assert.Equal(0x08001000u, Util.fourBytes2Uint(Util.uint2AddrFourBytes(0x08001000)));
            Assert.Equal(0x400100FCu, Util.fourBytes2Uint(new byte[] { 0x40, 0x01, 0x00, 0xFC }, Endian.Big));
            // Little: memory order of a register read, e.g. FLASH_SR with EOP set.
            Assert.Equal(0x20u, Util.fourBytes2Uint(new byte[] { 0x20, 0x00, 0x00, 0x00 }, Endian.Little));
            Assert.Equal(0x40022020u, Util.fourBytes2Uint(Util.reverseByteOrder(Util.uint2AddrFourBytes(0x40022020)), Endian.Little));
            Assert.Throws<Exception>(() => Util.fourBytes2Uint(new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void X9Formats_ShowAddressesAndLowByteFirstRegisterReads()
        {
            Assert.Equal("0x0800_1234", Util.uint2X9(0x08001234));
            Assert.Equal("0800_1234", Util.uint2X9(0x08001234, false));
            // A register read low byte first: 0x03FF0002 arrives as 02 00 FF 03.
            Assert.Equal("0x03FF_0002", Util.str2X9("\u0002\u0000\u00FF\u0003"));
            Assert.Equal("", Util.str2X9("\u0002\u0000"));
        }

        [Fact]
        public void Clean4FF_SplitsOnErasedWordsAndKeepsAbsoluteAddresses()
        {
            byte[] data = { 1, 2, 3, 4, 0xFF, 0xFF, 0xFF, 0xFF, 5, 6, 7, 8, 0xFF, 0xFF };
            Dictionary<uint, byte[]> blocks = Util.clean4FF(data, 0x08000000);
            Assert.Equal(2, blocks.Count);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, blocks[0x08000000]);
            // The tail is padded to a whole word with 0xFF, so the last block ends at its data word.
            Assert.Equal(new byte[] { 5, 6, 7, 8 }, blocks[0x08000008]);

            Assert.Empty(Util.clean4FF(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, 0));
            // Under one word nothing can be checked, so the bytes are kept whole.
            Assert.Equal(new byte[] { 0xFF, 0xFF }, Util.clean4FF(new byte[] { 0xFF, 0xFF }, 0x10)[0x10]);
            // A block running to the end keeps its unaligned tail, padded.
            Assert.Equal(new byte[] { 9, 0xFF, 0xFF, 0xFF }, Util.clean4FF(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 9 }, 0)[4]);
        }

        [Fact]
        public void CleanDict4FF_ReplacesEachBlockByItsNonErasedParts()
        {
            var dict = new Dictionary<uint, byte[]>
            {
                [0x08000000] = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 1, 2, 3, 4, 0xFF, 0xFF, 0xFF, 0xFF, 5, 6, 7, 8 },
                [0x08000400] = new byte[] { 0xFF, 0xFF, 0xFF, 0xFF },
                [0x08000800] = new byte[] { 9, 9, 9, 9 },
            };
            Util.cleanDict4FF(dict);
            Assert.Equal(new uint[] { 0x08000004, 0x0800000C, 0x08000800 }, new SortedSet<uint>(dict.Keys));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, dict[0x08000004]);
            Assert.Equal(new byte[] { 5, 6, 7, 8 }, dict[0x0800000C]);
            Assert.Equal(new byte[] { 9, 9, 9, 9 }, dict[0x08000800]);
        }

        [Fact]
        public void EndAndWordPadding_UseTheErasedValue()
        {
            Assert.Equal(new byte[] { 1, 0xFF, 2 }, Util.byteArrayCleanEndFF(new byte[] { 1, 0xFF, 2, 0xFF, 0xFF }));
            // An all-0xFF array is returned as it is, not emptied.
            Assert.Equal(new byte[] { 0xFF, 0xFF }, Util.byteArrayCleanEndFF(new byte[] { 0xFF, 0xFF }));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 0xFF, 0xFF, 0xFF }, Util.fillBytesTo4Fold(new byte[] { 1, 2, 3, 4, 5 }));

            var dict = new Dictionary<uint, byte[]> { [0] = new byte[0], [4] = new byte[] { 1 } };
            DictData.dataDictFill0xFF(dict);
            Assert.Equal(new uint[] { 4 }, dict.Keys);
            Assert.Equal(new byte[] { 1, 0xFF, 0xFF, 0xFF }, dict[4]);
        }

        [Fact]
        public void MergeDataDict_JoinsAdjacentRecordsAndKeepsBlocksApart()
        {
            // 16-byte records of pages 0-1 and 5 plus the 16 option bytes, as a .hex of them loads.
            var dict = new Dictionary<uint, byte[]>();
            void Records(uint start, uint end)
            {
                for (uint a = start; a < end; a += 16) dict[a] = new byte[16] { (byte)(a >> 4), 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };
            }
            Records(0x1FFFF800, 0x1FFFF810);
            Records(0x08001400, 0x08001800);
            Records(0x08000000, 0x08000800);
            DictData.mergeDataDictAndFill0xFF(dict);
            Assert.Equal(new uint[] { 0x08000000, 0x08001400, 0x1FFFF800 }, new SortedSet<uint>(dict.Keys));
            Assert.Equal(2048, dict[0x08000000].Length);
            Assert.Equal(0x7F, dict[0x08000000][0x7F0]);
            Assert.Equal(1024, dict[0x08001400].Length);
            Assert.Equal(16, dict[0x1FFFF800].Length);

            // A block ending short of the next word is padded up to it and joined; the last one is padded.
            var gap = new Dictionary<uint, byte[]> { [0x10] = new byte[] { 1, 2 }, [0x14] = new byte[] { 3, 4, 5 } };
            DictData.mergeDataDictAndFill0xFF(gap);
            Assert.Equal(new uint[] { 0x10 }, gap.Keys);
            Assert.Equal(new byte[] { 1, 2, 0xFF, 0xFF, 3, 4, 5, 0xFF }, gap[0x10]);
            // A gap shorter than the word padding is filled as it is, so the next block keeps its address.
            var shortGap = new Dictionary<uint, byte[]> { [0x10] = new byte[] { 1, 2, 3, 4, 5 }, [0x17] = new byte[] { 6 } };
            DictData.mergeDataDictAndFill0xFF(shortGap);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 0xFF, 0xFF, 6 }, shortGap[0x10]);
        }
    }
}
