/*
 * Programs a microcontroller over a serial port through one shared instance. Load splits the key,
 * code and EEPROM images into addressed write packets. Start opens the port and keeps sending 0x7F
 * until the chip answers, and every later step is driven by its replies. serialPort_DataReceived
 * gathers bytes into frames and passes complete ones to decode, which reports through Events and
 * sends the next command with Send_CMD. The full path trims the internal oscillator toward 32 MHz,
 * sets the download baud rate, unlocks, erases, writes key then code packets, writes option bytes
 * and runs the program; quickDownload skips the trimming and option steps. A re-armed timeout and
 * every failure end in Dispose.
 */
using CustomView;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Tool;

namespace DRARAVAN
{
    /// <summary>
    /// The implementation of ISP protocol
    /// </summary>
    public class ISP
    {
        /// <summary>
        /// See <see cref="Status"/>
        /// </summary>
        public Status status;
        /// <summary>
        /// The UID of target MCU
        /// </summary>
        public string UID;
        /// <summary>
        /// Shared instance from GetInstance; since it is reused across runs, the command arrays
        /// below keep bytes patched by earlier runs.
        /// </summary>
        private static ISP isp;
        /// <summary>
        /// Set by Load, which must run before Start because Start reads config.portName and reports
        /// through events.
        /// </summary>
        private Events events;
        private IspConfig config;
        private SerialPort serialPort;

        private TimerTask TimerTaskTips;
        /// <summary>
        /// Fails the run if status is still atisp when it fires; decode calls SetNewTrigTime after
        /// each handled reply to push it back.
        /// </summary>
        private TimerTask TimerTaskIspTimeOut;
        /// <summary>
        /// Repeats the 0x7F sync byte until a handshake reply stops it; its cancelled flag also
        /// decides whether the hint is shown.
        /// </summary>
        private KeepRunningTask runningTask0x7F;
        /// <summary>
        /// Repeats 0xFE after the first oscillator command until the measurement result arrives.
        /// </summary>
        private KeepRunningTask runningTask0xFE;

        private string ispCoreVersion = "v2.0";
        /// <summary>
        /// Ready-made packet payloads; keyIndex and codeIndex point at the next one to send and are
        /// reset by Start.
        /// </summary>
        private List<byte[]> keyData = new List<byte[]>();
        private List<byte[]> codeData = new List<byte[]>();
        private int keyIndex = 0;
        private int codeIndex = 0;
        /// <summary>
        /// Chip clock computed from the handshake, later used to derive the download baud-rate
        /// reload value.
        /// </summary>
        private int bootFreq = 0;

        /// <summary>
        /// Command to measure IRC step 0
        /// </summary>
        private byte[] CMD_Measure_IRC_1 = new byte[] { 0x00, 0x02, 0x00, 0x80, 0x80, 0x80 };
        /// <summary>
        /// Command to measure IRC step 1, fill parameters on select range
        /// </summary>
        private byte[] CMD_Measure_IRC_2 = new byte[] { 0x00, 0x0C, 0x89, 0x00, 0x8a, 0x01, 0x8b, 0x02, 0x8c, 0x03, 0x80, 0x00, 0x8e, 0x01, 0x8f, 0x02, 0x90, 0x03, 0x91, 0x00, 0x92, 0x01, 0x93, 0x02, 0x94, 0x03 };
        /// <summary>
        /// Command to setting baudrate
        /// </summary>
        private byte[] CMD_Download_Setting = new byte[] { 0x01, 0x00, 0x00, 0xFF, 0xF8, 0x81, 0x68, 0x98 };
        /// <summary>
        /// Command to unlock to ISP
        /// </summary>
        private byte[] CMD_Prepare = new byte[] { 0x05, 0x00, 0x00, 0x5A, 0xA5 };
        /// <summary>
        /// Command to erase MCU flash
        /// </summary>
        private byte[] CMD_Erase = new byte[] { 0x03, 0x00, 0x00, 0x5A, 0xA5 };
        /// <summary>
        /// Command to set hardware option
        /// </summary>
        private byte[] CMD_Option = new byte[] { 0x04, 0x00, 0x00, 0x5A, 0xA5, 0xFF, 0xFF, 0xFF, 0x00, 0xFF, 0xFF, 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0xFF, 0x3D, 0x09, 0x00, 0x00, 0x68, 0x81, 0x01, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xBF, 0xBF, 0xF7, 0x80 };
        /// <summary>
        /// Command to finish ISP
        /// </summary>
        private byte[] CMD_Run = new byte[] { 0xFF };

