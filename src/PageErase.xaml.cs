/*
 * Builds a grid of check boxes for every main-flash page, grouped by write-protect zone, and
 * erases the pages the user checks. showPages fetches the protected zones once. It then adds, for
 * each zone, a header row with a lock or unlock icon and a zone toggle button, followed by rows of
 * four page check boxes. Pages in protected zones cannot be clicked, and their zone button stays
 * disabled. Page boxes, and the buttons of unprotected zones, are registered by name ("pageN",
 * "zoneN") so the handlers can find them with FindName. A zone button's caption prefix doubles as
 * its toggle state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

using log4net;

namespace WelbeVel
{
    /// <summary>
    /// 擦除闪存页
    /// </summary>
    public partial class PageErase : System.Windows.Controls.Page
    {
        /// <summary>
        /// 日志对象
        /// </summary>
        public ILog log = LogManager.GetLogger("PageErase");
        /// <summary>
        /// McuAction对象
        /// </summary>
        McuAction ma;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="_ma"></param>
        internal PageErase(McuAction _ma)
        {
            // InitializeComponent must run first because showPages adds rows and children to
            // PagesGrid, and the field set on the next line must be in place before showPages
            // reads it.
            InitializeComponent();
            ma = _ma;
            showPages();

            //设置菜单被点击式样
            MainWindow win = (MainWindow)System.Windows.Application.Current.MainWindow;
            win.markClickedMenu(win.eraseMenu);

            pageEraseGroupBox.Header = new Label { Content = "擦除主闪存页", FontSize = 13, FontWeight = FontWeights.Bold };
        }

        /// <summary>
        /// 界面上展现按扇区分的页
        /// </summary>
        void showPages()
        {
            if (ma.mcuIdNum == 0) { Util.msg("ma.chipCfg.mcuId == 0, 没成功进入模式?", "提示", MessageBoxButton.OK); return; }
            // Integer division; for example, 128/4 gives 32 pages per zone, shown four a row.
            int pagesPerZone = ma.chipCfg.pageCount / ma.chipCfg.zoneCount;  //如128/4=32, 每个扇区32页
            ma.getWriteProtectZones();
            // Every zone's controls are placed in rows appended to PagesGrid, so the zones stack
            // top to bottom in order.
            for (int zone = 0; zone < ma.chipCfg.zoneCount; zone++)
            {
                //panel
                PagesGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
                // Row 0 is the 5-pixel spacer from the XAML; a zone starts in the row just added.
                int iRow = PagesGrid.RowDefinitions.Count - 1;
                var wrapPanel = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 15, 0) };
                var wrapPanelImage = new Image { Height = 16, Margin = new Thickness(0, -3, 0, 0) };
                var wrapPanelLabel = new Label { Content = $"区{zone}", Margin = new Thickness(0, 2, 0, 0) };
                // A protected zone shows the lock icon and a red label; the others show the unlock
                // icon.
                if (ma.writeProtectedZones.Contains(zone))
                {
                    wrapPanelImage.Source = new BitmapImage(new Uri("pack://application:,,/rsc/icon/lock_16x.png"));
                    wrapPanelLabel.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("Red"));
                }
                else
                {
                    wrapPanelImage.Source = new BitmapImage(new Uri("pack://application:,,/rsc/icon/unlock_16x.png"));
                }
                wrapPanel.Children.Add(wrapPanelImage);
                wrapPanel.Children.Add(wrapPanelLabel);
                Grid.SetRow(wrapPanel, iRow);
                Grid.SetColumn(wrapPanel, 0);
                PagesGrid.Children.Add(wrapPanel);
                //zone button
                Button btnZone = new Button { Name = $"zone{zone}", Content = $"勾选页{zone * pagesPerZone}~{(zone + 1) * pagesPerZone - 1}", HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(6, 2, 0, 0), Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("Red")), Height = 22, Width = 80, IsEnabled = false };
                Grid.SetRow(btnZone, iRow);
                Grid.SetColumn(btnZone, 5);
                PagesGrid.Children.Add(btnZone);
                // Only unprotected zones get the click handler, a normal background and a
                // registered name, so FindName("zoneN") finds only those. The check-all and
                // uncheck-all handlers skip protected zones for that reason.
                if (!ma.writeProtectedZones.Contains(zone))
                {
                    btnZone.Click += zoneBtnClicked;
                    btnZone.Background = null;
                    btnZone.IsEnabled = true;
                    this.RegisterName(btnZone.Name, btnZone); //不登记会报错：System.ArgumentException:“the name could not be found”
                }
                //pages in sectoren
                for (int iPageInZone = 0; iPageInZone < pagesPerZone; iPageInZone++)
                {
                    // Four pages a row; each further four take a new row.
                    if (iPageInZone > 0 && iPageInZone % 4 == 0) { PagesGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) }); }
                    // Each page goes into the newest row, in columns 1 to 4. Column 0 holds the
                    // zone label and column 5 the zone button.
                    int pageRow = PagesGrid.RowDefinitions.Count - 1;
                    Rectangle rect = new Rectangle { Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f4f4f4")) };
                    Grid.SetRow(rect, pageRow);
                    Grid.SetColumn(rect, iPageInZone % 4 + 1);
                    PagesGrid.Children.Add(rect);
                    // Check boxes are numbered across the whole flash, zone * pagesPerZone +
                    // iPageInZone, so "page40" is page 40 whichever zone holds it.
                    CheckBox cb = new CheckBox { Name = $"page{zone * pagesPerZone + iPageInZone}", Content = $"页{zone * pagesPerZone + iPageInZone}", HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(6, 8, 0, 0) };
                    // Pages in protected zones are still created and registered, so
                    // getCheckedPages can look up every number; they just cannot be clicked or
                    // focused.
                    if (ma.writeProtectedZones.Contains(zone))
                    {
                        cb.IsHitTestVisible = false;
                        cb.Focusable = false;
                        cb.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("Gray"));
                        cb.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("Gray"));
                    }
                    Grid.SetRow(cb, pageRow);
                    Grid.SetColumn(cb, iPageInZone % 4 + 1);
                    PagesGrid.Children.Add(cb);
                    this.RegisterName(cb.Name, cb); //不登记会报错：System.ArgumentException:“the name could not be found”
                }
            }
        }

        /// <summary>
        /// 扇区按钮被点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void zoneBtnClicked(object sender, RoutedEventArgs e)
        {
            int zone = Convert.ToInt32(((Button)sender).Name.Substring(4)); //如"zone3"取3
            bool ischecked = false;
            // The first two characters of the caption hold the state. A caption starting with 勾选
            // checks the zone's pages and switches to 不选; anything else unchecks them and switches
            // back. The page range after the prefix is kept.
            if (sender != null && ((Button)sender).Content.ToString().Substring(0, 2) == "勾选")
            {
                ischecked = true;
                ((Button)sender).Content = "不选" + ((Button)sender).Content.ToString().Substring(2);
            }
            else
            {
                ((Button)sender).Content = "勾选" + ((Button)sender).Content.ToString().Substring(2);
            }
            // The pages toggled are the ones in the button's label, pagesPerZone of them.
            int pagesPerZone = ma.chipCfg.pageCount / ma.chipCfg.zoneCount;
            for (int iPageInZone = 0; iPageInZone < pagesPerZone; iPageInZone++)
            {
                CheckBox c = (CheckBox)this.FindName($"page{zone * pagesPerZone + iPageInZone}");
                c.IsChecked = ischecked;
            }
        }

        /// <summary>
        /// 勾选所有页按钮被点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnCheckAllPages_click(object sender, RoutedEventArgs e)
        {
            for (int iPage = 0; iPage < ma.chipCfg.pageCount; iPage++)
            {
                // A page's zone is iPage * zoneCount / pageCount; with 128 pages and 4 zones, page
                // 40 gives 160 / 128 = 1.
                int zone = iPage * ma.chipCfg.zoneCount / ma.chipCfg.pageCount;
                if (!ma.writeProtectedZones.Contains(zone))
                {
                    CheckBox c = (CheckBox)this.FindName($"page{iPage}");
                    c.IsChecked = true;
                }
            }
            // Captions switch to 不选 so that the next click on a zone button unchecks its pages.
            for (int iZone = 0; iZone < ma.chipCfg.zoneCount; iZone++)
            {
                if (!ma.writeProtectedZones.Contains(iZone))
                {
                    var zoneBtn = (Button)this.FindName($"zone{iZone}");
                    zoneBtn.Content = "不选" + zoneBtn.Content.ToString().Substring(2);
                }
            }
        }

        /// <summary>
        /// 清除勾选按钮被点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnUncheckAllPages_click(object sender, RoutedEventArgs e)
        {
            for (int iPage = 0; iPage < ma.chipCfg.pageCount; iPage++)
            {
                int zone = iPage * ma.chipCfg.zoneCount / ma.chipCfg.pageCount;
                if (!ma.writeProtectedZones.Contains(zone))
                {
                    CheckBox c = (CheckBox)this.FindName($"page{iPage}");
                    c.IsChecked = false;
                }
            }
            // Captions go back to 勾选 so that the next click on a zone button checks its pages
            // again.
            for (int iZone = 0; iZone < ma.chipCfg.zoneCount; iZone++)
            {
                if (!ma.writeProtectedZones.Contains(iZone))
                {
                    var zoneBtn = (Button)this.FindName($"zone{iZone}");
                    zoneBtn.Content = "勾选" + zoneBtn.Content.ToString().Substring(2);
                }
            }
        }

        /// <summary>
        /// 获取勾选页的列表
        /// </summary>
        /// <returns></returns>
        List<int> getCheckedPages()
        {
            var list = new List<int>();
            // Every page number from 0 to pageCount - 1 is scanned in order, so the list is
            // ascending. Only IsChecked == true is counted, which leaves out both false and null.
            for (int n = 0; n < ma.chipCfg.pageCount; n++)
            {
                var checkBox = (CheckBox)this.FindName($"page{n}");
                if (checkBox.IsChecked == true)
                    list.Add(n);
            }
            return list;
        }

        void eraseAllPages()
        {
            // Nothing is erased unless the user answers Yes. A failure message is shown only when
            // no timeout was flagged, since a timeout has already been reported.
            if (Util.msg("您确信要擦除所有页吗?", "提示", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            var result = ma.eraseFlashAllPages();
            if (result == "y") Util.msg("擦除成功", "提示", MessageBoxButton.OK);
            else
                if (ma.spChat.ReadTimedOut == false)
                Util.msg("擦除结果: " + Util.checkY(result), "提示", MessageBoxButton.OK);
        }

        /// <summary>
        /// 擦除所有被勾选的页按钮被点击
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnEraseCheckedPages_click(object sender, RoutedEventArgs e)
        {
            List<int> pagesToErase = getCheckedPages();
            if (pagesToErase.Count == 0) { Util.msg("老大，您还未勾选任何页.", "提示", MessageBoxButton.OK); return; }
            // When the count of checked pages equals pageCount, the full-erase path with its own
            // confirmation is used instead of listing every page.
            if (ma.chipCfg.pageCount == pagesToErase.Count) { eraseAllPages(); return; }  //if you check all pages
            if (Util.msg("您确信要擦除所选中的页吗?\n" + string.Join(", ", pagesToErase.Select(n => n.ToString())), "提示", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // This check runs after the confirmation. Page 255 would become 0xFF, the value that
            // means erase all, and Convert.ToByte would throw for anything larger.
            foreach (int n in pagesToErase)
                if (n == 0xFF) { Util.msg("页的编号不能是 0xFF, 0xFF代表全部页都擦除.", "提示", MessageBoxButton.OK); return; }
            string result = ma.eraseFlashPages(pagesToErase.Select(n => Convert.ToByte(n)).ToArray());
            if (result == "y") Util.msg("擦除成功", "提示", MessageBoxButton.OK);
            else
                if (ma.spChat.ReadTimedOut == false)
                Util.msg("擦除结果: " + Util.checkY(result), "提示", MessageBoxButton.OK);
        }
    }
}
