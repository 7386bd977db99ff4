/*
 * Shows and changes the read and write protection of the chip's main flash through the shared
 * McuAction object. The constructor reads the chip at once. ShowReadWriteProtectStatus fills in
 * the read-protection level and swaps which buttons and group boxes are visible. When the chip is
 * not read-protected, it rebuilds the zone grid through showZonesAndPages, which ends by calling
 * refreshWriteProtectStatus to mark each zone from ma.writeProtectedZones. Clicks on the target
 * buttons only change targetWriteProtectBoolList; applying them clears all write protection, then
 * a worker thread waits for the reset, re-enters boot mode, locks the chosen zones and refreshes
 * the grid through the Dispatcher.
 */
namespace WelbeVel {
    using log4net;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// Interaction logic for PageProtect.xaml
    /// </summary>
    public partial class PageProtect : Page {
        public ILog log = LogManager.GetLogger("PageProtect");

        /// <summary>
        /// Set once in the constructor; every chip command and every chip setting used here (zone
        /// count, page count, flash base address) goes through it.
        /// </summary>
        private McuAction ma;

        // 这俩只用于显示。实际操作的按钮，只有 targetWriteProtectBoolList 中为 true 的那些 targetBtn。
        private readonly List<Button> curWriteProtectBtnList = new List<Button>();
        /// <summary>
        /// Both button lists are indexed by zone number: the current-state buttons sit in grid
        /// column 0 and are disabled, while the target buttons in column 1 are clickable.
        /// refreshWriteProtectStatus swaps entries in place.
        /// </summary>
        private readonly List<Button> targetWriteProtectBtnList = new List<Button>();

        /// <summary>
        /// The wanted protection per zone, indexed by zone number and parallel to
        /// targetWriteProtectBtnList. refreshWriteProtectStatus loads the chip's state into it,
        /// clicks flip single entries, and btnApplyWriteProtect_click turns the true entries into
        /// zone numbers.
        /// </summary>
        private readonly List<bool> targetWriteProtectBoolList = new List<bool>();

        internal PageProtect(McuAction _ma) {
            this.InitializeComponent();
            ma = _ma;

            // The chip is queried during construction, so creating the page already costs a round
            // trip through ma.
            this.ShowReadWriteProtectStatus();

            readProtectGroupBox.Header = new Label {
                Content = "主闪存读保护",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
            };

            writeProtectGroupBox.Header = new Label {
                Content = "主闪存写保护",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
            };
        }

        /// <summary>
        /// Checks that the reply starts and ends with ma.ack and strips those two characters, so
        /// ack+"ab"+ack gives "ab"; on a mismatch it shows the reply and returns an empty string.
        /// </summary>
        private string removeHeadTail(string s) {
            if ((s[0] != ma.ack) || s[s.Length - 1] != ma.ack) {
                Util.msg("结果首尾不对: " + s, "提示", MessageBoxButton.OK);
                return "";
            }
            return s.Substring(1, s.Length - 2);
        }

        /// <summary>
        /// 按区显示写保护状态，每区给出页号范围和地址范围。
        /// 读保护状态下，所有 flash memory 整体存储内容被保护而不可读，故没必要显示页面信息。
        /// </summary>
        private void showZonesAndPages() {
            // Returning here leaves any earlier grid content in place and also keeps the division
            // below from dividing by zero.
            if (ma.chipCfg.zoneCount == 0) {
                return;
            }

            // Tracked buttons are removed from the grid before their lists are cleared, because
            // the lists are the only references to them.
            foreach (var i in this.curWriteProtectBtnList) {
                ZonePageGrid.Children.Remove(i);
            }

            this.curWriteProtectBtnList.Clear();
            foreach (var i in this.targetWriteProtectBtnList) {
                ZonePageGrid.Children.Remove(i);
            }
            this.targetWriteProtectBtnList.Clear();
            targetWriteProtectBoolList.Clear();
            // The untracked zone rectangles, text blocks and bottom spacer of an earlier run are
            // removed by their row; only the header in row 0 stays.
            foreach (var c in ZonePageGrid.Children.OfType<UIElement>().Where(c => Grid.GetRow(c) > 0).ToList()) {
                ZonePageGrid.Children.Remove(c);
            }

            // Row definition 0 holds the header; every other row is rebuilt below.
            while (ZonePageGrid.RowDefinitions.Count > 1) {
                ZonePageGrid.RowDefinitions.RemoveAt(1);
            }

            // Integer division: with 64 pages and 16 zones each zone gets 4 pages, and any
            // remainder pages fall into no zone's text.
            var pagesPerZone = ma.chipCfg.pageCount / ma.chipCfg.zoneCount;

            for (int zone = 0; zone < ma.chipCfg.zoneCount; zone++) {
                // Zone rows start at row 1 because row 0 is the header, so zone N always lives in
                // row N+1.
                ZonePageGrid.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(30) });

