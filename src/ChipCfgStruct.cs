/*
 * Chip description in two shapes with the same field names. ChipCfgStructString keeps addresses as
 * strings and ranges as string lists, while ChipCfgStructNumber keeps them as uint values and
 * two-element arrays.
 */
using System.IO.Ports;
using System.Collections.Generic;
using System.Windows;
using log4net;

namespace WelbeVel
{
    /// <summary>
    /// A register's address as text and as a number, plus named bit fields, each mapped to a list
    /// of ints.
    /// </summary>
    public class RegisterStruct
    {
        public string addr = "";
        public uint addrNum;
        public Dictionary<string, List<int>> bitField = new Dictionary<string, List<int>>();
    }

    public class ChipCfgStructNumber
    {
        public uint flashObrOption = 0;
        public uint flashWrprOption = 0;
        public uint flashObrRegister = 0;
        public uint flashWrprRegister = 0;
        public RegisterStruct flashSR = new RegisterStruct();
        public RegisterStruct flashCR = new RegisterStruct();

        public uint[] sysMemory = new uint[2] { 0, 0 };
        public uint[] bootLoader = new uint[2] { 0, 0 };

        public uint[] sram = new uint[2] { 0, 0 };

        /// <summary>
        /// Ranges are [first, last] inclusive: burning checks blocks against mainFlash[0] and
        /// mainFlash[1], and option bytes against option[0] and option[1].
        /// </summary>
        public uint[] mainFlash = new uint[2] { 0, 0 };

        public uint[] option = new uint[2] { 0, 0 };

        public uint[] productionInfo = new uint[2] { 0, 0 };

        /// <summary>
        /// Each UUID part has its own address and byte length.
        /// </summary>
        public uint uuid_wafer_x_addr = 0;
        public int uuid_wafer_x_bytes = 0;
        public uint uuid_wafer_y_addr = 0;
        public int uuid_wafer_y_bytes = 0;
        public uint uuid_wafer_no_addr = 0;
        public int uuid_wafer_no_bytes = 0;
        public uint uuid_lot_no_addr = 0;
        public int uuid_lot_no_bytes = 0;

        /// <summary>
        /// Page erase derives pages per zone as pageCount / zoneCount, so zoneCount must not be 0.
        /// </summary>
        public int zoneCount = 0;
        public int pageCount = 0;

    }

    /// <summary>
    /// String form; its fields mirror ChipCfgStructNumber one for one, and RegisterStruct is shared
    /// by both.
    /// </summary>
    public class ChipCfgStructString
    {
        public string flashObrOption = "";
        public string flashWrprOption = "";
        public string flashObrRegister = "";
        public string flashWrprRegister = "";
        public RegisterStruct flashSR = new RegisterStruct();
        public RegisterStruct flashCR = new RegisterStruct();

        public List<string> sysMemory = new List<string>();
        public List<string> bootLoader = new List<string>();

        public List<string> sram = new List<string>();

        public List<string> mainFlash = new List<string>();

        public List<string> option = new List<string>();

        public List<string> productionInfo = new List<string>();

        public string uuid_wafer_x_addr = "";
        public int uuid_wafer_x_bytes = 0;
        public string uuid_wafer_y_addr = "";
        public int uuid_wafer_y_bytes = 0;
        public string uuid_wafer_no_addr = "";
        public int uuid_wafer_no_bytes = 0;
        public string uuid_lot_no_addr = "";
        public int uuid_lot_no_bytes = 0;

        public int zoneCount = 0;
        public int pageCount = 0;
    }
}
