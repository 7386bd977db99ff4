/*
 * A window that loads a .bin, .s19 or .hex image into byte blocks keyed by start address and shows
 * them in a grid, eight bytes per row after an address column. The constructor fills the
 * dictionary through getDataDict. If nothing was loaded it shows a message and builds no rows;
 * otherwise showDataDict lays out the rows. A .bin file is stored whole at address 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using log4net;

namespace WelbeVel
{
    public partial class WinBinary : Window
    {
        public ILog log = LogManager.GetLogger("WinBinary");
        private string fileName = "";
        /// <summary>
        /// Start address to bytes; filled by getDataDict and read by showDataDict and
        /// getDataDictContentLength.
        /// </summary>
        private Dictionary<uint, byte[]> dataDict = new Dictionary<uint, byte[]>();
        internal WinBinary(string _fileName)
        {
            InitializeComponent();
            fileName = _fileName;
            Title = "镜像文件: " + fileName;
            getDataDict();
            if (dataDict.Keys.Count == 0)
            {
                Util.msg("文件 " + fileName + " 中没有任何数据");
                return;
            }
            showDataDict();
        }

        private void getDataDict()
        {
            // bin or hex or s19
            var ext = System.IO.Path.GetExtension(fileName).ToLower();
            // The extension is lower-cased, so .BIN is treated as .bin. Any other extension leaves
            // dataDict empty, and the constructor then reports that there is no data.
            if (ext == ".bin")
            {

                byte[] data = PageExport.loadBin(fileName);
                // The image is padded with 0xFF to whole four-byte words before it is stored at
                // address 0.
                if (data.Length % 4 != 0)
                {
                    data = Util.fillBytesTo4Fold(data);
                }
                dataDict = new Dictionary<uint, byte[]>();
                dataDict[0] = data;

            }
            // This is an if, not else if, so a .bin file also reaches the merge below.
            if (ext == ".s19")
            {
                (dataDict, _) = PageExport.loadS37(fileName);
            }
            else if (ext == ".hex")
            {
                (dataDict, _) = PageExport.loadHex(fileName);
            }



            if (dataDict == null || dataDict.Keys.Count == 0) return;
            // Adjacent records are joined into blocks padded to whole words; blocks apart stay
            // apart, so a file with option bytes is not one buffer up to 0x1FFFF800.
            DictData.mergeDataDictAndFill0xFF(dataDict);
        }

        internal int getDataDictContentLength()
        {
            // The total counts every stored byte, including the 0xFF padding added to a .bin
            // image.
            return dataDict.Values.Select(bytes => bytes.Length).ToArray().Sum();
        }

        private void showDataDict()
        {
            // Blocks are drawn in address order. A blank row separates blocks that are not
            // contiguous, and every even-numbered row gets a light background.
            List<uint> list = dataDict.Keys.ToList();
            // sort by address
            if (list.Count == 0) return;
            list.Sort();

            int count = 0; // line count
            uint preAddr = 0;
            foreach (uint addr in list)
            {
                // The previous block's length is rounded up to whole rows of eight. A 12-byte
                // block at 0x100 ends at 0x110, so a block at 0x110 follows with no gap row and
                // one at 0x200 gets one. A preAddr of 0 marks the first block, so a block at
                // address 0 is never followed by a gap row.
                if (preAddr != 0 && preAddr + ((dataDict[preAddr].Length + 7) / 8) * 8 != addr)
                {
                    count += 1;
                    BinaryGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
                    if (count % 2 == 0)
                    {
                        Rectangle r = new Rectangle { Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f8f8f8")) };
                        Grid.SetRow(r, count);
                        Grid.SetColumn(r, 0);
                        Grid.SetColumnSpan(r, 9);
                        BinaryGrid.Children.Add(r);
                    }
                }
                preAddr = addr;
                var data = dataDict[addr];
                data = Util.fillBytesTo4Fold(data);
                // A length that is 4 mod 8 gets four more 0xFF bytes so rows stay full: 12 bytes
                // become 16, or two rows.
                if (data.Length % 8 == 4) data = data.Concat(new byte[] { 0xff, 0xff, 0xff, 0xff }).ToArray();

                for (int i = 0; i < data.Length / 8; i++)
                {
                    // count is shared with the gap rows, so the background stripes alternate
                    // across the whole grid.
                    count += 1;
                    BinaryGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
                    if (count % 2 == 0)
                    {
                        Rectangle r = new Rectangle { Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f8f8f8")) };
                        Grid.SetRow(r, count);
                        Grid.SetColumn(r, 0);
                        Grid.SetColumnSpan(r, 9);
                        BinaryGrid.Children.Add(r);
                    }
                    // Each row's label is the block start plus eight per earlier row, in
                    // 0xHHHH_HHHH form.
                    TextBlock tb1 = new TextBlock() { Text = Util.uint2X9((uint)(addr + i * 8)), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 0) };
                    Grid.SetRow(tb1, count);
                    Grid.SetColumn(tb1, 0);
                    BinaryGrid.Children.Add(tb1);
                    for (int j = 0; j < Math.Min(8, data.Length - i * 8); j++)
                    {
                        TextBlock tb2 = new TextBlock() { Text = data[i * 8 + j].ToString("X2"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 0) };
                        Grid.SetRow(tb2, count);
                        Grid.SetColumn(tb2, j + 1);
                        BinaryGrid.Children.Add(tb2);

                    }


                }
            }
            // A final 10-pixel filled row closes the grid, and the grid height is 20 pixels per
            // counted row plus those 10.
            BinaryGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(10) });
            count += 1;
            Rectangle r1 = new Rectangle { Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("AntiqueWhite")) };
            Grid.SetRow(r1, count);
            Grid.SetColumn(r1, 0);
            Grid.SetColumnSpan(r1, 9);
            BinaryGrid.Children.Add(r1);

            BinaryGrid.Height = count * 20 + 10;

        }

    }
}
