/*
 * Reads and writes the project settings as YAML with SharpYaml. A missing file becomes serial
 * defaults, and a parse error becomes a message plus an empty CfgStruct. GetCfgStruct makes sure
 * the project file exists before loading it.
 */
using log4net;
using System;

using System.IO;
using System.Windows;
using System.Windows.Shell;

using SharpYaml.Serialization;

namespace WelbeVel
{
    public class CfgYamlFile
    {
        public string yamlFile = "";

        public CfgYamlFile(string aFile)
        {
            yamlFile = aFile;
        }

        public CfgStruct Load()
        {
            if (!File.Exists(yamlFile))
            {
                // A missing file yields 8 data bits, 1 stop bit and parity 2, while a failed parse
                // below falls back to plain CfgStruct defaults.
                CfgStruct cfg = new CfgStruct();
                cfg.SerialCfg.DataBits = 8;
                cfg.SerialCfg.StopBits = 1;
                cfg.SerialCfg.Parity = 2;
                return cfg;
            }

            Serializer ser = new Serializer();
            using (StreamReader sr = new StreamReader(yamlFile))
            {
                try
                {
                    var cfg = ser.Deserialize<CfgStruct>(sr, null);
                    return cfg;
                }
                catch (Exception e)
                {
                    Util.msg(e.ToString(), "提示");
                }
            }

            CfgStruct def = new CfgStruct();
            return def;
        }

        public void Save(CfgStruct cfg, bool showMsg = true)
        {
            // The version fields are stamped from SystemCfg on every save, whatever the loaded
            // file held.
            cfg.CfgFileVersion = SystemCfg.CfgFileVersion;
            cfg.SoftwareVersion = SystemCfg.Version;

            Serializer ser = new Serializer();
            var strYaml = ser.Serialize(cfg);
            File.WriteAllText(yamlFile, strYaml);

            if (showMsg == true)
            {
                System.Windows.MessageBox.Show("已保存: " + yamlFile);
            }
        }

        public void LoadAndSaveAsSystemCfg()
        {
            // Loads from the current file, then retargets this object to the project file and
            // saves there, copying the settings across.
            CfgStruct cfg = Load();

            this.yamlFile = SystemCfg.ProjectCfgFile;
            Save(cfg);
        }

        public static CfgStruct GetCfgStruct()
        {
            CfgYamlFile yaml = new CfgYamlFile(SystemCfg.ProjectCfgFile);
            if (!File.Exists(SystemCfg.ProjectCfgFile))
            {
                LogManager.GetLogger("CfgYamlFile").Info("no cfg file, write defaults to " + SystemCfg.ProjectCfgFile);
                // Load on the missing file returns the defaults, which become the new file.
                yaml.Save(yaml.Load(), showMsg: false);
            }

            return yaml.Load();
        }

        public static double SafeToDouble(string originalValue, int roundPlaces)
        {
            try
            {
                if (string.IsNullOrEmpty(originalValue))
                {
                    return 0;
                }
                // Values of 100 or more skip rounding; for example, "3.14159" with 2 gives 3.14.
                // Any parse or rounding exception, such as Math.Round rejecting more than 15
                // digits, returns 0.
                if (roundPlaces < 100)
                {
                    return Math.Round(double.Parse(originalValue), roundPlaces);
                }
                else
                {
                    return double.Parse(originalValue);
                }

            }
            catch
            {
                return 0;
            }
        }
    }
}
