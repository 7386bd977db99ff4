/*
 * A progress window whose title is replaced only when a non-empty title is passed.
 */
using System;
using System.Windows;

namespace WelbeVel
{
    public partial class WinProgressBar : Window
    {
        public WinProgressBar(string title = "")
        {
            InitializeComponent();
            if (title != "")
            {
                this.Title = title;
            }
        }

        private void Window_Loaded(object sender, EventArgs e)
        {



        }
    }
}
