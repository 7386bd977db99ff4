/*
 * Adds the log4net logger named MainWindow that the window's project-file handlers write to.
 */
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;

namespace WelbeVel
{
    public partial class MainWindow : Window
    {
        public log4net.ILog log = log4net.LogManager.GetLogger("MainWindow");
    }
}
