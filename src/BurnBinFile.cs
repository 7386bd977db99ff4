/*
 * Burns a raw binary file into either main flash or the option byte area. The target is chosen by
 * whether the given start address equals the chip's main flash start or its option start; any
 * other address does nothing. The data is first padded to whole words. On the main flash path, the
 * pages the file covers are erased and an address-keyed dictionary is handed to BurnDataDict for
 * writing. On the option path, the writing runs on a background thread and every UI update goes
 * back through the dispatcher.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows;

namespace WelbeVel
{
    class BurnBinFile
    {
        string fileName = "";
        uint addrMin;
        uint addrMax;
        byte[] binData = new byte[0];
        McuAction ma;
        /// <summary>
        /// 0 selects a full-chip erase before the page erase; other values erase pages only.
        /// </summary>
        int selectedEraseMode;
        bool compareResult;

        public BurnBinFile(McuAction _ma, string _fileName, uint _addrMin, uint _addrMax, int _selectedEraseMode, bool _compareResult)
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
            binData = PageExport.loadBin(fileName);

            // Pads with 0xFF up to a multiple of 4 bytes; for example, a 10-byte file gets 2 bytes
            // and ends at 12.
            if (binData.Length % 4 != 0)
            {
                int padCount = 4 - (binData.Length % 4);
                for (int i = 0; i < padCount; i++)
                {
                    binData = binData.Concat(new byte[] { 0xFF }).ToArray();
                }
            }

            if (addrMin == ma.chipCfg.mainFlash[0]) //主flash
            {
                if (eraseMainFlash_bin(binData.Length) == false)
                {
                    return;
                }

                Dictionary<uint, byte[]> dataDict = Util.clean4FF(binData, ma.chipCfg.mainFlash[0]);
                BurnDataDict burn = new BurnDataDict(ma, dataDict, selectedEraseMode, compareResult);
                burn.burn();
            }
            else if (addrMin == ma.chipCfg.option[0])
            {
                // The option image may not exceed the chip's option byte count, capped at 256
                // bytes.
                int limit = Math.Min(256, ma.optionByteCount);
                if (binData.Length > limit)
                {
                    Util.msg(string.Format("出错了，选项字区大于{0}字节", limit), "提示");
                    return;
                }

                var mainWin = Application.Current.MainWindow as MainWindow;
                mainWin.tbTaskName.Text = "写入选项字页";
                mainWin.statusBarShowDuration(SystemCfg.ResetWaitSeconds, "");
                mainWin.HideShowMenu(false);

                // Runs off the UI thread, so every control access inside goes through
                // Dispatcher.Invoke; when comparison is on, the menu is not re-enabled here.
                Thread th_writer = new Thread(() =>
                {
                    //写选项字
                    ma.writeOptionCmd(addrMin, binData, false); //不自动复位

                    if (this.compareResult == true)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            var mw = Application.Current.MainWindow as MainWindow;
                            mw.tbTaskName.Text = "读出校验";
                            mw.statusBarShowDuration(SystemCfg.ResetWaitSeconds, "");
                        }));

                        ma.compareWithReadout(addrMin, binData);
                    }
                    else
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => mainWin.HideShowMenu(true)));
                    }
                });
                th_writer.Start();
            }
        }

        private bool eraseMainFlash_bin(int binDataLength)
        {
            // Mode 0 erases the whole chip first, and the page list below is still built and
            // erased afterwards in either mode.
            if (selectedEraseMode == 0)
            {
                string state = ma.eraseFlashAllPages();

                if (state != "y")
                {
                    return false;
                }
            }

            // Pages are counted from the main flash start in 1024-byte units: 2500 bytes give
            // (2500 + 1023) / 1024 = 3 pages, numbered 0 to 2.
            List<int> pagesToErase = new List<int>();
            for (int n = 0; n < (binDataLength + 1023) / 1024; n++)
            {
                // Pages per zone is pageCount / zoneCount; with 64 pages and 4 zones, page 17
                // falls in zone 17 / 16 = 1.
                int eraseZone = n / (ma.chipCfg.pageCount / ma.chipCfg.zoneCount);
                if (ma.writeProtectedZones.Contains(eraseZone) == true)//如果找区中了扇区，则不能擦除
                {
                    Util.msg(string.Format("第{0}区处于写保护, 所以无法擦除第{1}页", eraseZone, n), "提示", MessageBoxButton.OK);
                    return false;
                }
                pagesToErase.Add(n);
            }
            // Page numbers go out as single bytes, so Convert.ToByte throws OverflowException past
            // page 255.
            string state1 = ma.eraseFlashPages(pagesToErase.Select(n => Convert.ToByte(n)).ToArray());
            if (ma.spChat.ReadTimedOut == true) //如果再次无应答,就停止烧录
            {
                return false;
            }

            if (state1 == "y")
            {
                return true;
            }

            return false;
        }
    }
}
