/*
 * A notice window placed 60 pixels right of and below the main window. Its button asks the main
 * window to remove read protection. On success it closes, refreshes the main window's protection
 * status and ID, and returns to the first page.
 */
using System.Windows;

namespace WelbeVel
{
    public partial class WinNotice : Window
    {
        public WinNotice(string msg, string btnMsg)
        {
            InitializeComponent();
            tbMsg.Text = msg;
            btn.Content = btnMsg;
            var mainWindow = (MainWindow)Application.Current.MainWindow;
            this.Owner = mainWindow;
            this.Top = mainWindow.Top + 60;
            this.Left = mainWindow.Left + 60;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {



        }

        private void unlock_btn_click(object sender, RoutedEventArgs e)
        {
            btn.Content = "请稍候, 3-5秒就行, ...";
            MainWindow mainWin = (MainWindow)Application.Current.MainWindow;
            // If removal fails, the window stays open and still shows the waiting text.
            bool res = mainWin.RemoveReadProtect();
            if (res)
            {
                this.Close();
                mainWin.ma.getReadProtectStatus();
                mainWin.ma.getCydebexMcuId();

                mainWin.Activate();
                mainWin.showFirstPage();
            }

        }
    }
}
