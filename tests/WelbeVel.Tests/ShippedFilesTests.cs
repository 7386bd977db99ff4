/*
 * Checks that the command list, the chip configuration and the settings format in the source tree
 * parse the way the program reads them. Each test finds its file through SrcFile, so it fails as
 * soon as an edit breaks a line's format, an address string or a range. The chip test also checks
 * the addresses against one another: page and zone sizes, the option block against one write
 * command, and the UUID fields against the refused ranges.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using SharpYaml.Serialization;
using WelbeVel;
using Xunit;

namespace WelbeVel.Tests
{
    /// <summary>
    /// The files the program reads at start and on connect, read the way the program reads them.
    /// </summary>
    public class ShippedFilesTests
    {
        /// <summary>
        /// CallerFilePath fills in this source file's path at compile time, so the path climbs from
        /// its folder to src whatever directory the tests run from.
        /// </summary>
        private static string SrcFile(string name, [CallerFilePath] string here = "")
        {
            return Path.Combine(Path.GetDirectoryName(here), "..", "..", "src", name);
        }

        [Fact]
        public void CmdsFile_ParsesAsMcuActionReadsIt()
        {
            // McuAction.getKnownCmds: "<decimal code>: <name>", split on ':'.
            var codes = File.ReadAllLines(SrcFile("cmds.yml"))
                .Select(l => l.Trim()).Where(l => l != "")
                .Select(l => { Assert.True(l.IndexOf(": ") > 0, l); return Convert.ToInt32(l.Split(':')[0]); })
                .ToList();
            // Order counts: the file's non-empty lines must give these codes in this order, and a
            // line "17: ..." yields 0x11.
            Assert.Equal(new[] { 0x00, 0x01, 0x02, 0x11, 0x21, 0x31, 0x43, 0x63, 0x73, 0x82, 0x92 }, codes);
        }

        [Fact]
        public void ChipCfg_Ms32f031_DeserializesAndConverts()
        {
            ChipCfgStructString cfg;
            using (var reader = new StreamReader(SrcFile("data/ms32f031.yml")))
            {
                cfg = new Serializer().Deserialize<ChipCfgStructString>(reader);
            }
            // Throws FormatException on text that is not hex, which is all the address loop below
            // relies on.
            Func<string, uint> hex = s => Convert.ToUInt32(s, 16);
            foreach (var range in new[] { cfg.sram, cfg.option, cfg.sysMemory, cfg.bootLoader, cfg.mainFlash, cfg.productionInfo })
            {
                Assert.Equal(2, range.Count);
                // Each range is an inclusive start and end pair, so equal ends pass.
                Assert.True(hex(range[0]) <= hex(range[1]));
            }
            foreach (var addr in new[] { cfg.flashObrOption, cfg.flashWrprOption, cfg.flashObrRegister, cfg.flashWrprRegister,
                                         cfg.flashSR.addr, cfg.flashCR.addr })
            {
                hex(addr);
            }

            // 1 KB pages, 4 pages a zone, option bytes in one write command.
            Assert.Equal(cfg.pageCount * 1024u, hex(cfg.mainFlash[1]) - hex(cfg.mainFlash[0]) + 1);
            // Integer division, so 33 pages over 8 zones would pass as well as 32.
            Assert.Equal(4, cfg.pageCount / cfg.zoneCount);
            // End minus start plus one is the inclusive size, e.g. 0x1FFFF800 to 0x1FFFF80F is 16
            // bytes.
            Assert.True(hex(cfg.option[1]) - hex(cfg.option[0]) + 1 <= SystemCfg.BytesPerCmd);
            // Equal low and high bit describe a one-bit field at bit 5.
            Assert.Equal(new[] { 5, 5 }, cfg.flashSR.bitField["EOP"]);

            // readUUID reads one block from wafer x on; readMemoryFromAddr refuses the boot loader
            // and production info ranges, which must leave it and the MCU id word readable.
            uint uuid = hex(cfg.uuid_wafer_x_addr);
            Assert.Equal(uuid + 2, hex(cfg.uuid_wafer_y_addr));
            Assert.Equal(uuid + 4, hex(cfg.uuid_wafer_no_addr));
            Assert.Equal(uuid + 5, hex(cfg.uuid_lot_no_addr));
            // Last UUID byte, inclusive: start plus the total byte count minus one.
            uint uuidEnd = uuid + (uint)(cfg.uuid_wafer_x_bytes + cfg.uuid_wafer_y_bytes + cfg.uuid_wafer_no_bytes + cfg.uuid_lot_no_bytes) - 1;
            foreach (var refused in new[] { cfg.bootLoader, cfg.productionInfo })
            {
                foreach (uint addr in new[] { uuid, uuidEnd, 0x400100FCu })
                {
                    // Closed range test; the message shows the failing address as eight hex
                    // digits.
                    Assert.False(addr >= hex(refused[0]) && addr <= hex(refused[1]), addr.ToString("X8"));
                }
            }
        }

        [Fact]
        public void SettingsFile_RoundTripsAsCfgYamlFileSavesAndLoadsIt()
        {
            var cfg = new CfgStruct();
            cfg.SerialCfg.PortName = "COM3";
            cfg.SerialCfg.BaudRate = 115200;
            cfg.SerialCfg.Parity = 2;
            cfg.SerialCfg.StopBits = 1;
            cfg.SerialCfg.DataBits = 8;
            cfg.SerialCfg.ReadTimeoutSeconds = 3;
            string yaml = new Serializer().Serialize(cfg);

            CfgStruct back = new Serializer().Deserialize<CfgStruct>(new StringReader(yaml), null);
            // The tuple compares all six fields in one assertion.
            Assert.Equal(("COM3", 115200, 2, 1, 8, 3),
                (back.SerialCfg.PortName, back.SerialCfg.BaudRate, back.SerialCfg.Parity,
                 back.SerialCfg.StopBits, back.SerialCfg.DataBits, back.SerialCfg.ReadTimeoutSeconds));
        }
    }
}
