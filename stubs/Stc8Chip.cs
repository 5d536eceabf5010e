// Stand-in for an STC8 chip's UART bootloader, reached through the stand-in SerialPort: no chip is attached
// to these machines. It answers the frames of ../shared/DESIGN.md's table, computing each reply from what
// the host sent, the port's speed and its own state (clock, oscillator, link speed, flash, options).
using System;
using System.IO.Ports;
using System.Linq;

namespace Stubs
{
    /// <summary>
    /// Stand-in STC8 chip in its bootloader
    /// </summary>
    public class Stc8Chip
    {
        /// <summary>
        /// Type code reported in the status frame
        /// </summary>
        public readonly int typeCode;
        /// <summary>
        /// Clock in Hz
        /// </summary>
        public readonly int clock;
        /// <summary>
        /// High byte of the EEPROM start address
        /// </summary>
        public byte eepromStartByte;
        /// <summary>
        /// The 7 UID bytes
        /// </summary>
        public readonly byte[] uid;
        /// <summary>
        /// The 64 KB flash
        /// </summary>
        public readonly byte[] flash = Enumerable.Repeat((byte)0xFF, 65536).ToArray();
        /// <summary>
        /// The 256 key bytes
        /// </summary>
        public readonly byte[] key = new byte[256];
        /// <summary>
        /// Payload of the last option frame, null until one is written
        /// </summary>
        public byte[] options;
        /// <summary>
        /// True once it left the bootloader
        /// </summary>
        public bool running;

        private readonly object locker = new object();
        private bool answered;
        private bool unlocked;
        private double linkSpeed;

        /// <summary>
        /// A chip with its type code, clock, EEPROM start byte and UID
        /// </summary>
        public Stc8Chip(int typeCode, int clock, byte eepromStartByte, byte[] uid)
        {
            this.typeCode = typeCode;
            this.clock = clock;
            this.eepromStartByte = eepromStartByte;
            this.uid = uid;
        }

        /// <summary>
        /// Back into the bootloader; flash and options stay
        /// </summary>
        public void Reset()
        {
            lock (locker)
            {
                answered = false;
                unlocked = false;
                running = false;
            }
        }

        /// <summary>
        /// Take the bytes of one write, return the reply frame or null
        /// </summary>
        public byte[] Receive(byte[] bytes, int baudRate, Parity parity)
        {
            lock (locker)
            {
                if (parity != Parity.Even || running)
                {
                    return null;
                }
                if (!answered)
                {
                    if (bytes.Length != 1 || bytes[0] != 0x7F)
                    {
                        return null;
                    }
                    answered = true;
                    linkSpeed = baudRate;
                    byte[] status = new byte[42];
                    status[0] = 0x50;
                    int count = Count(clock);
                    status[13] = (byte)(count >> 8);
                    status[14] = (byte)count;
                    status[16] = eepromStartByte;
                    status[20] = (byte)(typeCode >> 8);
                    status[21] = (byte)typeCode;
                    return Frame(status);
                }
                if (Math.Abs(baudRate - linkSpeed) > linkSpeed * 0.03)
                {
                    return null;
                }
                byte[] payload = Payload(bytes);
                return payload == null ? null : Answer(payload);
            }
        }

        private byte[] Answer(byte[] payload)
        {
            bool signed = payload.Length >= 5 && payload[3] == 0x5A && payload[4] == 0xA5;
            int address = payload.Length >= 3 ? payload[1] * 256 + payload[2] : 0;
            switch (payload[0])
            {
                case 0x00:
                    int n = payload.Length > 1 ? payload[1] : -1;
                    if (payload.Length != 2 + 2 * n)
                    {
                        return null;
                    }
                    byte[] counts = new byte[2 + 2 * n];
                    counts[1] = (byte)n;
                    for (int i = 0; i < n; i++)
                    {
                        int count = Count(20000000 + payload[2 + 2 * i] * 90000 + (payload[3 + 2 * i] & 0x7F) * 20000);
                        counts[2 + 2 * i] = (byte)(count >> 8);
                        counts[3 + 2 * i] = (byte)count;
                    }
                    return Frame(counts);
                case 0x01:
                    if (payload.Length < 5)
                    {
                        return null;
                    }
                    linkSpeed = clock / 4.0 / (65536 - payload[3] * 256 - payload[4]);
                    return Frame(new byte[] { 0x01 });
                case 0x05:
                    unlocked |= signed;
                    return signed ? Frame(new byte[] { 0x05 }) : null;
                case 0x03:
                    if (!signed || !unlocked)
                    {
                        return null;
                    }
                    for (int i = 0; i < flash.Length; i++)
                    {
                        flash[i] = 0xFF;
                    }
                    return Frame(new byte[] { 0x03 }.Concat(uid).ToArray());
                case 0x26:
                case 0x06:
                    if (!signed || !unlocked || payload.Length != 5 + 64 || address + 64 > key.Length)
                    {
                        return null;
                    }
                    Array.Copy(payload, 5, key, address, 64);
                    return Frame(new byte[] { 0x06, 0x54 });
                case 0x22:
                case 0x02:
                case 0xA2:
                case 0x82:
                    if (!signed || !unlocked || payload.Length != 5 + 128 || address + 128 > flash.Length)
                    {
                        return null;
                    }
                    Array.Copy(payload, 5, flash, address, 128);
                    return Frame(new byte[] { 0x02, 0x54 });
                case 0x04:
                    if (!signed || !unlocked || payload.Length <= 44)
                    {
                        return null;
                    }
                    options = payload;
                    eepromStartByte = payload[44];
                    return Frame(new byte[] { 0x04, 0x54 });
                case 0xFF:
                    running = true;
                    return null;
                default:
                    return null;
            }
        }

        private int Count(double frequency)
        {
            return (int)Math.Round(frequency / linkSpeed);
        }

        private static int Sum(byte[] frame, int end)
        {
            int sum = 0;
            for (int i = 2; i < end; i++)
            {
                sum += frame[i];
            }
            return sum;
        }

        private static byte[] Payload(byte[] frame)
        {
            int length = frame.Length;
            if (length < 9 || frame[0] != 0x46 || frame[1] != 0xB9 || frame[2] != 0x6A || frame[3] != 0x00
                || frame[4] != length - 2 || frame[length - 1] != 0x16
                || Sum(frame, length - 3) != frame[length - 3] * 256 + frame[length - 2])
            {
                return null;
            }
            return frame.Skip(5).Take(length - 8).ToArray();
        }

        private static byte[] Frame(byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 8];
            frame[0] = 0x46;
            frame[1] = 0xB9;
            frame[2] = 0x68;
            frame[3] = 0x00;
            frame[4] = (byte)(frame.Length - 2);
            payload.CopyTo(frame, 5);
            int sum = Sum(frame, frame.Length - 3);
            frame[frame.Length - 3] = (byte)(sum >> 8);
            frame[frame.Length - 2] = (byte)sum;
            frame[frame.Length - 1] = 0x16;
            return frame;
        }
    }
}
