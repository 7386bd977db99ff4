/*
 * Burns an address-keyed block dictionary. Option-area blocks are first pulled out into one
 * buffer. The remaining blocks must lie inside main flash and outside write-protected zones; the
 * pages they touch are erased, and McuAction.writeDataDict then writes both parts. Each failed
 * check shows a message, clears the task name and stops before anything is written.
 */
using log4net;
using SharpYaml.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace WelbeVel
{
    class BurnDataDict
    {
        public ILog log = LogManager.GetLogger("BurnDataDict");  //全局日志
        Dictionary<UInt32, byte[]> dataDict = new Dictionary<uint, byte[]>();
        /// <summary>
        /// The merged option image and its start address; they stay empty and 0 when the data has
        /// no option blocks.
        /// </summary>
        byte[] optionData = new byte[0];
        UInt32 optionStartAddr;
        int selectedEraseMode;
        bool compareResult;
        McuAction ma;

        public BurnDataDict(McuAction _ma, Dictionary<uint, byte[]> _dataDict, int _selectedEraseMode, bool _compareResult)
        {
            dataDict = _dataDict;
            ma = _ma;
            compareResult = _compareResult;
            selectedEraseMode = _selectedEraseMode;
        }

        public void burn()
        {
            if (dataDict.Keys.ToList().Count == 0)
            {
                return;
            }

            var mw = Application.Current.MainWindow as MainWindow;
            mw.tbTaskName.Text = "查有否选项字";
            getAndMergeOptionData();
            // Runs after the option blocks are removed, so it sees only the remaining data.
            DictData.dataDictFill0xFF(dataDict);

            mw.tbTaskName.Text = "检查地址是否越界";
            // Every remaining block must fit in main flash, so any block outside both areas stops
            // the burn here.
            if (checkAddrWithinRange(dataDict, ma.chipCfg.mainFlash[0], ma.chipCfg.mainFlash[1]) == false)
            {
                mw.tbTaskName.Text = "";
                return;
            }

            // An option-only file skips all erase steps and goes straight to writing.
            if (DictData.valuesCount(dataDict) > 0)
            {
                // A full-chip erase is refused outright when any zone is write-protected.
                if (selectedEraseMode == 0 && ma.writeProtectedZones.Length != 0)
                {
                    Util.msg("有写保护区，无法全擦", "提示");
                    mw.tbTaskName.Text = "";
                    return;
                }

                mw.tbTaskName.Text = "检查是否写保护区";
                if (anyAddrInWriteProtectedZones(dataDict))
                {
                    Util.msg("部分或全部数据落在写保护区，无法完成任务.", "提示");
                    mw.tbTaskName.Text = "";
                    return;
                }

                mw.tbTaskName.Text = "检查擦除需求";
                if (eraseMainFlash_dataDict(dataDict) == false)
                {
                    mw.tbTaskName.Text = "";
                    return;
                }
            }

            // compareWithReadoutDontShowOnUI is passed as a method, not called here.
            ma.writeDataDict(dataDict, compareResult, optionStartAddr, optionData, ma.compareWithReadoutDontShowOnUI);
        }

        private bool checkAddrWithinRange(Dictionary<uint, byte[]> dataDict, uint addrMin, uint addrMax)
        {
            foreach (uint x in dataDict.Keys)
            {
                if (x < addrMin)
                {
                    Util.msg("出错了, 行首地址 0x " + Util.uint2HexStr(x) + " < 最小物理地址 0x " + Util.uint2HexStr(addrMin), "提示");
                    return false;
                }
                // The end is exclusive and addrMax inclusive: with addrMax 0x0800FFFF, 16 bytes at
                // 0x0800FFF0 end at 0x08010000 and pass, while 17 bytes fail. The sum is computed
                // as long, since uint plus int widens.
                if (x + dataDict[x].Length > addrMax + 1)
                {
                    Util.msg(string.Format("出错了, 行首地址 0x {0} + 数据长度 {1} ", Util.uint2HexStr(x), dataDict[x].Length)
                        + "> 最大物理地址 0x " + Util.uint2HexStr(addrMax) + " + 1", "提示");
                    return false;
                }
            }

            return true;
        }

        private bool anyAddrInWriteProtectedZones(Dictionary<uint, byte[]> dataDict)
        {
            foreach (var x in dataDict.Keys)
            {
                // Blocks outside main flash are not checked against zones.
                if (x < ma.chipCfg.mainFlash[0] || x > ma.chipCfg.mainFlash[1])
                {
                    continue;
                }

                if (ma.dataInWriteProtectedZones(x, dataDict[x].Length) == true)
                {
                    return true;
                }
            }

            return false;
        }

        private void getAndMergeOptionData()
        {
            List<uint> optionAddrs = new List<uint>();

            foreach (var x in dataDict.Keys) //查找其中是否是选项字序列
            {
                if (x >= ma.chipCfg.option[0] && x <= ma.chipCfg.option[1])
                {
                    optionAddrs.Add(x);
                }
            }

            if (optionAddrs.Count == 0) //没选项字
            {
                return;
            }

            // Sorted so each gap is measured upward from the lowest address.
            optionAddrs.Sort();

            optionStartAddr = optionAddrs[0];
            optionData = dataDict[optionStartAddr];
            for (int i = 1; i < optionAddrs.Count; i++)
            {//将不连续的选项地址拼到一起
                // The gap is measured from the end of what has been merged so far. For example,
                // blocks at start+0 (4 bytes) and start+8 (4 bytes) give a gap of 8 - 4 = 4 bytes
                // of 0xFF and a 12-byte image. Blocks must not overlap, since a negative gap makes
                // Enumerable.Range throw.
                int interval = (int)(optionAddrs[i] - (optionStartAddr + optionData.Length));
                byte[] gapFill = Enumerable.Range(0, interval).Select(n => (byte)0xFF).ToArray();
                optionData = optionData.Concat(gapFill).ToArray();
                optionData = optionData.Concat(dataDict[optionAddrs[i]]).ToArray();
            }
            // Removed only after merging, so the option bytes are not also written as main data.
            foreach (var x in optionAddrs)
            {
                dataDict.Remove(x);
            }
        }


        private bool eraseMainFlash_dataDict(Dictionary<uint, byte[]> dataDict)
        {

            #region 全芯片擦

            if (selectedEraseMode == 0)
            {
                string state = ma.eraseFlashAllPages();

                if (state != "y")
                {
                    return false;
                }
            }

            #endregion


            #region 按页擦

            List<int> pagesToErase = ma.getDataDictInFlashPages(dataDict); //按页擦

            // No touched pages means there is nothing to erase, which counts as success.
            if (pagesToErase.Count == 0)
            {
                return true;
            }


            string state1 = ma.eraseFlashPages(pagesToErase.Select(n => Convert.ToByte(n)).ToArray());
            if (ma.spChat.ReadTimedOut == true) //如果再次无应答,就停止烧录
            {
                return false;
            }
            // Only a reply of "y" counts as a successful erase.
            if (state1 == "y")
            {
                return true;
            }

            return false;

            #endregion
        }
    }
}
