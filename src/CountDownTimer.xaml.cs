/*
 * Shows a small owned window with a message and a once-a-second countdown, then closes it,
 * reactivates the main window and runs the given action. The constructor stores the inputs and
 * positions the window. Page_Loaded fills the text and starts Countdown, whose timer tick does the
 * ending.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace WelbeVel
{
    /// <summary>
    /// CountDownTimer.xaml 的交互逻辑
    /// </summary>
    public partial class CountDownTimer : Window
    {
        private string msg;
        private int countDownSeconds;
        Action func = null;

        public CountDownTimer(string _msg, int _countDownSeconds, Action _func)
        {
            InitializeComponent();
            msg = _msg;
            func = _func;
            countDownSeconds = _countDownSeconds;
            // The cast requires the application's main window to be a MainWindow. The dialog opens
            // 60 pixels right and down from it.
            MainWindow mw = (MainWindow)Application.Current.MainWindow;
            this.Owner = mw;
            this.Top = mw.Top + 60;
            this.Left = mw.Left + 60;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            tbMsg.Text = msg;
            Countdown(countDownSeconds, TimeSpan.FromSeconds(1), cur => {
                btnCountDown.Content = cur.ToString();
            });
        }

        private void Countdown(int count, TimeSpan interval, Action<int> ts)
        {
            var dt = new DispatcherTimer();
            dt.Interval = interval;

            dt.Tick += (_,a) =>
            {
                // The check comes before the decrement, so zero is displayed for a full tick. With
                // 3 the button shows 3, 2, 1, 0, and func runs on the fourth tick.
                if (count-- == 0)
                {
                    dt.Stop();
                    Close();
                    var mainWin = (MainWindow)Application.Current.MainWindow;

                    mainWin.Activate();
                    func();
                    return;
                }
                ts(count);
            };
            // The first value is shown right away rather than after the first interval.
            ts(count);
            dt.Start();
        }
    }
}
