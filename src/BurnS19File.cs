/*
 * Burns an S19 file whose addresses are relative. Every block key is shifted by the given base
 * address, empty runs are cleaned, and BurnDataDict does the checks, erase and write.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace WelbeVel
{
    class BurnS19File
    {
        string fileName = "";
        Dictionary<UInt32, byte[]> dataDict = new Dictionary<uint, byte[]>();

        uint addrMin;
        uint addrMax;
        int selectedEraseMode;
        bool compareResult;
        McuAction ma;

        public BurnS19File(McuAction _ma, string _fileName, uint _addrMin, uint _addrMax, int _selectedEraseMode, bool _compareResult)
        {
            fileName = _fileName;
            addrMin = _addrMin;
            addrMax = _addrMax;
            selectedEraseMode = _selectedEraseMode;
            compareResult = _compareResult;
            ma = _ma;
        }

        public void burn()
        {
            dataDict = PageExport.loadS19(fileName);
            // A null result from loadS19 ends the burn without a message.
            if (dataDict == null)
            {
                return;
            }
            if (addrMin == 0)
            {
                Util.msg(string.Format("物理地址错误: {0}", addrMin), "提示");
            }

            // The shifted keys go into a new dictionary, so no block is moved onto one not yet
            // moved, and a shift of 0 keeps every block.
            dataDict = dataDict.ToDictionary(kv => kv.Key + addrMin, kv => kv.Value);

            // Cleaning comes after the shift, so the blocks kept already carry chip addresses.
            Util.cleanDict4FF(dataDict);

            BurnDataDict burn = new BurnDataDict(ma, dataDict, selectedEraseMode, compareResult);
            // The erase mode and compare flag are passed through unchanged.
            burn.burn();
        }

    }
}
