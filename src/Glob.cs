using System.Collections.Generic;
using System.IO;

namespace WelbeVel
{
    public class Glob
    {
        /// <summary>
        /// Lists the full paths of files under the relative folder data\ whose names match the
        /// search pattern.
        /// </summary>
        public static List<string> GlobFiles(string s)
        {
            List<string> ret = new List<string>();
            var directory = new DirectoryInfo(@"data\");
            foreach (var file in directory.GetFiles(s))
            {
                ret.Add(file.FullName);
            }
            return ret;
        }
    }
}
