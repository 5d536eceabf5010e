// Stand-in for System.IO.Ports.SerialPort, compiled only into example/ and tests/ (the library keeps the
// real port). No STC8 chip or serial adapter is attached to these machines, and Mono's own SerialPort can
// neither open a pseudo-terminal nor raise DataReceived, which the ISP depends on. This port hands each
// write to the Stc8Chip that its name maps to, with the baud rate and parity of that moment, and raises
// the chip's replies through DataReceived from its own thread.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Stubs;

namespace System.IO.Ports
{
    /// <summary>
    /// Stand-in serial port that talks to a <see cref="Stc8Chip"/>
    /// </summary>
    public class SerialPort
    {
        /// <summary>
        /// Chips behind the port names; a name mapped to null opens but nothing answers, any other name
        /// fails to open
        /// </summary>
        public static readonly Dictionary<string, Stc8Chip> chips = new Dictionary<string, Stc8Chip>
        {
            { "COM3", new Stc8Chip(0xF784, 24000000, 0xF0, new byte[] { 0xF7, 0x84, 0x12, 0x34, 0x56, 0x78, 0x9A }) },
            { "COM4", null }
        };

        private readonly List<byte> input = new List<byte>();
        private BlockingCollection<byte[]> replies;
        private Stc8Chip chip;

        /// <summary>
        /// Raised from the port's own thread for each reply of the chip
        /// </summary>
        public event SerialDataReceivedEventHandler DataReceived;

        /// <summary>
        /// DTR line
        /// </summary>
        public bool DtrEnable { get; set; }

        /// <summary>
        /// Parity of the bytes written from now on
        /// </summary>
        public Parity Parity { get; set; }

        /// <summary>
        /// Baud rate of the bytes written from now on
        /// </summary>
        public int BaudRate { get; set; }

        /// <summary>
        /// Name of the port, a key of <see cref="chips"/>
        /// </summary>
        public string PortName { get; set; }

        /// <summary>
        /// True while open
        /// </summary>
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Open the port and reset its chip into the bootloader
        /// </summary>
        public void Open()
        {
            if (IsOpen)
            {
                throw new InvalidOperationException("The port is already open.");
            }
            if (PortName == null || !chips.TryGetValue(PortName, out chip))
            {
                throw new IOException("The port '" + PortName + "' does not exist.");
            }
            chip?.Reset();
            lock (input)
            {
                input.Clear();
            }
            replies = new BlockingCollection<byte[]>();
            BlockingCollection<byte[]> queue = replies;
            Thread thread = new Thread(() => Deliver(queue));
            thread.IsBackground = true;
            IsOpen = true;
            thread.Start();
        }

        /// <summary>
        /// Close the port, nothing when already closed
        /// </summary>
        public void Close()
        {
            if (IsOpen)
            {
                IsOpen = false;
                replies.CompleteAdding();
            }
        }

        /// <summary>
        /// Write bytes to the chip
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("The port is closed.");
            }
            byte[] bytes = new byte[count];
            Array.Copy(buffer, offset, bytes, 0, count);
            byte[] reply = chip?.Receive(bytes, BaudRate, Parity);
            if (reply != null)
            {
                replies.Add(reply);
            }
        }

        /// <summary>
        /// Number of received bytes not read yet
        /// </summary>
        public int BytesToRead
        {
            get
            {
                lock (input)
                {
                    return input.Count;
                }
            }
        }

        /// <summary>
        /// Read received bytes
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            lock (input)
            {
                int read = Math.Min(count, input.Count);
                input.CopyTo(0, buffer, offset, read);
                input.RemoveRange(0, read);
                return read;
            }
        }

        private void Deliver(BlockingCollection<byte[]> queue)
        {
            foreach (byte[] reply in queue.GetConsumingEnumerable())
            {
                if (queue != replies || !IsOpen)
                {
                    break;
                }
                lock (input)
                {
                    input.AddRange(reply);
                }
                DataReceived?.Invoke(this, null);
            }
        }
    }
}
