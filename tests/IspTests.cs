/*
 * Runs the shared ISP instance against an Stc8Chip reached through SerialPort's name table and
 * checks what the chip holds afterwards. Each run loads an IspConfig with an event recorder,
 * starts the task, waits for OnStatusChange and then for the status to fall back to idle, so runs
 * never overlap. COM3 gets this test's chip, COM4 opens with nothing behind it and COM99 has no
 * entry, which drives the failure cases.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using DRARAVAN;
using Stubs;
using Tool;
using Xunit;

namespace Tests
{
    public class IspTests
    {
        private readonly Stc8Chip chip = new Stc8Chip(0xF784, 24000000, 0xF0, new byte[] { 0xF7, 0x84, 0x12, 0x34, 0x56, 0x78, 0x9A });

        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with a fresh chip: erased
        /// flash, zero key and no options.
        /// </summary>
        public IspTests()
        {
            SerialPort.chips["COM3"] = chip;
        }

        /// <summary>
        /// Collects every callback; OnInfoChange may come from another thread than the test, so the
        /// text is guarded by a lock and read through info.
        /// </summary>
        private class RecordingEvents : Events
        {
            private readonly StringBuilder text = new StringBuilder();
            public readonly ManualResetEventSlim done = new ManualResetEventSlim();
            public int progress;
            public IspResult result;
            public FailReason reason;

            public string info
            {
                get
                {
                    lock (text)
                    {
                        return text.ToString();
                    }
                }
            }

            public void OnInfoChange(string info)
            {
                lock (text)
                {
                    text.Append(info);
                }
            }

            public void OnProgressChange(int progress)
            {
                this.progress = progress;
            }

            public void OnStatusChange(IspResult result, FailReason reason)
            {
                this.result = result;
                this.reason = reason;
                done.Set();
            }

            public bool WaitForInfo(string part, int timeout)
            {
                // Polls the collected text until it holds part, returning false if the timeout
                // passes first.
                return SpinWait.SpinUntil(() => info.Contains(part), timeout);
            }
        }

        private static IspConfig Target(string portName)
        {
            return new IspConfig { portName = portName, baudRate = 115200, targetMCU = McuType.STC8H8K64U, setEepromSize = 4 };
        }

        private static RecordingEvents Run(IspConfig config)
        {
            RecordingEvents events = new RecordingEvents();
            ISP.GetInstance().Load(config, events);
            ISP.GetInstance().Start();
            // Eight seconds bounds a whole run, so a missing callback fails the test instead of
            // hanging it.
            Assert.True(events.done.Wait(8000), "no OnStatusChange in time");
            // Detect-only and mismatch runs report before they close the port; let them close it.
            Assert.True(SpinWait.SpinUntil(() => ISP.GetInstance().status == Status.idle, 2000));
            Thread.Sleep(50);
            return events;
        }

        private static byte[] Bytes(int length, int seed)
        {
            Random random = new Random(seed);
            byte[] bytes = new byte[length];
            random.NextBytes(bytes);
            return bytes;
        }

        [Fact]
        public void DetectsTheChipOnly()
        {
            IspConfig config = Target("COM3");
            config.deceteMcuOnly = true;
            config.prefix = new byte[] { 0x7F, 0x12 };

            RecordingEvents events = Run(config);

            Assert.Equal(IspResult.success, events.result);
            Assert.Equal(FailReason.NULL, events.reason);
            // The chip reports its clock as a count of 24 MHz over the link speed; no flash or
            // option write may follow detection.
            Assert.Contains("24000000Hz", events.info);
            Assert.Contains("EEPROM size:4KB", events.info);
            Assert.All(chip.flash, value => Assert.Equal(0xFF, value));
            Assert.Null(chip.options);
        }

        [Fact]
        public void DownloadsKeyCodeEepromAndOptions()
        {
            IspConfig config = Target("COM3");
            byte[] key = Bytes(256, 1);
            byte[] code = Bytes(1000, 2);
            byte[] eeprom = Bytes(300, 3);
            config.key = key;
            config.code = code;
            config.eeprom = eeprom;
            config.eepromStartAddress = 0xF000;
            config.setEepromSize = 8;

            RecordingEvents events = Run(config);

            Assert.Equal(IspResult.success, events.result);
            Assert.Equal(100, events.progress);
            Assert.Contains("UID:F784123456789A", events.info);
            Assert.Equal(ToStringHelper.ToString(chip.uid, ToStringHelper.DispType.Hex, ""), ISP.GetInstance().UID);
            Assert.Equal(code, chip.flash.Take(1000));
            // The 1000 code bytes end inside the eighth 128-byte block, so the rest of that block,
            // up to 1024, must stay 0xFF.
            Assert.All(chip.flash.Skip(1000).Take(24), value => Assert.Equal(0xFF, value));
            Assert.Equal(eeprom, chip.flash.Skip(0xF000).Take(300));
            Assert.Equal(key, chip.key);
            Assert.Contains($"IRC parameter:0x{chip.options[33]:X2} 0x{chip.options[34]:X2}", events.info);
            // This is the formula the chip uses to turn the two trim bytes into a frequency; the
            // written values must land within 10 kHz of 32 MHz.
            int irc = 20000000 + chip.options[33] * 90000 + (chip.options[34] & 0x7F) * 20000;
            Assert.InRange(irc, 31990000, 32010000);
            // This option byte is the EEPROM start's high byte: 0xF0 reads as 4KB in the detect
            // test, so setEepromSize 8 gives 0xE000, 8 KB below the 64 KB end.
            Assert.Equal(0xE0, chip.options[44]);
            Assert.True(chip.running);
        }

        [Fact]
        public void QuickDownloadWritesNoOptions()
        {
            IspConfig config = Target("COM3");
            byte[] code = Bytes(512, 4);
            config.code = code;
            config.quickDownload = true;

            RecordingEvents events = Run(config);

            Assert.Equal(IspResult.success, events.result);
            Assert.Equal(code, chip.flash.Take(512));
            // No option frame reached the chip, yet the code was written and the chip was told to
            // run.
            Assert.Null(chip.options);
            Assert.True(chip.running);
        }

        [Fact]
        public void ReportsFailures()
        {
            // COM99 has no entry in SerialPort.chips, so opening it throws and the run fails with
            // openPortFailed.
            RecordingEvents events = Run(Target("COM99"));
            Assert.Equal(IspResult.failed, events.result);
            Assert.Equal(FailReason.openPortFailed, events.reason);

            IspConfig config = Target("COM3");
            config.code = Bytes(512, 5);
            // The chip reports type code 0xF784, which does not equal STC8H1K08's 0xF734.
            config.targetMCU = McuType.STC8H1K08;
            events = Run(config);
            Assert.Equal(FailReason.mcuTypeNotMatch, events.reason);
            Assert.True(events.WaitForInfo("MCU not match", 2000));

            config = Target("COM3");
            config.code = Bytes(512, 5);
            // The chip's start byte 0xF0 means 4KB, not the 8 expected.
            config.checkEepromSize = 8;
            events = Run(config);
            Assert.Equal(IspResult.failed, events.result);
            Assert.True(events.WaitForInfo("EEPROM size not match", 2000));

            config = Target("COM3");
            config.code = Bytes(512, 5);
            // The chip's link speed is 24 MHz / 4 / divisor; divisors 6 and 7 give 1000000 and
            // about 857143, both beyond its 3% tolerance around 921600, so later frames are
            // dropped, the run times out and the flash is never erased.
            config.baudRate = 921600;
            events = Run(config);
            Assert.Equal(IspResult.failed, events.result);
            Assert.Equal(FailReason.ispTimeOut, events.reason);
            Assert.All(chip.flash, value => Assert.Equal(0xFF, value));

            // COM4 opens but nothing answers, so the hint must appear after roughly two seconds of
            // waiting while the task stays in detecting, and no OnStatusChange is seen after
            // Dispose.
            config = Target("COM4");
            config.hint = "Power the chip off and on";
            events = new RecordingEvents();
            Stopwatch watch = Stopwatch.StartNew();
            ISP.GetInstance().Load(config, events);
            ISP.GetInstance().Start();
            Assert.True(events.WaitForInfo(config.hint, 4000));
            Assert.InRange(watch.ElapsedMilliseconds, 1800, 4000);
            Assert.Equal(Status.detecting, ISP.GetInstance().status);
            ISP.GetInstance().Dispose();
            Assert.False(events.done.IsSet);
        }
    }
}
