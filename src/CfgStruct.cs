/*
 * Root of the YAML project file: serial settings plus version stamps that Save overwrites.
 */
namespace WelbeVel
{
    public class CfgStruct
    {
        public SerialInfo SerialCfg = new SerialInfo();
        public string SoftwareVersion = "";

        public string CfgFileVersion = "";
    }
}