        /// <summary>
        /// Receive buffer that holds bytes across DataReceived events until a whole frame is
        /// present.
        /// </summary>
        List<Byte> dataR = new List<byte>();

        /// <summary>
        /// Get a object of ISP
        /// </summary>
        /// <returns></returns>
        public static ISP GetInstance()
        {
            // The port and its handler are created only once, so the DataReceived handler is never
            // attached twice.
            if (isp == null)
            {
                isp = new ISP();
                isp.serialPort = new SerialPort();
                isp.serialPort.DataReceived += isp.serialPort_DataReceived;
                isp.serialPort.DtrEnable = true;
                // Even parity is the default for protocol traffic; Start drops it only while
                // writing the prefix.
                isp.serialPort.Parity = Parity.Even;
            }
            return isp;
        }

        private ISP()
        {

        }

        /// <summary>
        /// Load configs and data to ISP
        /// </summary>
        /// <param name="config"></param>
        /// <param name="events"></param>
        public void Load(IspConfig config, Events events)
        {
            this.events = events;
            this.config = config;
            // Both lists are rebuilt on each Load, so packets from an earlier image never leak
            // into a new run.
            keyData.Clear();
            codeData.Clear();
            if (this.config.key != null)
            {
                // Copies four 64-byte chunks, so a non-null key must hold at least 256 bytes;
                // chunk 2 gets address bytes 0x00, 0x80 and command 0x06, while only chunk 0 uses
                // 0x26.
                for (int i = 0; i < 4; i++)
                {
                    byte[] data = new byte[64 + 5];
                    data[0] = i == 0 ? (byte)0x26 : (byte)0x06;
                    data[1] = (byte)((i * 64) / 256);
                    data[2] = (byte)((i * 64) % 256);
                    data[3] = 0x5A;
                    data[4] = 0xA5;
                    Array.Copy(this.config.key, i * 64, data, 5, 64);
                    keyData.Add(data);
                }
            }

            if (this.config.code != null)
            {
                if (config.code.Length % 512 != 0)
                {
                    // The padded array is stored back into the caller's config object.
                    config.code = To512Alignment(config.code);
                }
                // A 1024-byte image gives 8 packets; packet 3 starts at 384, giving address bytes
                // 0x01, 0x80.
                for (int j = 0; j < config.code.Length / 128; j++)
                {
                    byte[] data = new byte[128 + 5];
                    // Only the first packet gets the 0x20 bit set (0x22 or 0xA2); the 0x80 bit
                    // marks an encrypted image.
                    data[0] = config.isBinEncryped ? (j == 0 ? (byte)0xA2 : (byte)0x82) : (j == 0 ? (byte)0x22 : (byte)0x02);
                    data[1] = (byte)((j * 128) / 256);
                    data[2] = (byte)((j * 128) % 256);
                    data[3] = 0x5A;
                    data[4] = 0xA5;
                    Array.Copy(config.code, j * 128, data, 5, 128);
                    codeData.Add(data);
                }
            }

            // EEPROM packets go into codeData after the code, so they go out in the same stream
            // with command 0x02 and addresses shifted by eepromStartAddress.
            if (this.config.eeprom != null)
            {
                if (config.eeprom.Length % 512 != 0)
                {
                    config.eeprom = To512Alignment(config.eeprom);
                }
                for (int j = 0; j < config.eeprom.Length / 128; j++)
                {
                    byte[] data = new byte[128 + 5];
                    data[0] = 0x02;
                    data[1] = (byte)((j * 128 + config.eepromStartAddress) / 256);
                    data[2] = (byte)((j * 128 + config.eepromStartAddress) % 256);
                    data[3] = 0x5A;
                    data[4] = 0xA5;
                    Array.Copy(config.eeprom, j * 128, data, 5, 128);
                    codeData.Add(data);
                }
            }
        }