                // Both icons start unlocked; refreshWriteProtectStatus at the end replaces them
                // with the chip's real state.
                var imgCurWp = new Image {
                    Source = new BitmapImage(new Uri("pack://application:,,/rsc/icon/unlock_16x.png")),
                    Height = 16,
                    Margin = new Thickness(0, -6, 0, 0),
                };
                var curBtn = new Button {
                    Content = imgCurWp,
                    Background = null,
                    BorderThickness = new Thickness(0),
                    IsEnabled = false,
                };
                Grid.SetRow(curBtn, zone + 1);
                Grid.SetColumn(curBtn, 0);
                ZonePageGrid.Children.Add(curBtn);
                this.curWriteProtectBtnList.Add(curBtn);

                var rect = new System.Windows.Shapes.Rectangle {
                    Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f8f8f8"))
                };
                Grid.SetRow(rect, zone + 1);
                Grid.SetColumn(rect, 2);
                ZonePageGrid.Children.Add(rect);

                var imgTargetWp = new Image {
                    Source = new BitmapImage(new Uri("pack://application:,,/rsc/icon/unlock_16x.png")),
                    Height = 16,
                    Margin = new Thickness(0, 2, 0, 0),
                };
                // The zone number is stored in the button name so the shared click handler can
                // recover it after buttons are swapped.
                var targetBtn = new Button {
                    Content = imgTargetWp,
                    Name = string.Format("targetBtn{0}", zone),
                    Background = null,
                    BorderThickness = new Thickness(0),
                };
                targetBtn.Click += targetWriteProtectBtn_click;
                Grid.SetRow(targetBtn, zone + 1);
                Grid.SetColumn(targetBtn, 1);
                ZonePageGrid.Children.Add(targetBtn);
                this.targetWriteProtectBtnList.Add(targetBtn);
                // Starts false so the bool list stays the same length as the button list before
                // the chip state is loaded.
                targetWriteProtectBoolList.Add(false);

                // Each page is counted as 1024 bytes here. For example, with a base of 0x08000000,
                // 4 pages per zone and zone 1, begin is 0x08001000 and end is 0x08002000.
                uint begin = (uint)(ma.chipCfg.mainFlash[0] + zone * pagesPerZone * 1024);
                uint end = (uint)(ma.chipCfg.mainFlash[0] + (zone + 1) * pagesPerZone * 1024);
                var b = Util.uint2X9(begin, true);
                // The shown range is inclusive, so the last address is end - 1, which is
                // 0x08001FFF in the example above.
                var e = Util.uint2X9(end - 1, true);

                // With 4 pages per zone, zone 1 is labelled pages 4~7 followed by its address
                // range.
                var zoneText = new TextBlock {
                    Text = $"区{zone}(页{zone * pagesPerZone}~{(zone + 1) * pagesPerZone - 1})" + ": " + b + " ~ " + e,
                    Margin = new Thickness(0, 2, 0, 0),
                    Height = 25,
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f8f8f8"))
                };
                Grid.SetRow(zoneText, zone + 1);
                Grid.SetColumn(zoneText, 2);
                ZonePageGrid.Children.Add(zoneText);
            }

