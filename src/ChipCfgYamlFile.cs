/*
 * Loads a chip configuration from a YAML application resource and turns it into numbers. The YAML
 * is read into ChipCfgStructString, whose address fields are hex strings, and each one is
 * converted into the matching field of ChipCfgStructNumber. Save goes the other way only in part:
 * it serializes the numeric struct and writes it to the same path as a disk file. GetChipCfgStruct
 * picks the file from a product id string. The resource helpers list the keys of the assembly's
 * compiled ".g" resource set to test whether a path is packaged.
 */
using log4net;
using SharpYaml.Serialization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Windows;
using System.Windows.Resources;

namespace WelbeVel
{
    public class ChipCfgYamlFile
    {
        public ILog log = log4net.LogManager.GetLogger("ChipCfgYamlFile");

        /// <summary>
        /// The same string serves Load as a relative resource URI and Save as a file path on disk.
        /// </summary>
        public string yamlFile = "";

        public ChipCfgYamlFile(String aFile) //构造函数
        {
            this.yamlFile = aFile;
        }

        public ChipCfgStructNumber Load()
        {
            // The path is resolved as a relative pack URI against the application's resources, not
            // opened from disk.
            StreamResourceInfo streamInfo = Application.GetResourceStream(new System.Uri(this.yamlFile, UriKind.Relative));
            ChipCfgStructNumber cfgData = new ChipCfgStructNumber();
            Serializer serializer = new Serializer() { };
            using (var reader = new StreamReader(streamInfo.Stream))
            {
                try
                {
                    // Any failure in the YAML parse or in a hex conversion below jumps to the
                    // catch, so cfgData may come back only partly filled.
                    ChipCfgStructString cfgString = serializer.Deserialize<ChipCfgStructString>(reader);
                    // Each of the six region fields holds two values, indexed 0 and 1; elsewhere
                    // mainFlash[0] is used as a page base address.
                    foreach (int zo in new int[] { 0, 1 })
                    {
                        // Base 16 parsing accepts an optional "0x" prefix, so "0x20000000" and
                        // "20000000" both give 536870912. A null string gives 0.
                        cfgData.sram[zo] = Convert.ToUInt32(cfgString.sram[zo], 16);
                        cfgData.option[zo] = Convert.ToUInt32(cfgString.option[zo], 16);
                        cfgData.sysMemory[zo] = Convert.ToUInt32(cfgString.sysMemory[zo], 16);
                        cfgData.bootLoader[zo] = Convert.ToUInt32(cfgString.bootLoader[zo], 16);
                        cfgData.mainFlash[zo] = Convert.ToUInt32(cfgString.mainFlash[zo], 16);
                        cfgData.productionInfo[zo] = Convert.ToUInt32(cfgString.productionInfo[zo], 16);

                        // These scalar fields do not depend on zo, so each pass of the loop writes
                        // the same values again.
                        cfgData.flashObrOption = Convert.ToUInt32(cfgString.flashObrOption, 16);
                        cfgData.flashWrprOption = Convert.ToUInt32(cfgString.flashWrprOption, 16);
                        cfgData.flashObrRegister = Convert.ToUInt32(cfgString.flashObrRegister, 16);
                        cfgData.flashWrprRegister = Convert.ToUInt32(cfgString.flashWrprRegister, 16);

                        cfgData.zoneCount = cfgString.zoneCount;
                        cfgData.pageCount = cfgString.pageCount;

                        cfgData.flashSR = cfgString.flashSR;
                        // The register entry is copied over as a whole, and then its hex addr
                        // string is parsed into the numeric addrNum alongside it.
                        cfgData.flashSR.addrNum = Convert.ToUInt32(cfgString.flashSR.addr, 16);
                        cfgData.flashCR = cfgString.flashCR;
                        cfgData.flashCR.addrNum = Convert.ToUInt32(cfgString.flashCR.addr, 16);

                        cfgData.uuid_wafer_x_addr = Convert.ToUInt32(cfgString.uuid_wafer_x_addr, 16);
                        cfgData.uuid_wafer_y_addr = Convert.ToUInt32(cfgString.uuid_wafer_y_addr, 16);
                        cfgData.uuid_wafer_no_addr = Convert.ToUInt32(cfgString.uuid_wafer_no_addr, 16);
                        cfgData.uuid_lot_no_addr = Convert.ToUInt32(cfgString.uuid_lot_no_addr, 16);

                        cfgData.uuid_wafer_x_bytes = cfgString.uuid_wafer_x_bytes;
                        cfgData.uuid_wafer_y_bytes = cfgString.uuid_wafer_y_bytes;
                        cfgData.uuid_wafer_no_bytes = cfgString.uuid_wafer_no_bytes;
                        cfgData.uuid_lot_no_bytes = cfgString.uuid_lot_no_bytes;
                    }
                }
                catch (Exception ex)
                {
                    // The error is only shown to the user. The caller still receives cfgData and
                    // cannot tell that the load failed.
                    Util.msg(ex.ToString(), "提示", MessageBoxButton.OK);
                }
            }
            return cfgData;
        }