        /// <summary>
        /// Start the ISP task
        /// </summary>
        public void Start()
        {
            try
            {
                events.OnInfoChange("ISP core version: " + ispCoreVersion + "\r\n");
                keyIndex = 0;
                codeIndex = 0;
                dataR.Clear();
                // Opens at 57600; the prefix is sent at that rate without parity. Without
                // quickDownload detection then runs at 4800. decode multiplies reported counts by
                // the current rate, so the rate in force at handshake matters.
                serialPort.BaudRate = 57600;
                serialPort.PortName = config.portName;
                serialPort.Open();
                events.OnInfoChange("Open port " + config.portName + " success!\r\n");
                events.OnProgressChange(1);
                if (config.prefix != null)
                {
                    serialPort.Parity = Parity.None;
                    serialPort.Write(config.prefix, 0, config.prefix.Length);
                    serialPort.Parity = Parity.Even;
                }
                if (!config.quickDownload)
                {
                    Thread.Sleep(1);
                    serialPort.BaudRate = 4800;
                }
                status = Status.detecting;
                events.OnInfoChange("Detecting...\r\n");
                // The old sender is stopped before it is replaced, so two sync loops never run
                // together.
                runningTask0x7F?.Stop();
                runningTask0x7F = new KeepRunningTask();
                runningTask0x7F.Run(() =>
                {
                    try
                    {
                        serialPort.Write(new byte[] { 0x7F }, 0, 1);
                    }
                    catch
                    {
                        // A failed write, such as on a closed port, ends the run instead of
                        // retrying.
                        events.OnStatusChange(IspResult.failed, FailReason.portCloseAtDeceting);
                        Dispose();
                    }
                }, 10, false);
                TimerTaskTips?.Cancel();
                TimerTaskTips = new TimerTask();
                // After 2000 the hint is shown only if detection is still running.
                TimerTaskTips.Run(() =>
                {
                    if (!runningTask0x7F.cancelled)
                    {
                        if (config.hint != null)
                        {
                            events.OnInfoChange(config.hint);
                        }
                    }
                }, 2000);
            }
            catch
            {
                // Any exception while opening or configuring the port lands here.
                events.OnStatusChange(IspResult.failed, FailReason.openPortFailed);
                Dispose();
            }

        }

        private void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            byte[] data = new byte[serialPort.BytesToRead];
            serialPort.Read(data, 0, data.Length);

            dataR.AddRange(data);
            // 0x46 is the first frame byte; everything before it is discarded as noise.
            if (dataR.Contains(0x46))
            {
                int index = dataR.IndexOf(0x46);
                if (index != 0)
                {
                    dataR.RemoveRange(0, index);
                }
                // Byte 4 holds the frame length minus 2, so a full frame needs dataR[4]+2 bytes
                // and ends with 0x16 at dataR[4]+1; a 9-byte frame has 0x07 at [4] and 0x16 at
                // [8].
                if (dataR.Count > 5 && dataR[0] == 0x46 && dataR[1] == 0xB9 && dataR.Count >= dataR[4] + 2)
                {
                    if (dataR[dataR[4] + 1] == 0x16)
                    {
                        //success
                        decode(dataR.ToArray());
                        // Clearing also drops any bytes that arrived after this frame.
                        dataR.Clear();
                    }
                    else
                    {
                        // A frame that is whole but has no end mark is dropped, so later bytes
                        // do not keep appending to it.
                        dataR.RemoveRange(0, dataR[4] + 2);
                    }
                }
            }


        }