            // One extra 10-pixel row after the last zone holds a rectangle spanning all four
            // columns as a bottom border.
            ZonePageGrid.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(10) });
            var bottomrect = new System.Windows.Shapes.Rectangle {
                Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("AntiqueWhite")),
                Margin = new Thickness(0, 5, 0, 0)
            };
            Grid.SetRow(bottomrect, ma.chipCfg.zoneCount + 1);
            Grid.SetColumn(bottomrect, 0);
            Grid.SetColumnSpan(bottomrect, 4);
            ZonePageGrid.Children.Add(bottomrect);

            // Overwrites the unlocked placeholder icons and resets the bool list from the chip's
            // write-protect state.
            this.refreshWriteProtectStatus();
        }

        /// <summary>
        ///  你在 zonePageGrid 子控件中画的按钮可以来回换，但 Click Event 并不随图片来回交换而消失，故单独创建事件处理函数
        /// </summary>
        private void targetWriteProtectBtn_click(object sender, RoutedEventArgs e) {
            // Any sender that is not a Button is ignored.
            var btn = sender as Button;
            if (btn == null) {
                return;
            }

            // Skips the 9-character prefix "targetBtn", so "targetBtn12" gives zone 12.
            int zone = Convert.ToInt32(btn.Name.Substring(9));
            // Only the wanted state changes here; nothing is sent to the chip until the apply
            // button is pressed.
            targetWriteProtectBoolList[zone] = !targetWriteProtectBoolList[zone];
            if (targetWriteProtectBoolList[zone]) {
                btn.Content = new Image {
                    Source = new BitmapImage(new Uri("pack://application:,,/rsc/icon/lock_16x.png")),
                    Height = 16,
                    Margin = new Thickness(0, 2, 0, 0),
                };
            }
            else {
                btn.Content = new Image {
                    Source = new BitmapImage(new Uri("pack://application:,,/rsc/icon/unlock_16x.png")),
                    Height = 16,
                    Margin = new Thickness(0, 2, 0, 0),
                };
            }
        }

        /// <summary>
        /// Maps the reply to a level text: a timeout or a negative value shows "?", 0 and 1 get
        /// their own text, and any other value shows level 2. The same value is returned.
        /// </summary>
        private int ShowReadWriteProtectStatus() {
            var rst = ma.getReadProtectStatus();

            if (ma.spChat.ReadTimedOut || rst < 0) {
                tbReadProtectStatus.Text = "?";
            }
            else if (rst == 0) {
                tbReadProtectStatus.Text = "0级 - 未保护";
            }
            else if (rst == 1) {
                tbReadProtectStatus.Text = "1级 - 普通保护";
            }
            else {
                tbReadProtectStatus.Text = "2级 - 强保护";
            }

            // Visibility follows ma.inReadProtect rather than rst. While read-protected, the
            // write-protect group is hidden and the zone grid is not rebuilt, since flash contents
            // cannot be read.
            if (ma.inReadProtect) {
                btnEnableReadProtect.Visibility = System.Windows.Visibility.Hidden;
                btnRemoveReadProtect.Visibility = System.Windows.Visibility.Visible;
                writeProtectGroupBox.Visibility = System.Windows.Visibility.Hidden;
                noticeGroupBox.Visibility = System.Windows.Visibility.Visible;
            }
            else {
                btnEnableReadProtect.Visibility = System.Windows.Visibility.Visible;
                btnRemoveReadProtect.Visibility = System.Windows.Visibility.Hidden;
                writeProtectGroupBox.Visibility = System.Windows.Visibility.Visible;
                noticeGroupBox.Visibility = System.Windows.Visibility.Hidden;

                // Called for its effect on ma; its return value is not used.
                ma.getCydebexMcuId();
                this.showZonesAndPages();
            }

            // The menu is shown and this page's entry marked on every path, including after a
            // failed status read.
            var mw = (MainWindow)Application.Current.MainWindow;
            mw.HideShowMenu(true);
            mw.markClickedMenu(mw.readWriteProtectMenu);

            return rst;
        }

        /// <summary>
        /// 激活读保护: 不用重开电源。
        /// 激活读保护后，用户就没能力对 Flash 进行通信了。
        /// 只能 WelbeVel 在显示区给出提示语，下一次用户手动擦除芯片后，恢复正常状态。
        /// 
        /// 解除读保护: 需重开电源。
        /// </summary>
        private void btnEnableReadProtect_click(object sender, RoutedEventArgs e) {
            // Any answer other than Yes cancels before anything is sent.
            if (Util.msg("激活读保护后，后续解除读保护时，会\n\n" + "    擦除 所有 主闪存 及 选项字区。\n\n你确定要激活读保护吗?", "警告",
                         MessageBoxButton.YesNo) != MessageBoxResult.Yes) {
                return;
            }

            // A timeout returns silently. Only a "yy" reply counts as success, after which the chip
            // resets, so boot mode is re-entered after ResetWaitSeconds before the status is reread.
            var cmdResult = ma.readoutProtect();
            if (ma.spChat.ReadTimedOut) {
                return;
            }

            if (cmdResult == "yy") {
                // This wait and the boot-mode retry run on the UI thread, so the window does not
                // respond for ResetWaitSeconds.
                Thread.Sleep(SystemCfg.ResetWaitSeconds * 1000);
                if (ma.enterBootMode()) {
                    this.ShowReadWriteProtectStatus();
                }
                else {
                    Util.msg("下发命令 0x82 成功, 收到yy. 但没能进入模式，原因暂不确定。", "提示", MessageBoxButton.OK);
                }
            }
            else {
                Util.msg("下发命令 0x82 失败, 应收到yy, 但实际收到：0x " + Util.str2HexStr(cmdResult), "提示", MessageBoxButton.OK);
            }
        }

        private void btnRemoveReadProtect_click(object sender, RoutedEventArgs e) {
            if (Util.msg("解除读保护时，会\n\n" + "    擦除 所有 主闪存 及 选项字区。\n\n你确定要解除读保护吗?", "警告",
                         MessageBoxButton.YesNo) != MessageBoxResult.Yes) {
                return;
            }

            // The removal waits through two resets, so it runs on a worker thread; the status bar
            // duration of 2 * ResetWaitSeconds matches those two waits.
            var td = new Thread(this.ThreadedRemoveReadProtect);
            td.Start();

            var mw = (MainWindow)Application.Current.MainWindow;
            mw.tbTaskName.Text = "解除读保护";
            mw.statusBarShowDuration(2 * SystemCfg.ResetWaitSeconds, mw.tbTaskName.Text);
        }

        /// <summary>
        /// 解除读保护过程:
        ///     1. 发送 readoutUnprotect, 收到 yy
        ///     2. 等待 resetWaitSeconds
        ///     3. 发送 enterBootMode
        ///     4. 发送 readoutUnprotect, 收到 yy
        ///     5. 等待 resetWaitSeconds
        ///     6. 发送 enterBootMode
        ///     这样后，芯片的读保护才 evaluated to level 0，才能对其进行编程。
        /// </summary>
        private void ThreadedRemoveReadProtect() {
            // Each step runs only if the one before it succeeded. Every failure, whether a
            // timeout, a reply other than "yy" or a failed boot-mode entry, shows its own message
            // and stops the sequence.
            var cmdResult = ma.readoutUnprotect();
            if (ma.spChat.ReadTimedOut) {
                Util.msg("第一次下发命令 0x92 超时", "提示", MessageBoxButton.OK);
                return;
            }

            if (cmdResult == "yy") {
                Thread.Sleep(SystemCfg.ResetWaitSeconds * 1000);
                if (ma.enterBootMode()) {
                    var cmdResult2 = ma.readoutUnprotect();
                    if (ma.spChat.ReadTimedOut) {
                        Util.msg("第二次下发命令 0x92 超时", "提示", MessageBoxButton.OK);
                        return;
                    }

                    if (cmdResult2 == "yy") {
                        Thread.Sleep(SystemCfg.ResetWaitSeconds * 1000);
                        if (ma.enterBootMode()) {
                            // The final status refresh touches page controls, so it is marshalled
                            // back to the UI thread.
                            Application.Current.Dispatcher.Invoke(() => {
                                this.ShowReadWriteProtectStatus();
                            });
                        }
                        else {
                            Util.msg("第二次重启后，未能进自举模式。等待时间不够?", "提示", MessageBoxButton.OK);
                        }
                    }
                    else {
                        Util.msg("第二次下发命令 0x92 失败, 应收到 yy, 但实际收到：0x " + Util.str2HexStr(cmdResult2), "提示",
                                 MessageBoxButton.OK);
                    }
                }
                else {
                    Util.msg("第一次重启后，进自举模式失败，等待时间不够?", "提示", MessageBoxButton.OK);
                }
            }
            else {
                Util.msg("第一次下发命令 0x92 失败, 应收到 yy, 但实际收到：0x " + Util.str2HexStr(cmdResult), "提示",
                         MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Indexes the lists by zone, so it needs showZonesAndPages to have filled them with
        /// zoneCount entries first. For each zone it replaces both buttons with new ones showing a
        /// lock or unlock icon, and sets the wanted state equal to the current one.
        /// </summary>
        private void refreshWriteProtectStatus() {
            // Called before ma.writeProtectedZones is read in the loop below.
            ma.getWriteProtectZones();

            for (int zone = 0; zone < ma.chipCfg.zoneCount; zone++) {
                if (ma.writeProtectedZones.Contains(zone)) {
                    targetWriteProtectBoolList[zone] = true;

                    // The old button leaves the grid before its replacement takes the same list
                    // index, row and column.
                    ZonePageGrid.Children.Remove(this.curWriteProtectBtnList[zone]);
                    var curBtn = new Button {
                        Background = null,
                        BorderThickness = new Thickness(0),
                        IsEnabled = false,
                        Content = new Image {
                            Source = new BitmapImage(new Uri("pack://application:,,/rsc/icon/lock_16x.png")),
                            Height = 16,
                            Margin = new Thickness(0, -6, 0, 0),
                        },
                    };
                    this.curWriteProtectBtnList[zone] = curBtn;
                    Grid.SetRow(curBtn, zone + 1);
                    Grid.SetColumn(curBtn, 0);
                    ZonePageGrid.Children.Add(curBtn);

                    ZonePageGrid.Children.Remove(this.targetWriteProtectBtnList[zone]);
                    // The replacement target button gets the same name pattern and click handler
                    // again, so zone parsing and toggling keep working after the swap.
                    var targetBtn = new Button {
                        Name = string.Format("targetBtn{0}", zone),
                        Background = null,
                        Width = 32,
                        BorderThickness = new Thickness(0),
                        Content = new Image {
                            Source = new BitmapImage(new Uri("pack://application:,,/rsc/icon/lock_16x.png")),
                            Height = 16,
                            Margin = new Thickness(0, -6, 0, 0),
                        },
                    };
                    targetBtn.Click += targetWriteProtectBtn_click;
                    this.targetWriteProtectBtnList[zone] = targetBtn;
                    Grid.SetRow(targetBtn, zone + 1);
                    Grid.SetColumn(targetBtn, 1);
                    ZonePageGrid.Children.Add(targetBtn);
                }
                else {
                    targetWriteProtectBoolList[zone] = false;

                    ZonePageGrid.Children.Remove(this.curWriteProtectBtnList[zone]);
                    var curBtn = new Button {
                        Background = null,
                        IsEnabled = false,
                        BorderThickness = new Thickness(0),
                        Content = new Image {
                            Source = new BitmapImage(new Uri("pack://application:,,/rsc/icon/unlock_16x.png")),
                            Height = 16,
                            Margin = new Thickness(0, -6, 0, 0),
                        },
                    };
                    this.curWriteProtectBtnList[zone] = curBtn;
                    Grid.SetRow(curBtn, zone + 1);
                    Grid.SetColumn(curBtn, 0);
                    ZonePageGrid.Children.Add(curBtn);

                    ZonePageGrid.Children.Remove(this.targetWriteProtectBtnList[zone]);
                    var targetBtn = new Button {
                        Name = string.Format("targetBtn{0}", zone),
                        Background = null,
                        Width = 32,
                        BorderThickness = new Thickness(0),
                        Content = new Image {
                            Source = new BitmapImage(new Uri("pack://application:,,/rsc/icon/unlock_16x.png")),
                            Height = 16,
                            Margin = new Thickness(0, -6, 0, 0),
                        },
                    };
                    targetBtn.Click += targetWriteProtectBtn_click;
                    this.targetWriteProtectBtnList[zone] = targetBtn;
                    Grid.SetRow(targetBtn, zone + 1);
                    Grid.SetColumn(targetBtn, 1);
                    ZonePageGrid.Children.Add(targetBtn);
                }
            }
        }

        /// <summary>
        /// Runs after WriteUnprotectAll has succeeded. It waits for the reset and returns silently
        /// if boot mode cannot be re-entered. With no zones to lock it only refreshes; otherwise it
        /// sends writeProtect, which counts only a single "y" as success, then waits, re-enters
        /// boot mode and refreshes.
        /// </summary>
        private void ThreadedSwitchWriteProtect(List<byte> zones) {
            Thread.Sleep(SystemCfg.ResetWaitSeconds * 1000);
            if (!ma.enterBootMode()) {
                return;
            }

            if (zones.Count == 0) {
                // Grid controls belong to the UI thread, so every refresh from this worker goes
                // through Dispatcher.Invoke.
                Application.Current.Dispatcher.Invoke(() => {
                    this.refreshWriteProtectStatus();
                });
                return;
            }

            Application.Current.Dispatcher.Invoke(() => {
                var mw = (MainWindow)Application.Current.MainWindow;
                mw.tbTaskName.Text = "切换到目标状态";
                mw.statusBarShowDuration(SystemCfg.ResetWaitSeconds, mw.tbTaskName.Text);
            });

            var rst = ma.writeProtect(zones.ToArray());
            if (rst == "y") {
                Thread.Sleep(SystemCfg.ResetWaitSeconds * 1000);
                if (ma.enterBootMode()) {
                    Application.Current.Dispatcher.Invoke(() => {
                        this.refreshWriteProtectStatus();
                    });
                }
            }
            else {
                Util.msg("下发激活写保护命令失败: 0x " + Util.str2HexStr(rst), "提示", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Sets every wanted state to locked and changes the Source of each target button's
        /// existing Image instead of replacing the content; the cast assumes Content is an Image.
        /// </summary>
        private void btnSelectAllZone_click(object sender, RoutedEventArgs e) {
            for (int i = 0; i < this.targetWriteProtectBoolList.Count; ++i) {
                targetWriteProtectBoolList[i] = true;
            }

            foreach (var i in this.targetWriteProtectBtnList) {
                var img = (Image)i.Content;
                img.Source = new BitmapImage(new Uri("pack://application:,,/rsc/icon/lock_16x.png"));
            }
        }

        /// <summary>
        /// Sets every wanted state to unlocked and changes each target button's icon in place, like
        /// the select-all handler.
        /// </summary>
        private void btnUnselectAllZone_click(object sender, RoutedEventArgs e) {
            for (int i = 0; i < this.targetWriteProtectBoolList.Count; ++i) {
                targetWriteProtectBoolList[i] = false;
            }

            foreach (var i in this.targetWriteProtectBtnList) {
                var img = (Image)i.Content;
                img.Source = new BitmapImage(new Uri("pack://application:,,/rsc/icon/unlock_16x.png"));
            }
        }

        /// <summary>
        /// Builds the zone numbers to lock from the bool list, so [true, false, true] gives [0, 2].
        /// All write protection is removed first and the chosen zones are then locked again, even
        /// zones whose state did not change.
        /// </summary>
        private void btnApplyWriteProtect_click(object sender, RoutedEventArgs e) {
            var lockZones = new List<byte>();
            int zone = 0;
            foreach (var i in this.targetWriteProtectBoolList) {
                if (i) {
                    lockZones.Add((byte)zone);
                }
                zone++;
            }

            var mw = (MainWindow)Application.Current.MainWindow;
            mw.tbTaskName.Text = "移除全部写保护";
            // Sent on the UI thread; only the reply "yy" lets the relock thread start.
            var rst = ma.WriteUnprotectAll();
            if (rst == "yy") {
                mw.statusBarShowDuration(SystemCfg.ResetWaitSeconds * 0.5, "");

                // lockZones is complete before the thread starts and is not changed afterwards, so
                // the lambda sees the final list.
                var switchThread = new Thread(() => {
                    ThreadedSwitchWriteProtect(lockZones);
                });
                switchThread.Start();
            }
            else {
                Util.msg("下发移除所有写保护命令失败: 0x " + Util.str2HexStr(rst), "提示", MessageBoxButton.OK);
            }
        }
    }
}
