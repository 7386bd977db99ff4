/*
 * Static settings shared by the program: version strings, config and export paths under the
 * application directory, and serial timing values, including 64 bytes per read or write command,
 * the reset wait, and the polling interval.
 */
using System;

namespace WelbeVel
{
    /// <summary>
    /// 一次命令读写64字节
    /// </summary>
    class SystemCfg
    {
        public static string Version = "1.0.2";
        public static string CfgFileVersion = "0.1";
        public static string ProjectCfgFile = AppDomain.CurrentDomain.BaseDirectory + "welbeVelCfg.yml";
        public static string SampleExportFile = @"flash.hex";
        public static string DialogInitDir =   AppDomain.CurrentDomain.BaseDirectory + @"exported";
        public static int BytesPerCmd = 64;
        public static int ResetWaitSeconds = 1;
        public static bool DevMode = false;
        /// <summary>
        /// 等待串口数据时每次轮询间隔的毫秒数
        /// </summary>
        public static int SleepMilliSecondsBetweenRead = 2;

    }
}
