/*
 * On exit, closes the serial chat object held by the main window's McuAction, but only when the
 * window, that object and its port all exist.
 */
using System.IO.Ports;
using System.Windows;
using System.Windows.Shell;
using System.Windows.Threading;

namespace WelbeVel
{
    public partial class App : Application
    {
        protected override void OnExit(ExitEventArgs e)
        {
            var mw = Application.Current.MainWindow as MainWindow;
            if (mw is null)
            {
                return;
            }
            if (mw.ma != null && (mw.ma.spChat != null && mw.ma.spChat.sPort != null))
            {
                mw.ma.spChat.Close();
            }
        }
    }
}