        /// <summary>
        /// Dispatches on data[4], the frame length byte, and data[5], the reply code; the checks
        /// are independent ifs, so each frame is tested against all of them.
        /// </summary>
        private void decode(byte[] data)
        {
            if (data[4] == 0x30 || data[4] == 0x38)
            {
                if (data[5] == 0x50)
                {
                    runningTask0x7F.Stop();
                    // Scales a count by the current baud rate: 6667 at 4800 gives 32,001,600 Hz.
                    bootFreq = ((data[18] * 256 + data[19]) * isp.serialPort.BaudRate);
                    // data[21] 0xF8 gives (65536-63488)/1024 = 2 KB; CMD_Option[44] uses the same
                    // encoding.
                    int eeprom_size = (65536 - data[21] * 256) / 1024;
                    int mcuType = data[25] * 256 + data[26];
                    events.OnInfoChange($"Target MCU freqency:{bootFreq}Hz\r\n");
                    events.OnInfoChange($"EEPROM size:{eeprom_size}KB\r\n");
                    // Detect-only runs stop here as a success, before the type check.
                    if (config.deceteMcuOnly)
                    {
                        events.OnStatusChange(IspResult.success, FailReason.NULL);
                        Dispose();
                        return;
                    }
                    if (mcuType != (int)config.targetMCU)
                    {
                        events.OnStatusChange(IspResult.failed, FailReason.mcuTypeNotMatch);
                        events.OnInfoChange($"MCU not match, expect:{config.targetMCU}, now:0x{Convert.ToString(mcuType, 16)}\r\n");
                        Dispose();
                        return;
                    }
                    if (config.checkEepromSize != -1)
                    {
                        if (config.checkEepromSize != eeprom_size)
                        {
                            events.OnStatusChange(IspResult.failed, FailReason.mcuTypeNotMatch);
                            events.OnInfoChange($"EEPROM size not match, expect:{config.checkEepromSize}KB\r\n");
                            Dispose();
                            return;
                        }
                    }
                    status = Status.atisp;
                    TimerTaskIspTimeOut?.Cancel();
                    TimerTaskIspTimeOut = new TimerTask();
                    // Handshake success moves to atisp and arms the one-second timeout that the
                    // following replies keep pushing back.
                    TimerTaskIspTimeOut.Run(() =>
                    {
                        if (status == Status.atisp)
                        {
                            status = Status.idle;
                            events.OnStatusChange(IspResult.failed, FailReason.ispTimeOut);
                            Dispose();
                        }
                    }, 1000);
                    if (config.quickDownload)
                    {
                        // 32,000,000 Hz at 115200 bps gives 8,000,000/115200 = 69.44, rounded to
                        // 69, so 65467 = 0xFFBB goes into bytes 3 and 4.
                        int freq_timer0 = (int)(65536 - Math.Round(bootFreq / 4.0 / config.baudRate));
                        CMD_Download_Setting[3] = (byte)(freq_timer0 >> 8);
                        CMD_Download_Setting[4] = (byte)(freq_timer0);
                        events.OnInfoChange("Baudrate parameter:0x" + ToStringHelper.ToString(CMD_Download_Setting[3], ToStringHelper.DispType.Hex) + " 0x" + ToStringHelper.ToString(CMD_Download_Setting[4], ToStringHelper.DispType.Hex) + "\r\n");
                        CMD_Download_Setting[5] = 0x81;
                        // CMD_Measure_IRC_2 is not refilled on this path, so byte 7 holds its
                        // initial 0x02 or 0x82 from an earlier full run of this instance.
                        CMD_Download_Setting[6] = CMD_Measure_IRC_2[7];
                        CMD_Download_Setting[7] = 0x98;
                        events.OnInfoChange("Setting download baudrate:" + config.baudRate + "bps...\r\n");
                        Send_CMD(CMD_Download_Setting);
                        events.OnProgressChange(7);
                        TimerTaskIspTimeOut.SetNewTrigTime(1000);
                    }
                    else
                    {
                        events.OnProgressChange(2);
                        events.OnInfoChange("Acquire frequency range...\r\n");
                        Send_CMD(CMD_Measure_IRC_1);
                        events.OnProgressChange(3);
                        runningTask0xFE?.Stop();
                        runningTask0xFE = new KeepRunningTask();
                        // 0xFE keeps being sent until the measurement result arrives.
                        runningTask0xFE.Run(() =>
                        {
                            serialPort.Write(new byte[] { 0xFE }, 0, 1);
                        }, 10, false);
                    }
                }
            }
            // Reply carrying the start and centre frequencies of the trim range, as counts times
            // the baud rate.
            if (data[4] == 0x0C && data[5] == 0x00)
            {
                events.OnProgressChange(4);
                int f1 = (data[7] * 256 + data[8]) * isp.serialPort.BaudRate;
                int f2 = (data[9] * 256 + data[10]) * isp.serialPort.BaudRate;
                events.OnInfoChange($"Start frequency:{f1}Hz" + "\r\n");
                events.OnInfoChange($"Center frequency:{f2}Hz" + "\r\n");
                float freq_step = (float)(f2 - f1) / 128;
                // With f1 = 24,000,000 and f2 = 30,000,000, step = 46875 and k = 2,000,000/46875 +
                // 128.5 = 171.17, so 171 = 0xAB is the estimated 32 MHz setting.
                byte k = (byte)((32000000 - f2) / freq_step + 0.5 + 128);
                events.OnInfoChange("32MHz freq parameter: 0x" + ToStringHelper.ToString(k, ToStringHelper.DispType.Hex) + "\r\n");
                // Fills 12 candidate pairs: i 0–3 use k-1, 4–7 use k, 8–11 use k+1, each with a
                // second byte of 0x80–0x83; byte 7 ends up 0x82.
                for (int i = 0; i < 12; i++)
                {
                    CMD_Measure_IRC_2[2 + 2 * i] = (byte)((i / 4 - 1) + k);
                    CMD_Measure_IRC_2[2 + 2 * i + 1] = (byte)((i % 4) | 0x80);
                }

                events.OnInfoChange("Regulating frequency...\r\n");
                Send_CMD(CMD_Measure_IRC_2);
                events.OnProgressChange(5);
                TimerTaskIspTimeOut.SetNewTrigTime(1000);
            }

            if (data[4] == 0x20 && data[5] == 0x00)
            {
                StringBuilder stringBuilder = new StringBuilder();
                events.OnProgressChange(6);
                runningTask0xFE.Stop();
                List<int> freqList = new List<int>();
                List<int> freqErrList = new List<int>();
                // Reads 12 two-byte counts at data[7..30], one per candidate in CMD_Measure_IRC_2
                // order.
                for (int i = 7; i < 31; i += 2)
                {
                    int freq = (data[i] * 256 + data[i + 1]) * isp.serialPort.BaudRate;
                    freqList.Add(freq);
                    freqErrList.Add(Math.Abs(freq - 32000000));
                    stringBuilder.Append($"Freq:{freq}Hz err:{freq - 32000000}Hz {(freq - 32000000) * 100.0 / 32000000}%\r\n");
                }
                events.OnInfoChange(stringBuilder.ToString());
                // IndexOf of the minimum picks the first candidate when errors tie.
                int set_index = freqErrList.IndexOf(freqErrList.Min());
                events.OnInfoChange($"Set freq at:{freqList[set_index]}Hz error:{(freqList[set_index] - 32000000) * 100.0 / 32000000}%" + "\r\n");
                // The winning trim pair goes into the option bytes written at the end of the full
                // path.
                CMD_Option[33] = CMD_Measure_IRC_2[2 + 2 * set_index];
                CMD_Option[34] = CMD_Measure_IRC_2[2 + 2 * set_index + 1];
                events.OnInfoChange("IRC parameter:0x" + ToStringHelper.ToString(CMD_Option[33], ToStringHelper.DispType.Hex) + " 0x" + ToStringHelper.ToString(CMD_Option[34], ToStringHelper.DispType.Hex) + "\r\n");

                // Same reload calculation as the quick path, using bootFreq from the handshake.
                int freq_timer0 = (int)(65536 - Math.Round(bootFreq / 4.0 / config.baudRate));
                CMD_Download_Setting[3] = (byte)(freq_timer0 >> 8);
                CMD_Download_Setting[4] = (byte)(freq_timer0);
                events.OnInfoChange("Baudrate parameter:0x" + ToStringHelper.ToString(CMD_Download_Setting[3], ToStringHelper.DispType.Hex) + " 0x" + ToStringHelper.ToString(CMD_Download_Setting[4], ToStringHelper.DispType.Hex) + "\r\n");
                CMD_Download_Setting[5] = 0x81;
                CMD_Download_Setting[6] = CMD_Measure_IRC_2[7];
                CMD_Download_Setting[7] = 0x98;
                events.OnInfoChange("Setting download baudrate:" + config.baudRate + "bps...\r\n");
                Send_CMD(CMD_Download_Setting);
                events.OnProgressChange(7);
                TimerTaskIspTimeOut.SetNewTrigTime(1000);
            }

            // Reply codes equal the first byte of the command answered: 0x01 follows
            // CMD_Download_Setting. The port switches to config.baudRate, the rate the reload
            // value was computed for, before the unlock command is sent.
            if (data[4] == 0x07 && data[5] == 0x01)
            {
                events.OnProgressChange(8);
                serialPort.BaudRate = config.baudRate;
                events.OnInfoChange("Unlocking...\r\n");
                Send_CMD(CMD_Prepare);
                events.OnProgressChange(9);
                TimerTaskIspTimeOut.SetNewTrigTime(1000);
            }
            if (data[4] == 0x07 && data[5] == 0x05)
            {
                events.OnProgressChange(10);
                events.OnInfoChange("Erasing...\r\n");
                Send_CMD(CMD_Erase);
                events.OnProgressChange(11);
                // Erasing gets 3000 instead of the usual 1000 before the timeout fires.
                TimerTaskIspTimeOut.SetNewTrigTime(3000);
            }

            // The erase reply (code 0x03) carries seven UID bytes from data[6]; writing then
            // starts with the key if one was loaded.
            if (data[4] == 0x0E && data[5] == 0x03)
            {
                UID = ToStringHelper.ToString((data.Skip(6).Take(7)).ToArray(), ToStringHelper.DispType.Hex, "");
                events.OnInfoChange("UID:" + UID + "\r\n");
                events.OnProgressChange(30);
                if (keyData.Count != 0)
                {
                    events.OnInfoChange("Writting Key...\r\n");
                    Send_CMD(keyData[keyIndex++]);
                }
                else
                {
                    events.OnInfoChange("Writting Code...\r\n");
                    Send_CMD(codeData[codeIndex++]);
                }
                TimerTaskIspTimeOut.SetNewTrigTime(1000);
            }
            // Write acknowledgements: data[5] 0x06, 0x02 and 0x04 match the first bytes of key,
            // plain code and option commands, with 0x54 in data[6].
            if (data[4] == 0x08)
            {
                if ((data[5] == 0x06 && data[6] == 0x54))
                {
                    if (keyIndex < keyData.Count)
                    {
                        Send_CMD(keyData[keyIndex++]);
                    }
                    else
                    {
                        events.OnInfoChange("Writting Code...\r\n");
                        Send_CMD(codeData[codeIndex++]);
                    }

                }
                if ((data[5] == 0x02 && data[6] == 0x54))
                {
                    // Maps code progress into 35–95: 10 of 20 packets gives 35 + 30 + 0.5 = 65.5,
                    // shown as 65.
                    events.OnProgressChange((int)(0.35 * 100 + (float)codeIndex / codeData.Count * 100 * 0.6 + 0.5));
                    if (codeIndex < codeData.Count)
                    {
                        Send_CMD(codeData[codeIndex++]);
                    }
                    else
                    {
                        if (config.quickDownload)
                        {
                            events.OnProgressChange(100);
                            events.OnInfoChange("Booting...\r\n");
                            events.OnInfoChange(">>>>>>>>>>>>SUCCESS<<<<<<<<<<<<<<<");
                            Send_CMD(CMD_Run);
                            Dispose();
                            events.OnStatusChange(IspResult.success, FailReason.NULL);
                        }
                        else
                        {
                            // setEepromSize 2 gives (65536-2048)/256 = 248 = 0xF8, the inverse of
                            // the EEPROM size decode in the handshake.
                            CMD_Option[44] = (byte)((65536 - config.setEepromSize * 1024) / 256);
                            events.OnInfoChange("Write hardware option...\r\n");
                            Send_CMD(CMD_Option);
                        }
                    }
                }
                if ((data[5] == 0x04 && data[6] == 0x54))
                {
                    events.OnProgressChange(100);
                    events.OnInfoChange("Booting...\r\n");
                    events.OnInfoChange(">>>>>>>>>>>>SUCCESS<<<<<<<<<<<<<<<");
                    Send_CMD(CMD_Run);
                    Dispose();
                    events.OnStatusChange(IspResult.success, FailReason.NULL);
                }
                // Runs for every 0x08 reply, including after Dispose on the success paths.
                TimerTaskIspTimeOut.SetNewTrigTime(1000);
            }

        }

