/*
 * Shows the memory layout and special register addresses of a chip model picked from a combo box.
 * When that model matches the connected chip, it also shows values read live from the chip. The
 * constructor fills the model list from the McuAction's product id dictionary and preselects the
 * connected chip's id. Each selection change calls showProductIdInfo. It takes the memory ranges
 * and flash option addresses from the chip config file for the selected model. The UUID addresses,
 * byte counts and read values come from the McuAction's current chipCfg.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace WelbeVel
{
	/// <summary>
	/// 显示各产品线的芯片的特别定义的信息
	/// </summary>
	public partial class PageChipInfo : Page
	{
		private McuAction ma;
		public log4net.ILog log = LogManager.GetLogger("PageChipInfo");
		public ObservableCollection<string> ProductIdObs { get; set; } = new ObservableCollection<string>();
		public string selectedProductId { get; set; } = "";
		
		internal PageChipInfo(McuAction _ma)
		{
			this.InitializeComponent();
			this.ma = _ma;
			
			MainWindow mw = (MainWindow)System.Windows.Application.Current.MainWindow;
			
			// Only the dictionary values are listed. Each is upper-cased so that the list entries
			// and the selection share one case, which the match in showProductIdInfo relies on.
			List<string> ids = ma.productIdDict.Values.ToList();
			foreach (string id in ids)
			{
				ProductIdObs.Add(id.ToUpper());
			}
			if (ids.Count > 0)
			{
				// With an empty list the selection stays an empty string, which showProductIdInfo
				// treats as nothing to show.
				selectedProductId = ma.mcuProductIdStr.ToUpper();
			}
			// The ComboBox binds ProductIdObs and selectedProductId from this page, so the
			// DataContext must be the page itself. It is set after the selection, which raises no
			// change notice, so the binding reads it.
			this.DataContext = this;
			
			// 显示左侧菜单栏，和高亮菜单项
			mw.HideShowMenu(true);
			mw.markClickedMenu(mw.chipInfoMenu);
			chipInfoGroupBox.Header = new Label() { Content = "芯片信息", FontSize = 13, FontWeight = FontWeights.Bold };
		}
		
		private void cbProductId_changed(object sender, RoutedEventArgs e)
		{
			showProductIdInfo();
		}
		private void showProductIdInfo()
		{
			// A null, empty or blank selection returns at once and leaves every text box as it
			// was.
			if (selectedProductId == null || selectedProductId.Trim() == "")
			{
				return;
			}
			
			// The config file is looked up by the lower-cased id, while the page itself keeps ids
			// upper-case.
			ChipCfgStructNumber cs = ChipCfgYamlFile.GetChipCfgStruct(selectedProductId.ToLower());
			
			// Each list of region numbers is formatted in hex by Util.uint2X9 and joined with "  -
			// ".
			sramText.Text = String.Join("  -  ", cs.sram.Select(n => Util.uint2X9(n, true)));
			optionText.Text = String.Join("  -  ", cs.option.Select(n => Util.uint2X9(n, true)));
			sysMemoryText.Text = String.Join("  -  ", cs.sysMemory.Select(n => Util.uint2X9(n, true)));
			mainFlashText.Text = String.Join("  -  ", cs.mainFlash.Select(n => Util.uint2X9(n, true)));
			
			tbFlashWrprOptionAddr.Text = Util.uint2X9(cs.flashWrprOption, true);
			tbFlashWrprRegisterAddr.Text = Util.uint2X9(cs.flashWrprRegister, true);
			tbFlashObrOptionAddr.Text = Util.uint2X9(cs.flashObrOption, true);
			tbFlashObrRegisterAddr.Text = Util.uint2X9(cs.flashObrRegister, true);
			
			tbUuidWaferXAddr.Text = Util.uint2X9(ma.chipCfg.uuid_wafer_x_addr, true);
			tbUuidWaferYAddr.Text = Util.uint2X9(ma.chipCfg.uuid_wafer_y_addr, true);
			tbUuidWaferNoAddr.Text = Util.uint2X9(ma.chipCfg.uuid_wafer_no_addr, true);
			tbUuidLotNoAddr.Text = Util.uint2X9(ma.chipCfg.uuid_lot_no_addr, true);
			
			// ma的产品型号和保存的型号一致，才显示
			if (ma.spChat != null && ma.spChat.sPort != null && ma.mcuProductIdStr.ToUpper() == selectedProductId)
			{
				// Live reads need an open serial port and a selected model equal to the connected
				// chip's id. Each reads 4 bytes, little-endian, at the address given by ma.chipCfg
				// and shows them in hex.
				tbFlashObrOptionValue.Text = "读值: " + Util.str2X9(ma.readMemory(Util.uint2AddrFourBytes(ma.chipCfg.flashObrOption), 4, Endian.Little), true);
				tbFlashObrRegisterValue.Text = "读值: " + Util.str2X9(ma.readMemory(Util.uint2AddrFourBytes(ma.chipCfg.flashObrRegister), 4, Endian.Little), true);
				tbFlashWrprOptionValue.Text = "读值: " + Util.str2X9(ma.readMemory(Util.uint2AddrFourBytes(ma.chipCfg.flashWrprOption), 4, Endian.Little), true);
				tbFlashWrprRegisterValue.Text = "读值: " + Util.str2X9(ma.readMemory(Util.uint2AddrFourBytes(ma.chipCfg.flashWrprRegister), 4, Endian.Little), true);
				
				// readUUID returns the four UUID parts as text, and each is shown after a 0x
				// prefix.
				var (uuid_wafer_x, uuid_wafer_y, uuid_wafer_no, uuid_lot_no) = ma.readUUID();
				tbUuidWaferXValue.Text = "读值: 0x" + uuid_wafer_x;
				tbUuidWaferYValue.Text = "读值: 0x" + uuid_wafer_y;
				tbUuidWaferNoValue.Text = "读值: 0x" + uuid_wafer_no;
				tbUuidLotNoValue.Text = "读值: 0x" + uuid_lot_no;
			}
			else
			{
				// Resetting to the bare label keeps values read for one model from showing under
				// another.
				tbFlashObrOptionValue.Text = "读值:";
				tbFlashObrRegisterValue.Text = "读值:";
				tbFlashWrprOptionValue.Text = "读值:";
				tbFlashWrprRegisterValue.Text = "读值:";
				tbUuidWaferXValue.Text = "读值:";
				tbUuidWaferYValue.Text = "读值:";
				tbUuidWaferNoValue.Text = "读值:";
				tbUuidLotNoValue.Text = "读值:";
			}
			
			// The byte counts come from ma.chipCfg, so they follow the connected chip and not the
			// selected model.
			tb_uuid_wafer_x_desc.Text = $"UUID 晶圆 X ({ma.chipCfg.uuid_wafer_x_bytes}字节):";
			tb_uuid_wafer_y_desc.Text = $"UUID 晶圆 Y ({ma.chipCfg.uuid_wafer_y_bytes}字节):";
			tb_uuid_wafer_no_desc.Text = $"UUID 晶圆编号 ({ma.chipCfg.uuid_wafer_no_bytes}字节):";
			tb_uuid_lot_no_desc.Text = $"UUID 批次编号 ({ma.chipCfg.uuid_lot_no_bytes}字节):";
		}

	}
}
