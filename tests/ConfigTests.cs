/*
 * Checks Config round trips: items added in code are saved to a file and read back, a later
 * AddOrModify of the same key replaces its value, parsed text naming one key twice keeps the
 * first, and a deleted key reads as an empty string.
 */
using System.IO;
using Tool;
using Xunit;

namespace Tests
{
    public class ConfigTests
    {
        [Fact]
        public void SavedItemsReadBackAndFirstDuplicateWins()
        {
            Config config = new Config();
            config.AddOrModify("port", "COM3");
            config.AddOrModify("baudRate", "9600");
            // The second call for baudRate must replace 9600, since 115200 is what reads back from
            // the file.
            config.AddOrModify("baudRate", "115200");
            string file = Path.GetTempFileName();
            config.Save(file);

            Config read = new Config(File.ReadAllText(file));
            Assert.Equal("COM3", read.GetConfig("port"));
            Assert.Equal("115200", read.GetConfig("baudRate"));

            Config duplicated = new Config("<port> = <COM3>;\r\n<port> = <COM4>;\r\n");
            Assert.Equal("COM3", duplicated.GetConfig("port"));
            File.Delete(file);
        }

        [Fact]
        public void DeletedOrMissingKeyGivesEmpty()
        {
            Config config = new Config("<port> = <COM3>;");
            Assert.True(config.Contains("port"));
            config.Delete("port");
            Assert.False(config.Contains("port"));
            Assert.Equal("", config.GetConfig("port"));
        }
    }
}
