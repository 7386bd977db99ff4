/*
 * A help window that reads a page from the application directory, fills in placeholders and shows
 * it in a browser control, with every char above 127 written as a numeric HTML entity.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using log4net;

namespace WelbeVel
{
    public partial class WinHelp : Window
    {
        public ILog log = LogManager.GetLogger("WinHelp");
        public WinHelp(string htmFile)
        {
            InitializeComponent();
            navigateToHtmFile(htmFile);
        }

        private void navigateToHtmFile(string htmFile)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.Replace("\\", "/");
            var baseUrl = "file:///" + baseDir;

            var htmContent = File.ReadAllText(baseDir + htmFile, Encoding.GetEncoding("UTF-8"));
            htmContent = htmContent.Replace("BASE_DIR", baseUrl);
            htmContent = htmContent.Replace("{SystemVersion}", SystemCfg.Version);
            if (Path.GetExtension(htmFile).ToLower() == ".txt")
            {
                // A .txt page gets an HTML line break for each newline so that its lines stay
                // separate when it is shown as HTML.
                htmContent = htmContent.Replace("\n", "<br>");
            }

            wbr.NavigateToString(toExtendedASCII(htmContent));
        }

        private string toExtendedASCII(string htmlStr)
        {

            var res = "";
            foreach (var c in htmlStr.ToCharArray())
            {

                if (Convert.ToInt32(c) > 127)
                {
                    // Chars above 127 become decimal entities, e.g. a char with code 20013 ->
                    // "&#20013;".
                    res += "&#" + Convert.ToInt32(c) + ";";
                }
                else
                {
                    res += c;
                }

            }
            return res;
        }
    }
}
