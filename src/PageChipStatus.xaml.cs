/*
 * Reads the flash status and control registers of the connected chip once, when the page is built.
 * For each register it shows the address, the raw value and the named bit fields that the chip
 * config defines for it. showFlashSR and showFlashCR each read four bytes at the configured
 * address and turn them into a little-endian uint. They then cut out every configured field with
 * getBitField.
 */
using log4net;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace WelbeVel
{
	/// <summary>
	/// 状态寄存器的页面
	/// </summary>
	public partial class PageChipStatus : Page
	{
		private McuAction ma;
		public log4net.ILog log = LogManager.GetLogger("PageChipStatus");
		
		public ObservableCollection<string> McuIdObs { get; set; } = new ObservableCollection<string>();
		public string selectedMcuId { get; set; } = "";
		
		internal PageChipStatus(McuAction _ma)
		{
			this.InitializeComponent();
			this.ma = _ma;
			
			showFlashSR();
			showFlashCR();
			
			MainWindow mw = (MainWindow)System.Windows.Application.Current.MainWindow;
			
			mw.markClickedMenu(mw.chipStatusMenu);
			chipStatusGroupBox.Header = new Label() { Content = "芯片状态", FontSize = 13, FontWeight = FontWeights.Bold };
		}
		/// <summary>
		/// 从寄存器值中取出指定位段的值
		/// </summary>
		/// <param name="regValue"></param> uint32的整数值
		/// <param name="bitFieldPos"></param> [from, to]闭区间
		/// <returns></returns>
		private uint getBitField(uint regValue, List<int> bitFieldPos)
		{
			// Bits from bitFieldPos[0] to bitFieldPos[1], both included, are copied one at a time
			// and moved down so the field starts at bit 0. For 0xB0 and [4, 7], bits 4, 5 and 7
			// are set, giving 1 + 2 + 8 = 0xB. If the first position is above the second, the loop
			// never runs and 0 is returned.
			uint value = 0;
			for (int number = bitFieldPos[0]; number <= bitFieldPos[1]; ++number)
			{
				value += ((regValue >> number) & 0x01) << (number - bitFieldPos[0]);
			}
			return value;
		}
		
		private void showFlashSR()
		{
			tbFlashSRAddr.Text = "地址: " + Util.uint2X9(ma.chipCfg.flashSR.addrNum, true);
			
			string str = ma.readMemory(Util.uint2AddrFourBytes(ma.chipCfg.flashSR.addrNum), 4, Endian.Little);
			// A read that is not exactly four characters shows a message and leaves the value and
			// field texts unchanged.
			if (str.Length != 4)
			{
				Util.msg("没读到Flash_SR的4字节的值: " + Util.str2X9(str, true), "提示", MessageBoxButton.OK);
				return;
			}
			
			// The register comes back in memory order, low byte first, and is decoded as such, so
			// the bit positions from chipCfg fall on the register's own bits.
			uint intOfFourBytes = Util.fourBytes2Uint(Util.str2Bytes(str), Endian.Little);
			tbFlashSRValue.Text = "读值: " + Util.str2X9(str, true);
			string txTemp = "";
			foreach (string bitFieldName in ma.chipCfg.flashSR.bitField.Keys)
			{
				// X2 pads to at least two hex digits, so fields wider than eight bits print more
				// digits.
				txTemp += (bitFieldName + ": 0x" + getBitField(intOfFourBytes, ma.chipCfg.flashSR.bitField[bitFieldName]).ToString("X2") + "\n");
			}
			tbFlashSRBitField.Text = txTemp;
		}
		private void showFlashCR()
		{
			tbFlashCRAddr.Text = "地址: " + Util.uint2X9(ma.chipCfg.flashCR.addrNum, true);
			
			string str = ma.readMemory(Util.uint2AddrFourBytes(ma.chipCfg.flashCR.addrNum), 4, Endian.Little);
			if (str.Length != 4)
			{
				Util.msg("Flash_CR的读值非4字节, 奇怪，跳过.", "提示", MessageBoxButton.OK);
				return;
			}
			byte[] fourBytes = Util.str2Bytes(str);
			// The byte array is checked as well; if it is not four bytes, the method returns
			// without any message.
			if (fourBytes.Length != 4)
			{
				return;
			}
			uint intOfFourBytes = Util.fourBytes2Uint(fourBytes, Endian.Little);
			tbFlashCRValue.Text = "读值: " + Util.str2X9(str, true);
			string txTemp = "";
			foreach (string bitFieldItem in ma.chipCfg.flashCR.bitField.Keys)
			{
				txTemp += (bitFieldItem + ": 0x" + getBitField(intOfFourBytes, ma.chipCfg.flashCR.bitField[bitFieldItem]).ToString("X2") + "\n");
			}
			tbFlashCRBitField.Text = txTemp;
		}
	}
}
