using System;
using System.IO;
using System.Threading;
using DRARAVAN;
using Tool;

namespace Example
{
    /// <summary>
    /// Flashes a chip with the settings of a file
    /// </summary>
    public class Program : Events
    {
        private readonly ManualResetEventSlim done = new ManualResetEventSlim();
        private IspResult result;
        private FailReason reason;
        private int progress;

        /// <summary>
        /// Flash with the settings file given, or write a default one when it is missing
        /// </summary>
        /// <param name="args">the settings file</param>
        /// <returns>0 on success</returns>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: Example.exe <settings file>");
                return 1;
            }
            if (!File.Exists(args[0]))
            {
                Config defaults = new Config();
                defaults.AddOrModify("port", "COM3");
                defaults.AddOrModify("firmware", "firmware.hex");
                defaults.AddOrModify("mcu", "STC8H8K64U");
                defaults.AddOrModify("baudRate", "115200");
                defaults.AddOrModify("quickDownload", "False");
                defaults.AddOrModify("detectOnly", "False");
                defaults.AddOrModify("eepromSize", "4");
                defaults.Save(args[0]);
                Console.WriteLine("Wrote default settings to " + Path.GetFullPath(args[0]) + ", edit them and run again.");
                return 1;
            }

            Config settings = new Config(File.ReadAllText(args[0]));
            IspConfig config = new IspConfig
            {
                portName = settings.GetConfig("port"),
                baudRate = int.Parse(settings.GetConfig("baudRate")),
                quickDownload = bool.Parse(settings.GetConfig("quickDownload")),
                deceteMcuOnly = bool.Parse(settings.GetConfig("detectOnly")),
                targetMCU = (McuType)Enum.Parse(typeof(McuType), settings.GetConfig("mcu")),
                setEepromSize = int.Parse(settings.GetConfig("eepromSize")),
                hint = "No answer yet: power the chip off and on.\r\n"
            };
            if (!config.deceteMcuOnly)
            {
                // The firmware name is taken relative to the settings file.
                string firmware = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0])), settings.GetConfig("firmware"));
                config.code = firmware.EndsWith(".hex", StringComparison.OrdinalIgnoreCase) ? ISP.LoadHexFile(firmware) : ISP.LoadBinFile(firmware);
            }

            Program program = new Program();
            ISP.GetInstance().Load(config, program);
            ISP.GetInstance().Start();
            program.done.Wait();
            Console.WriteLine();
            Console.WriteLine("Result: " + program.result + (program.result == IspResult.success ? "" : " (" + program.reason + ")"));
            return program.result == IspResult.success ? 0 : 1;
        }

        /// <summary>
        /// Print the information as it comes
        /// </summary>
        public void OnInfoChange(string info)
        {
            Console.Write(info);
        }

        /// <summary>
        /// Print the progress when it changes
        /// </summary>
        public void OnProgressChange(int progress)
        {
            if (progress != this.progress)
            {
                this.progress = progress;
                Console.WriteLine("Progress: " + progress + "%");
            }
        }

        /// <summary>
        /// Keep the result and let Main go on
        /// </summary>
        public void OnStatusChange(IspResult result, FailReason reason)
        {
            this.result = result;
            this.reason = reason;
            done.Set();
        }
    }
}