        public void Save(ChipCfgStructNumber cfg, bool showMsg = true)
        {
            var serializer = new Serializer();
            // The numeric struct is serialized, so the file holds numbers rather than the hex
            // strings that Load parses.
            var yml = serializer.Serialize(cfg);
            File.WriteAllText(this.yamlFile, yml);
            if (showMsg) MessageBox.Show("已保存: " + this.yamlFile);
        }

        public static ChipCfgStructNumber GetChipCfgStruct(String mcuProductIdStr)
        {
            // The file name is the lower-cased id, so "AB12" loads data\ab12.yml.
            ChipCfgYamlFile chipCfgYaml = new ChipCfgYamlFile(@"data\" + mcuProductIdStr.ToLower() + ".yml");
            return chipCfgYaml.Load();
        }

        /// <summary>
        /// Returns 0 for a null or empty string and for any parse or rounding exception.
        /// ("3.14159", 2) gives 3.14, ("2.5", 100) gives 2.5 unrounded, and ("abc", 2) gives 0.
        /// </summary>
        public static double SafeToDouble(string originalValue, int roundPlaces)
        {
            try
            {
                if (string.IsNullOrEmpty(originalValue)) { return 0; }
                // Any roundPlaces under 100 means round. Math.Round throws for digit counts below
                // 0 or above 15, and the catch turns that into 0.
                if (roundPlaces < 100) { return Math.Round(Double.Parse(originalValue), roundPlaces); }
                return Double.Parse(originalValue);
            }
            catch
            {
                // do nothing, now return zero.
            }
            return 0;
        }

        public bool ResourceExists(string resourcePath)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            return ResourceExists(assembly, resourcePath);
        }

        /* this method gets called by ResourceExists()
        */
        public bool ResourceExists(Assembly assembly, string resourcePath)
        {
            // Test if resource exists
            return this.GetResourcePaths(assembly).Contains(resourcePath);
        }

        /* this method gets called by ResourceExists() to retrieve the resource path
        */
        public IEnumerable<object> GetResourcePaths(Assembly assembly)
        {
            CultureInfo resourceCulture = Thread.CurrentThread.CurrentCulture;
            // WPF compiles an assembly's XAML and resource files into a resource set named
            // "<AssemblyName>.g", which this opens.
            string resourceName = assembly.GetName().Name + ".g";
            var resourceManager = new ResourceManager(resourceName, assembly);
            try
            {
                // tryParents falls back to the neutral culture when the current culture has no set
                // of its own.
                ResourceSet resourceSet = resourceManager.GetResourceSet(
                    resourceCulture,
                    createIfNotExists: true,
                    tryParents: true);

                foreach (System.Collections.DictionaryEntry entry in resourceSet)
                {
                    yield return entry.Key;
                }
            }
            finally
            {
                // Because this is an iterator, the finally runs only when enumeration ends or the
                // enumerator is disposed. That includes Contains stopping early on a match.
                resourceManager.ReleaseAllResources();
            }
        }
    }
}