        /// <summary>
        /// Frames a payload as 46 B9 6A 00, length, payload, two checksum bytes, 16; it does
        /// nothing if the port is closed.
        /// </summary>
        private void Send_CMD(byte[] data)
        {
            if (!serialPort.IsOpen)
            {
                return;
            }
            byte[] buff = new byte[data.Length + 8];
            buff[0] = 0x46;
            buff[1] = 0xB9;
            buff[2] = 0x6A;
            buff[3] = 0x00;
            // Length counts everything but the first two bytes: a 1-byte payload gives a 9-byte
            // frame with 0x07 here.
            buff[4] = (byte)(buff.Length - 2);
            for (int i = 0; i < data.Length; i++)
            {
                buff[i + 5] = data[i];
            }
            int sum = 0;
            // Sums bytes from index 2 through the payload; for CMD_Run, 0x6A+0x00+0x07+0xFF = 368
            // = 0x0170, so the frame is 46 B9 6A 00 07 FF 01 70 16.
            for (int i = 2; i < buff.Length - 3; i++)
            {
                sum += buff[i];
            }
            buff[buff.Length - 3] = (byte)(sum / 256);
            buff[buff.Length - 2] = (byte)(sum % 256);
            buff[buff.Length - 1] = 0x16;
            serialPort.Write(buff, 0, buff.Length);
        }

