/*
 * Checks that ISP.LoadHexFile places each record's bytes at its address and ISP.LoadBinFile keeps
 * the file's bytes, both filling the rest with 0xFF up to a whole number of 512-byte blocks.
 */
using System.IO;
using System.Linq;
using DRARAVAN;
using Xunit;

namespace Tests
{
    public class FirmwareFileTests
    {
        [Fact]
        public void HexRecordsLieAtTheirAddressesPaddedTo512()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, ":03000000020010EB\r\n:0500100075810780FE70\r\n:00000001FF\r\n");

            byte[] image = ISP.LoadHexFile(file);

            // The data ends at 0x15, 21 bytes, which rounds up to one 512-byte block.
            Assert.Equal(512, image.Length);
            Assert.Equal(new byte[] { 0x02, 0x00, 0x10 }, image.Take(3));
            Assert.Equal(new byte[] { 0x75, 0x81, 0x07, 0x80, 0xFE }, image.Skip(0x10).Take(5));
            Assert.All(image.Skip(0x15), value => Assert.Equal(0xFF, value));
            File.Delete(file);
        }

        [Fact]
        public void BinIsPaddedWithFFToWhole512()
        {
            string file = Path.GetTempFileName();
            byte[] bin = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(file, bin);

            byte[] image = ISP.LoadBinFile(file);

            // 1000 bytes round up to 1024, two blocks, leaving 24 bytes of 0xFF after the file's
            // data.
            Assert.Equal(1024, image.Length);
            Assert.Equal(bin, image.Take(1000));
            Assert.All(image.Skip(1000), value => Assert.Equal(0xFF, value));
            File.Delete(file);
        }
    }
}