        /// <summary>
        /// Close port and release timers
        /// </summary>
        public void Dispose()
        {
            // Setting idle first stops a pending timeout callback from reporting a second failure.
            status = Status.idle;
            runningTask0x7F?.Stop();
            runningTask0xFE?.Stop();
            TimerTaskTips?.Cancel();
            TimerTaskIspTimeOut?.Cancel();
            serialPort.Close();
        }

        /// <summary>
        /// Read bin file and make it align to 512
        /// </summary>
        /// <param name="fileName">file name with path</param>
        /// <returns></returns>
        public static byte[] LoadBinFile(string fileName)
        {
            // A bin file is used as-is from address 0, only padded.
            return To512Alignment(File.ReadAllBytes(fileName));
        }

        /// <summary>
        /// Read hex file and make it align to 512
        /// </summary>
        /// <param name="fileName">file name with path</param>
        /// <returns></returns>
        public static byte[] LoadHexFile(string fileName)
        {
            // Parses Intel HEX records, keeping the 16-bit address, byte count and data characters
            // of each kept record.
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                StreamReader read = new StreamReader(fs);
                string str = "";
                string data = "";
                string indexStr = "";
                string lenStr = "";
                while ((str = read.ReadLine()) != null)
                {
                    if (str.Substring(0, 1) == ":")
                    {
                        // Characters 1–8 equal to 00000001 mark the end-of-file record, which ends
                        // reading.
                        if (str.Substring(1, 8) == "00000001") break;
                        else
                        {
                            // Only records whose type field ends in 0 or 1 are kept; other record
                            // types are ignored.
                            if (str.Substring(8, 1) == "0" || str.Substring(8, 1) == "1")
                            {
                                // Drops the leading ':', count, address and type and the two
                                // trailing checksum characters.
                                data += str.Substring(9, (str.Length - 11));
                                indexStr += str.Substring(3, 4);
                                lenStr += str.Substring(1, 2);
                            }
                        }
                    }
                }
                fs.Close();
                fs.Dispose();
                read.Dispose();
                int i = 0;
                int nLen = data.Length;
                byte[] buff = new byte[(nLen / 2)];
                for (int nloop = 0; nloop < nLen; nloop += 2)
                {
                    buff[i] = (byte)Int16.Parse(data.Substring(nloop, 2), System.Globalization.NumberStyles.HexNumber);
                    i = i + 1;
                }
                i = 0;
                nLen = indexStr.Length;
                UInt16[] indexs = new UInt16[(nLen / 4)];
                for (int nloop = 0; nloop < nLen; nloop += 4)
                {
                    indexs[i] = UInt16.Parse(indexStr.Substring(nloop, 4), System.Globalization.NumberStyles.HexNumber);
                    i = i + 1;
                }
                i = 0;
                nLen = lenStr.Length;
                byte[] nLens = new byte[(nLen / 2)];
                for (int nloop = 0; nloop < nLen; nloop += 2)
                {
                    nLens[i] = (byte)Int16.Parse(lenStr.Substring(nloop, 2), System.Globalization.NumberStyles.HexNumber);
                    i = i + 1;
                }
                // The record with the highest start address (first one on a tie) fixes the image
                // size.
                int maxAddress = 0;
                int maxAddressIndex = 0;
                for (int k = 0; k < indexs.Length; k++)
                {
                    if (maxAddress < indexs[k])
                    {
                        maxAddress = indexs[k];
                        maxAddressIndex = k;
                    }
                }
                // Records at 0x0000 and 0x0010, 16 bytes each, give a 32-byte image; gaps between
                // records stay 0x00.
                byte[] result = new byte[maxAddress + nLens[maxAddressIndex]];
                int dataOffset = 0;
                for (int k = 0; k < nLens.Length; k++)
                {
                    // Each record's bytes are taken in file order from buff and placed at its own
                    // address.
                    Array.Copy(buff, dataOffset, result, indexs[k], nLens[k]);
                    dataOffset = dataOffset + nLens[k];
                }
                return To512Alignment(result);
            }

        }

        private static byte[] To512Alignment(byte[] bin)
        {
            // Already-aligned arrays, including empty ones, are returned unchanged; 1000 bytes
            // become 1024, with bytes 1000–1023 set to 0xFF.
            if (bin.Length % 512 == 0) return bin;
            else
            {
                byte[] newBin = new byte[bin.Length + 512 - (bin.Length % 512)];
                bin.CopyTo(newBin, 0);
                for (int i = bin.Length; i < newBin.Length; i++)
                {
                    newBin[i] = 0xFF;
                }
                return newBin;
            }
        }
    }
}
