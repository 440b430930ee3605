using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Pribero.Collections;
using Pribero.Devices;
using Pribero.Exceptions;
using Pribero.Protocols.Enums;


namespace Pribero.Protocols.DI4108
{
    /// <summary>
    /// DI-4108 Protocol.
    /// </summary>
    /// <remarks>
    /// Wire facts (the family's ASCII protocol, unchanged from DI-1120):
    /// <list type="bullet">
    /// <item>Commands are ASCII text ending in CR (no LF). A command answered with a reply is
    /// echoed as "&lt;cmd&gt;\r" (set commands) or "&lt;cmd&gt; &lt;value&gt;\r" (queries), within
    /// 100 ms, and nothing else is sent.</item>
    /// <item>"info 0" -> "info 0 PRIBERO"; "info 1" -> "info 1 4108"; "info 2" -> firmware revision
    /// in hexadecimal without 0x, non-zero (e.g. "info 2 6E"); "info 6" -> serial of at least 8
    /// characters.</item>
    /// <item>"slist i v" (echo), position i from 0, entry v in decimal. Analog channel 0-7:
    /// ch | g &lt;&lt; 8 with the AnalogRange4 code g: 0 ±10 V, 1 ±5 V, 2 ±2 V, 3 ±1 V,
    /// 4 ±0.5 V, 5 ±0.2 V (for example channel 2 at ±1 V is 0x302 = 770). Digital (all
    /// lines in one word): 8. Rate: 9 | r &lt;&lt; 8 with r = 1 (50000 Hz) ... 12 (10 Hz).
    /// Counter: 10. An empty list is sent as "slist 0 0".</item>
    /// <item>"filter c m" (echo): analog channel c (0-7), m = 0 last point, 1 CIC, 2 maximum,
    /// 3 minimum; sent per analog channel while the list is built. "ffl n" (echo): rate moving
    /// average 1-64.</item>
    /// <item>"srate n" (echo): clock divisor 375-65535. "dec n" (echo): decimation 1-512. Scans
    /// per second = 60 MHz / n / dec. "ps n" (echo): packet 16 &lt;&lt; n bytes, n = 0-7.</item>
    /// <item>"endo m" (echo): bit i makes DIO i an output. "dout m" (echo): bit i is the level of
    /// DIO i; DIO 2 (rate), DIO 3 (counter) and DIO 6 (external clock) are cleared while in use.
    /// "reset 1" (echo): counter reset. While acquiring, "endo", "dout" and "reset 1" are written
    /// without reading a reply, so the instrument must not echo them into the data.</item>
    /// <item>"din" -> "din m": decimal mask; DIO i is bit (7 - i), so DIO 0 is bit 7 and DIO 6 is
    /// bit 1.</item>
    /// <item>"syncget d" -> "syncget d v": d = 0-3 (SyncGetDetail1 order) answer one decimal
    /// integer, d = 4 answers two integers separated by one space. "syncset t" (echo): t =
    /// 0-65535. "syncstart t": t = 1-65535, no reply; the data stream starts as after start.</item>
    /// <item>"start 0" (internal clock), "start 1" (reserved) or "start 2" (external clock on
    /// DIO 6): no reply; binary scans follow at once.</item>
    /// <item>Data: 16-bit little-endian words, one per scan-list entry in slist order, scans back
    /// to back, chunks of even length. Analog: two's complement over the selected range, -32768
    /// is the range minimum and 32767 the maximum. Digital: DIO n in bit 8 + n. Rate: value +
    /// 32768 is 0..65535 over the selected frequency range. Counter: value + 32768 is the count
    /// 0..65535.</item>
    /// <item>Errors while streaming: a chunk that ends "stop 0N\r" followed by zero bytes (e.g.
    /// "stop 0N\r\0\0", even length); N = 1 buffer overflow, 2 unstable communications,
    /// 3 synchronization error (Synchronized3 then forces a resynchronization).</item>
    /// <item>"stop": the instrument stops streaming and sends exactly "stop\r" and nothing after
    /// it, also when idle. The host drains until it sees "stop\r" within one read.</item>
    /// </list>
    /// </remarks>
    public class Protocol : IDisposable
    {
        /// <summary>
        /// Gets or sets the DI-4108 System Clock Frequency. (60 MHz).
        /// </summary>
        public static double BaseClock { get; protected set; }

        /// <summary>
        /// Gets or sets the valid range (16 to 2048) for packet sizes.
        /// </summary>
        public static IReadOnlyRange<int> PacketSizeRange { get; protected set; }

        /// <summary>
        /// Gets or sets the valid range (375 to 65535) for scan rates.
        /// </summary>
        public static IReadOnlyRange<int> ScanRateRange { get; protected set; }

        /// <summary>
        /// Gets or sets the valid range (1 to 512) for decimation factors.
        /// </summary>
        public static IReadOnlyRange<int> DecimationFactorRange { get; protected set; }

        /// <summary>
        /// Gets or sets the valid range (1 to 64) for moving average factors.
        /// </summary>
        protected static IReadOnlyRange<int> MovingAverageRange { get; set; }

        /// <summary>
        /// Gets or sets the valid range (0 to 7) for analog channels.
        /// </summary>
        public static IReadOnlyRange<int> AnalogChannelsRange { get; protected set; }

        /// <summary>
        /// Gets or sets the valid range (0 to 6) for digital channels.
        /// </summary>
        public static IReadOnlyRange<int> DigitalChannelsRange { get; protected set; }

        /// <summary>
        /// Gets or sets the valid range (1 to 1) for rate channels.
        /// </summary>
        public static IReadOnlyRange<int> RateChannelsRange { get; protected set; }

        /// <summary>
        /// Gets or sets the valid range (1 to 1) for counter channels.
        /// </summary>
        public static IReadOnlyRange<int> CounterChannelsRange { get; protected set; }

        /// <summary>
        /// Scan list.
        /// </summary>
        protected List<int> mScanList;

        /// <summary>
        /// External trigger flag.
        /// </summary>
        protected bool mExternalTriggerEnabled;

        /// <summary>
        /// Rate channel flag.
        /// </summary>
        protected bool mRateChannelEnabled;

        /// <summary>
        /// Counter channel flag.
        /// </summary>
        protected bool mCounterChannelEnabled;

        /// <summary>
        /// Data buffer (max double packet size).
        /// </summary>
        protected byte[] mBuffer;

        /// <summary>
        /// Buffer head.
        /// </summary>
        protected int mBufferHead;

        /// <summary>
        /// Buffer tail.
        /// </summary>
        protected int mBufferTail;

        /// <summary>
        /// Packet size.
        /// </summary>
        protected int mPacketSize;

        /// <summary>
        /// Scan byte size.
        /// </summary>
        protected int mScanByteSize;

        /// <summary>
        /// Scan rate.
        /// </summary>
        protected int mScanRate;

        /// <summary>
        /// Decimation factor.
        /// </summary>
        protected int mDecimationFactor;

        /// <summary>
        /// Initializes static members of the Pribero.Protocols.DI4108.Protocol class.
        /// </summary>
        static Protocol()
        {
            // Inferred: clock, divisor and decimation ranges follow DI-1120, the closest protocol
            // (same commands, sync and filter set); the device code does not pin them.
            BaseClock = 6e+7;

            // Inferred from DI-1120 as well. The device sizes its read buffer at Maximum / 2 words,
            // and its read comment ("1024 / 3 = 341") implies 1024 words, so 2048 bytes.
            PacketSizeRange = new ReadOnlyRange<int>(16, 2048);

            ScanRateRange = new ReadOnlyRange<int>(375, 65535);

            DecimationFactorRange = new ReadOnlyRange<int>(1, 512);

            MovingAverageRange = new ReadOnlyRange<int>(1, 64);

            // Inferred: eight analog inputs, numbered 0 to 7, by the x108 naming shared with DI-2108.
            // Scan list entries keep this number in their low nibble.
            AnalogChannelsRange = new ReadOnlyRange<int>(0, 7);

            // Six (6) Bit bidirectional + One (1) bit external Trigger (the device reserves DIO 2
            // for the rate input, DIO 3 for the counter and DIO 6 for the external clock)
            DigitalChannelsRange = new ReadOnlyRange<int>(0, 6);

            // At most one rate and one counter channel exist. That is why single flags, not
            // counts, track them.
            RateChannelsRange = new ReadOnlyRange<int>(1, 1);
            CounterChannelsRange = new ReadOnlyRange<int>(1, 1);
        }

        /// <summary>
        /// Initializes a new instance of the Pribero.Protocols.DI4108.Protocol class.
        /// </summary>
        protected Protocol()
        {
            // room for the full scan list
            this.mScanList = new List<int>(11);

            // All reserved-line flags start cleared, matching a scan list that has no rate or
            // counter entry.
            this.mExternalTriggerEnabled =
            this.mRateChannelEnabled =
            this.mCounterChannelEnabled = false;

            // preallocate for a round-robin buffer of at most two packets
            this.mBuffer = new byte[PacketSizeRange.Maximum * 2];
            // Head and tail are byte indexes into mBuffer. Unread bytes lie in [tail, head), and
            // both are reset to 0 whenever a run starts or stops.
            this.mBufferHead = this.mBufferTail = 0;

            // Reads ask for this many bytes at a time, and the buffer is sized for two of them.
            this.mPacketSize = PacketSizeRange.Maximum;

            // each sample is two bytes in size
            this.mScanByteSize = 2;

            // set the device scan rate to its maximum
            this.mScanRate = ScanRateRange.Maximum;
            // A factor of 1 keeps every sample, the lowest value in DecimationFactorRange.
            this.mDecimationFactor = 1;

            // cleanup just in case
            this.ScanListReset();

            // suggested starting point
            this.ScanListAppendChannel(ChannelType2.Analog,
                                      0,
                                      AnalogRange4.Bipolar10000);
        }

        /// <summary>
        /// Initializes a new instance of the Pribero.Protocols.DI4108.Protocol class.
        /// </summary>
        /// <param name="connection">The DI-4108 connection.</param>
        /// <exception cref="System.ArgumentNullException"/>
        public Protocol(IStreamableConnection connection) : this()
        {
            // Passing null throws before any timeout or flush is applied.
            this.Connection = connection ?? throw new ArgumentNullException("connection");

            // set connection-specific timeouts
            this.Connection.ReadTimeout =
            this.Connection.WriteTimeout = 8000;

            // ensure the handle interface is empty
            this.Connection.FlushAsync();
        }

        /// <summary>
        /// Asynchronously queries the device manufacturer (can be cancelled).
        /// </summary>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <returns>The manufacturer string.</returns>
        /// <exception cref="System.MemberAccessException"/>
        /// <exception cref="System.InvalidOperationException"/>
        /// <exception cref="System.IO.InvalidDataException"/>
        public async Task<string> QueryDeviceManufacturerAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            // sends command and retieves device reply
            var cmdReply = await this.SendCommandWithReply("info 0", cancellationToken).ConfigureAwait(false);

            if (cmdReply == null)
            {
                throw new InvalidDataException();
            }

            // the reply holds the manufacturer name
            return cmdReply;
        }

        /// <summary>
        /// Asynchronously queries the device model name (can be cancelled).
        /// </summary>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <returns>The model name string.</returns>
        /// <exception cref="System.MemberAccessException"/>
        /// <exception cref="System.InvalidOperationException"/>
        /// <exception cref="System.IO.InvalidDataException"/>
        public async Task<string> QueryDeviceNameAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            var cmdReply = await this.SendCommandWithReply("info 1", cancellationToken).ConfigureAwait(false);

            if (cmdReply == null)
            {
                throw new InvalidDataException();
            }

            return cmdReply;
        }

        /// <summary>
        /// Queries the device firmware revision (can be cancelled).
        /// </summary>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <returns>The firmware revision number.</returns>
        /// <exception cref="System.MemberAccessException"/>
        /// <exception cref="System.InvalidOperationException"/>
        /// <exception cref="System.IO.InvalidDataException"/>
        public async Task<int> QueryFirmwareRevisionAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            var cmdReply = await this.SendCommandWithReply("info 2", cancellationToken).ConfigureAwait(false);

            if (cmdReply == null)
            {
                throw new InvalidDataException();
            }

            // the firmware revision is returned as a hexadecimal number
            return Int32.Parse(cmdReply, NumberStyles.HexNumber);
        }

        /// <summary>
        /// Asynchronously queries the device serial ID (can be cancelled).
        /// </summary>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <returns>The unique serial ID.</returns>
        /// <exception cref="System.MemberAccessException"/>
        /// <exception cref="System.InvalidOperationException"/>
        /// <exception cref="System.IO.InvalidDataException"/>
        public async Task<string> QuerySerialAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            var cmdReply = await this.SendCommandWithReply("info 6", cancellationToken).ConfigureAwait(false);

            if (cmdReply == null)
            {
                throw new InvalidDataException();
            }

            return cmdReply;
        }

        /// <summary>
        /// Asynchronously sets a new packet size (can be cancelled).
        /// </summary>
        /// <param name="size">The new packet size.</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <exception cref="System.MemberAccessException"/>
        /// <exception cref="System.InvalidOperationException"/>
        /// <exception cref="System.ArgumentOutOfRangeException"/>
        public async Task SetPacketSizeAsync(int size, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The size is validated before the connection and state checks, so a bad size throws
            // first. The code sent is the power of two above 16: 16 << n = size. For example, 512
            // is "ps 5".
            var cmd = "ps ";

            // valid sizes: 16, 32, 64, 128, 256, 512, 1024, 2048
            switch (size)
            {
                case 16:
                    cmd += "0";
                break;

                case 32:
                    cmd += "1";
                break;

                case 64:
                    cmd += "2";
                break;

                case 128:
                    cmd += "3";
                break;

                case 256:
                    cmd += "4";
                break;

                case 512:
                    cmd += "5";
                break;

                case 1024:
                    cmd += "6";
                break;

                case 2048:
                    cmd += "7";
                break;

                default: throw new ArgumentOutOfRangeException("size");
            }

            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets or sets a value indicating that the acquisition is running.
        /// </summary>
        public bool IsAcquiring { get; protected set; }

        /// <summary>
        /// Asynchronously starts the acquisition (can be cancelled).
        /// </summary>
        /// <param name="mode">The start mode.</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <exception cref="System.MemberAccessException"/>
        /// <exception cref="System.InvalidOperationException"/>
        /// <exception cref="System.ArgumentOutOfRangeException"/>
        public async Task AcquisitionStartAsync(AcquisitionStartMode2 mode, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            var cmd = "start ";
            byte[] cmdTx = null;
            bool ext = false;

            // reset the local buffer
            mBufferHead = mBufferTail = 0;

            // Both modes that start streaming reset head and tail first, so no bytes from a
            // previous run are read as samples.
            switch (mode)
            {
                case AcquisitionStartMode2.Normal:
                    cmd += "0";
                break;

                case AcquisitionStartMode2.Reserved:
                    cmd += "1";
                break;

                case AcquisitionStartMode2.External:
                    cmd += "2";
                    ext = true;
                break;

                default: throw new ArgumentOutOfRangeException("mode");
            }

            // ready to go, no reply 
            cmdTx = Encoding.UTF8.GetBytes(cmd + "\r");
            // The flags below are set only after the write completes. If the write throws or is
            // cancelled, IsAcquiring stays false and configuration commands remain usable.
            await this.Connection.WriteAsync(cmdTx, 0, cmdTx.Length, cancellationToken).ConfigureAwait(false);

            // enable the 'data' method
            this.IsAcquiring = true;

            // remember whether the external trigger is in use
            this.mExternalTriggerEnabled = ext;
        }

        /// <summary>
        /// Asynchronously stops the acquisition (can be cancelled).
        /// </summary>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <exception cref="System.MemberAccessException"/>
        /// <exception cref="System.OperationCanceledException"/>
        public async Task AcquisitionStopAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            // send the command (no user param) and wait for it to dispatch to the I/O
            var cmd = "stop" + "\r";
            // Unlike the other commands, stop is sent whatever IsAcquiring says. That lets this
            // method bring the driver back to idle from any state.
            var tx = Encoding.UTF8.GetBytes(cmd);
            await this.Connection.WriteAsync(tx, 0, tx.Length, cancellationToken).ConfigureAwait(false);

            // reset the buffer just in case
            this.mBufferHead = this.mBufferTail = 0;

            // use a generous read timeout while draining the remaining data
            int oldReadTO = this.Connection.ReadTimeout;
            // The drain ends in one of three ways: a read times out, "stop" followed by CR is
            // found, or five reads in a row return nothing.
            int emptyReads = 0; // empty reads in a row
            // Samples still queued on the connection can take a while to arrive after stop. The 8
            // second timeout keeps one slow read from ending the drain early.
            this.Connection.ReadTimeout = 8000;
            do
            {
                try
                {
                    // read whatever we've got (the remnants of the acquisition)
                    this.mBufferHead = await this.Connection.ReadAsync(this.mBuffer, 0, this.mPacketSize, cancellationToken).ConfigureAwait(false);
                }
                catch (TimeoutException) {
                    // A timeout means nothing more is coming, and it counts as a normal end of the
                    // drain.
                    break;
                }

                // mBufferHead holds the byte count of this read, not a running position. A zero
                // here adds to the empty-read streak.
                if (mBufferHead == 0)
                {
                    // acquisition already stopped?
                    emptyReads++;
                }
                else
                {
                    emptyReads = 0; // found leftover bytes

                    // search bwd: we just need "stop<CR>" returned by the device
                    for (int i = mBufferHead - 1; i >= mBufferTail + 4; i--)
                    {
                        // The search runs backwards from the newest byte because the stop echo is
                        // the last thing the device sends. The earliest index tested is 4, so i -
                        // 4 stays inside the buffer.
                        if (mBuffer[i] != 0 &&
                            mBuffer[i - 4] == 's' &&
                            mBuffer[i - 3] == 't' &&
                            mBuffer[i - 2] == 'o' &&
                            mBuffer[i - 1] == 'p' &&
                            mBuffer[i - 0] == 13) {

                            // we are done
                            this.mBufferHead = 0;
                            // Setting head to zero and the streak to five makes the loop condition
                            // false right after the break.
                            emptyReads = 5; // simulate the end
                            break;
                        }
                    }
                }
            } while (mBufferHead > 0 || emptyReads < 5); // check for empty read streaks

            // restore it
            this.Connection.ReadTimeout = oldReadTO;

            // clean-up: reset our buffer for the next run
            this.mBufferTail = this.mBufferHead = 0;

            // update flags (needed by other methods)
            this.IsAcquiring = false;
            // The external trigger flag is tied to a running acquisition. Clearing it lets
            // SetDioStatesAsync drive DIO 6 again.
            this.mExternalTriggerEnabled = false;
        }

        /// <summary>
        /// Resets the scan list to a default state.
        /// </summary>
        /// <exception cref="System.InvalidOperationException"/>
        public void ScanListReset()
        {
            // Clearing the list also clears the reserved-line flags, which frees DIO 2, DIO 3 and
            // DIO 6 for general use.
            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            // clean-up
            this.mScanList.Clear();

            // flags must be in sync with the device at all times
            this.mExternalTriggerEnabled = false;
            this.mRateChannelEnabled = false;
            this.mCounterChannelEnabled = false;
        }

        /// <summary>
        /// Appends a non-analog channel to the scan list.
        /// </summary>
        /// <param name="type">The channel type (digital or counter).</param>
        /// <exception cref="System.ArgumentException"/>
        /// <exception cref="System.InvalidOperationException"/>
        public void ScanListAppendChannel(ChannelType2 type)
        {
            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            if (type == ChannelType2.Digital)
            {
                // there can be only one digital channel entry
                for (int i = 0; i < mScanList.Count; ++i)
                {
                    var number = mScanList[i];

                    // read channel number and its type
                    if ((number & 0x0F) == 8)
                    {
                        throw new InvalidOperationException("Duplicate channels.");
                    }
                }

                mScanList.Add(8);
            }
            else if (type == ChannelType2.Counter)
            {
                // there can be one and only one counter channel
                if (mCounterChannelEnabled == true)
                {
                    throw new InvalidOperationException("Duplicate channels.");
                }

                // counter channel entry
                mScanList.Add(0x0A);
                // Counter duplicates are guarded by this flag, not by scanning the list. The flag
                // also reserves DIO 3 until ScanListReset clears it.
                mCounterChannelEnabled = true;
            }
            else
            {
                throw new ArgumentException("invalid channel type", "type");
            }
        }

        /// <summary>
        /// Appends an analog channel to the scan list.
        /// </summary>
        /// <param name="type">The channel type (analog).</param>
        /// <param name="channelNumber">The channel number (between 0 and 7 inclusive).</param>
        /// <param name="gain">The channel gain.</param>
        /// <exception cref="System.ArgumentException"/>
        /// <exception cref="System.ArgumentOutOfRangeException"/>
        /// <exception cref="System.InvalidOperationException"/>
        public void ScanListAppendChannel(ChannelType2 type, int channelNumber, AnalogRange4 gain)
        {
            if (type != ChannelType2.Analog)
            {
                throw new ArgumentException("invalid channel type", "type");
            }

            if (AnalogChannelsRange.ContainsValue(channelNumber) == false)
            {
                throw new ArgumentOutOfRangeException("channelNumber");
            }

            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            for (int i = 0; i < mScanList.Count; ++i)
            {
                var number = mScanList[i];

                // Only the low nibble is compared. Analog channels 0 to 7 therefore never match
                // the digital (8), rate (9) or counter (0x0A) entries, but they do match an analog
                // entry for the same channel at any gain.
                if ((number & 0x0F) == channelNumber)
                {
                    throw new InvalidOperationException("Duplicate channels.");
                }
            }

            // Entry layout: channel number in the low byte, gain code from bit 8 up. Example:
            // channel 2 at Bipolar1000 gives 0x0302 = 770, sent as "slist 1 770" when it is the
            // second entry.
            int newEntry = channelNumber; // channel (bits 7 to 0) + gain (bits 15 to 8)

            switch (gain)
            {
                // analog only
                case AnalogRange4.Bipolar5000:
                    newEntry |= 0x0100;
                    // Each gain case ORs its code and then jumps to the Bipolar10000 case. That
                    // case adds nothing, so Bipolar10000 is gain code zero.
                    goto case AnalogRange4.Bipolar10000;

                case AnalogRange4.Bipolar2000:
                    newEntry |= 0x0200;
                    goto case AnalogRange4.Bipolar10000;

                case AnalogRange4.Bipolar1000:
                    newEntry |= 0x0300;
                    goto case AnalogRange4.Bipolar10000;

                case AnalogRange4.Bipolar500:
                    newEntry |= 0x0400;
                    goto case AnalogRange4.Bipolar10000;

                case AnalogRange4.Bipolar200:
                    newEntry |= 0x0500;
                    goto case AnalogRange4.Bipolar10000;

                case AnalogRange4.Bipolar10000:
                break;

                default: throw new ArgumentOutOfRangeException("gain");
            }

            this.mScanList.Add(newEntry);
        }

        /// <summary>
        /// Appends a digital-based input channel to the scan list.
        /// </summary>
        /// <param name="type">The channel type (rate).</param>
        /// <param name="rate">The channel rate.</param>
        /// <remarks>The channel locks digital IO
        /// channel DIO 2 until the scan list is reset.</remarks>
        /// <exception cref="System.ArgumentException"/>
        /// <exception cref="System.ArgumentOutOfRangeException"/>
        /// <exception cref="System.InvalidOperationException"/>
        public void ScanListAppendChannel(ChannelType2 type, RateRange1 rate)
        {
            if (type != ChannelType2.Rate)
            {
                throw new ArgumentException("invalid channel type", "type");
            }

            if (this.mRateChannelEnabled == true)
            {
                throw new InvalidOperationException("Duplicate channels.");
            }

            // The rate entry keeps 9 in the low byte and the range code from bit 8 up. Example:
            // Rate1000 gives 0x0609 = 1545.
            int newEntry = 9; // rate channel + range (bits 15 to 8)

            switch (rate)
            {
                case RateRange1.Rate50000: newEntry |= 0x0100; break;
                case RateRange1.Rate20000: newEntry |= 0x0200; break;
                case RateRange1.Rate10000: newEntry |= 0x0300; break;
                case RateRange1.Rate5000: newEntry |= 0x0400; break;
                case RateRange1.Rate2000: newEntry |= 0x0500; break;
                case RateRange1.Rate1000: newEntry |= 0x0600; break;
                case RateRange1.Rate500: newEntry |= 0x0700; break;
                case RateRange1.Rate200: newEntry |= 0x0800; break;
                case RateRange1.Rate100: newEntry |= 0x0900; break;
                case RateRange1.Rate50: newEntry |= 0x0A00; break;
                case RateRange1.Rate20: newEntry |= 0x0B00; break;
                case RateRange1.Rate10: newEntry |= 0x0C00; break;
                default: throw new ArgumentOutOfRangeException("rate");
            }

            // Here the type, duplicate and rate checks come before the state check. During
            // acquisition, a bad rate therefore throws ArgumentOutOfRangeException rather than
            // InvalidOperationException.
            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            this.mScanList.Add(newEntry);
            // This flag reserves DIO 2: SetDioStatesAsync refuses to make it an output, and
            // SetDioOutputValuesAsync masks it off, until ScanListReset clears the flag.
            this.mRateChannelEnabled = true;
        }

        /// <summary>
        /// Asynchronously writes the scan list to the device (can be cancelled).
        /// </summary>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <exception cref="System.MemberAccessException"/>
        /// <exception cref="System.InvalidOperationException"/>
        public async Task SendScanListAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            // default to the first analog channel
            if (mScanList.Count == 0)
            {
                // An empty list is filled with entry 0, which is analog channel 0 at gain code
                // zero. The local list keeps that entry after the call.
                mScanList.Add(0);
            }

            // slist x y
            // x is scan list position
            // y is value for the scan list position
            string cmd = null;
            for (var i = 0; i < mScanList.Count; i++)
            {
                // Each position is sent as its own command and waits for its echo. If one fails
                // partway, the device holds a mix of old and new entries and mScanByteSize keeps
                // its old value.
                cmd = "slist " + i + " " + mScanList[i];
                await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            }

            // ReadDataAsync frames scans with this size. Example: 3 entries give 6-byte scans.
            // Editing the list without sending it again leaves the old framing in place.
            this.mScanByteSize = mScanList.Count * 2; // two bytes per scan
        }

        /// <summary>
        /// Asynchronously sets the scan rate (can be cancelled).
        /// </summary>
        /// <param name="rate">The scan rate.</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <exception cref="System.ArgumentOutOfRangeException"/>
        /// <exception cref="System.MemberAccessException"/>
        /// <exception cref="System.InvalidOperationException"/>
        public async Task SetScanRateAsync(int rate, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (ScanRateRange.ContainsValue(rate) == false)
            {
                throw new ArgumentOutOfRangeException("rate");
            }

            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            var cmd = "srate " + rate;
            await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            // The stored rate is updated only after the device echoes the command. A failed or
            // cancelled command leaves the previous value.
            this.mScanRate = rate;
        }

        /// <summary>
        /// Asynchronously sets the filter mode (per channel, can be cancelled).
        /// </summary>
        /// <param name="analogChannel">The analog channel number.</param>
        /// <param name="mode">The filter mode.</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <exception cref="System.ArgumentOutOfRangeException"/>
        /// <exception cref="System.MemberAccessException"/>
        public async Task SetFilterAsync(int analogChannel, FilterMode1 mode, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (AnalogChannelsRange.ContainsValue(analogChannel) == false)
            {
                throw new ArgumentOutOfRangeException("analogChannel");
            }

            string filterArgType = "filter " + analogChannel + " ";
            switch (mode)
            {
                case FilterMode1.LastPoint: filterArgType += "0"; break;
                case FilterMode1.CicFilter: filterArgType += "1"; break;
                case FilterMode1.Maximum: filterArgType += "2"; break;
                case FilterMode1.Minimum: filterArgType += "3"; break;
                default: throw new ArgumentOutOfRangeException("mode");
            }

            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            // no post-validation
            await this.SendCommandWithReply(filterArgType, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Asynchronously sets the decimation factor (device-level filtering, can be cancelled).
        /// </summary>
        /// <param name="factor">The new decimation factor.</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <exception cref="System.ArgumentOutOfRangeException"/>
        /// <exception cref="System.MemberAccessException"/>
        /// <exception cref="System.InvalidOperationException"/>
        public async Task SetDecimationFactorAsync(int factor, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (DecimationFactorRange.ContainsValue(factor) == false)
            {
                throw new ArgumentOutOfRangeException("factor");
            }

            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            // no post-validation
            var cmd = "dec " + factor;
            await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            // As with the scan rate, the stored factor changes only after a successful reply.
            this.mDecimationFactor = factor;
        }

        /// <summary>
        /// Asynchronously sets the moving average factor (can be cancelled).
        /// </summary>
        /// <param name="factor">The new moving average factor.</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <exception cref="System.ArgumentOutOfRangeException"/>
        /// <exception cref="System.MemberAccessException"/>
        /// <exception cref="System.InvalidOperationException"/>
        public async Task SetRateChannelMovingAverageAsync(int factor, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (MovingAverageRange.ContainsValue(factor) == false)
            {
                throw new ArgumentOutOfRangeException("factor");
            }

            if (Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            var cmd = "ffl " + factor;

            await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Asynchronously writes the digital IO state for all digital channels (can be cancelled).
        /// </summary>
        /// <param name="states">An array of Booleans (true == output | false == input) where each
        /// element represents a digital channel (false is the default value).</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <exception cref="System.ArgumentNullException"/>
        /// <exception cref="System.ArgumentOutOfRangeException"/>
        /// <exception cref="System.MemberAccessException"/>
        /// <exception cref="System.InvalidOperationException"/>
        public async Task SetDioStatesAsync(bool[] states, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (states == null)
            {
                throw new ArgumentNullException("states");
            }

            if (states.Length != DigitalChannelsRange.Maximum + 1)
            {
                throw new ArgumentOutOfRangeException("states");
            }

            // verify pre-conditions that must be satisfied before commanding the device
            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            // DIO 6 carries the external trigger, DIO 2 the rate channel and DIO 3 the counter.
            // While those are in use, the lines cannot be made outputs, and the whole command is
            // refused rather than partly applied.
            if (states[6] == true && this.mExternalTriggerEnabled)
            {
                throw new InvalidOperationException("External trigger in use.");
            }

            if (states[2] == true && this.mRateChannelEnabled)
            {
                throw new InvalidOperationException("Rate channel in use.");
            }

            if (states[3] == true && this.mCounterChannelEnabled)
            {
                throw new InvalidOperationException("Counter channel in use.");
            }

            int outputMask = 0;

            // write the output-enable bits
            for (int i = 0; i <= DigitalChannelsRange.Maximum; i++)
            {
                if (states[i] == true)
                {
                    outputMask |= (1 << i);
                }
            }

            var cmd = "endo " + outputMask;

            // SendCommandWithReply refuses to run during acquisition. The command is written bare
            // so outputs can still change while streaming.
            if (this.IsAcquiring == true)
            {
                // just write the command with no reply
                var cmdTx = Encoding.UTF8.GetBytes(cmd + "\r");
                await this.Connection.WriteAsync(cmdTx, 0, cmdTx.Length, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Asynchronously sets the digital IO output values for all digital channels (can be cancelled).
        /// </summary>
        /// <param name="outputValues">An array of Booleans (true == high 5 VDC | false == low 0 VDC) where each
        /// element represents a digital channel (false is the default value).</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <exception cref="System.ArgumentNullException"/>
        /// <exception cref="System.ArgumentOutOfRangeException"/>
        /// <exception cref="System.MemberAccessException"/>
        /// <exception cref="System.InvalidOperationException"/>
        public async Task SetDioOutputValuesAsync(bool[] outputValues, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (outputValues == null)
            {
                throw new ArgumentNullException("outputValues");
            }

            if (outputValues.Length != DigitalChannelsRange.Maximum + 1)
            {
                throw new ArgumentOutOfRangeException("outputValues");
            }

            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            int outputMask = 0;

            // write output value bits
            for (int i = 0; i <= DigitalChannelsRange.Maximum; i++)
            {
                if (outputValues[i] == true)
                {
                    outputMask |= (1 << i);
                }
            }

            // clear the bits of DIOs reserved by the trigger, rate or counter channels
            if (outputValues[6] == true && this.mExternalTriggerEnabled)
            {
                // Unlike SetDioStatesAsync, a reserved line here is not an error. Its bit is
                // cleared and the other lines are still set.
                outputMask &= ~(1 << 6);
            }

            if (outputValues[2] == true && this.mRateChannelEnabled)
            {
                outputMask &= ~(1 << 2);
            }

            if (outputValues[3] == true && this.mCounterChannelEnabled)
            {
                outputMask &= ~(1 << 3);
            }

            var cmd = "dout " + outputMask;

            if (this.IsAcquiring == true)
            {
                // send command with no confirmation
                var cmdTx = Encoding.UTF8.GetBytes(cmd + "\r");
                await this.Connection.WriteAsync(cmdTx, 0, cmdTx.Length, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Asynchronously queries the digital IO values (can be cancelled).
        /// </summary>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <returns>An array of Booleans (true == high 5 V | false == low 0 V) where each
        /// element represents a digital channel.</returns>
        /// <exception cref="System.MemberAccessException"/>
        /// <exception cref="System.InvalidOperationException"/>
        /// <exception cref="System.IO.InvalidDataException"/>
        public async Task<bool[]> QueryDioValuesAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            // the reply is a decimal digital input bit mask
            var cmdReply = await this.SendCommandWithReply("din", cancellationToken).ConfigureAwait(false);
            // Cancellation is checked again after the reply, so a cancelled query throws even
            // though its reply has already been consumed.
            cancellationToken.ThrowIfCancellationRequested();

            if (cmdReply == null)
            {
                throw new InvalidDataException();
            }

            // The reply must be a plain decimal integer. Anything else makes int.Parse throw
            // FormatException.
            int iov = int.Parse(cmdReply, System.Globalization.NumberStyles.Integer);
            var diov = new bool[DigitalChannelsRange.Maximum + 1];

            // convert the bit mask into one bool per channel
            for (int i = 0; i <= DigitalChannelsRange.Maximum; i++)
            {
                diov[i] = ((iov & (1 << DigitalChannelsRange.Maximum + 1 - i)) != 0) ? true : false;
            }

            return diov;
        }

        /// <summary>
        /// Asynchronously sends the DI-4108 counter- and rate- channel reset command (can be cancelled).
        /// </summary>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <exception cref="System.MemberAccessException"/>
        /// <exception cref="System.InvalidOperationException"/>
        public async Task SendResetCounterAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            var cmd = "reset 1";

            // just send the command and wait for it to dispatch
            if (this.IsAcquiring == true)
            {
                // reset is allowed during a scan acquisition
                var cmdTx = Encoding.UTF8.GetBytes(cmd + "\r");
                // During acquisition, the reset is written without a reply for the same reason as
                // the LED and DIO commands.
                await this.Connection.WriteAsync(cmdTx, 0, cmdTx.Length, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Asynchronously reads data from the device (can be cancelled).
        /// </summary>
        /// <param name="buffer">Destination buffer.</param>
        /// <param name="offset">A zero-based offset in the buffer (based on the count of shorts).</param>
        /// <param name="count">Number of scans to read.</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <returns>The number of scans read.</returns>
        /// <exception cref="System.ArgumentNullException"/>
        /// <exception cref="System.ArgumentOutOfRangeException"/>
        /// <exception cref="System.ArgumentException"/>
        /// <exception cref="System.MemberAccessException"/>
        /// <exception cref="System.InvalidOperationException"/>
        /// <exception cref="System.DataMisalignedException"/>
        /// <exception cref="System.IO.IOException"/>
        public async Task<int> ReadDataAsync(short[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset");
            }

            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            // The check counts shorts rather than bytes: each scan needs one short per scan list
            // entry. Example: 3 entries, offset 10 and count 20 need at least 70 elements.
            if (buffer.Length < (offset + (count * mScanList.Count)))
            {
                throw new ArgumentException("Buffer overflow.");
            }

            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            if (this.IsAcquiring == false)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            // shift a partially read buffer to offset zero
            if (mBufferHead - mBufferTail < mScanByteSize)
            {
                // Compaction runs only when less than one whole scan is left. The leftover bytes
                // move to index zero so the next read can append after them. This way a scan split
                // across two USB reads is joined in place. Example: with 6-byte scans, head 100
                // and tail 96, the 4 leftover bytes move to 0..3 and head becomes 4.
                for (int i = 0; i < mBufferHead - mBufferTail; i++)
                {
                    this.mBuffer[i] = this.mBuffer[i + this.mBufferTail];
                }

                this.mBufferHead -= this.mBufferTail;
                this.mBufferTail = 0;

                // The read appends at most mPacketSize bytes after the leftover bytes. mBuffer
                // holds two maximum packets, and the leftover is always under one scan. So the
                // write fits, for example 5 leftover bytes plus 2048 is 2053 of 4096.
                var h1 = await this.Connection.ReadAsync(this.mBuffer,
                                                        this.mBufferHead,
                                                        this.mPacketSize,
                                                        cancellationToken)
                    .ConfigureAwait(false);

                cancellationToken.ThrowIfCancellationRequested();

                // A zero-length read returns 0 scans and leaves head and tail as compacted. The
                // caller is expected to call again.
                if (h1 <= 0) {
                    return 0; // give up the current loop
                }

                this.mBufferHead += h1;

                // look for a device status message: "stop 0<n><CR>"
                for (int i = mBufferHead - 1; i >= mBufferTail + 7; i--)
                {
                    if (mBuffer[i] != 0) {
                        if (mBuffer[i - 7] != 's' ||
                            mBuffer[i - 6] != 't' ||
                            mBuffer[i - 5] != 'o' ||
                            mBuffer[i - 4] != 'p' ||
                            mBuffer[i - 3] != ' ' ||
                            mBuffer[i - 2] != '0' ||
                            mBuffer[i + 0] != 0x0D ||
                            mBuffer[i + 1] != 0)
                        {
                            break;
                        }

                        i--; // the status code before <CR>
                        // The status digit picks the exception: '1' is a device buffer overflow,
                        // '2' is unstable communications and '3' is a synchronization error. Any
                        // other digit falls through to the break, and reading goes on.
                        if (mBuffer[i] == '1')
                        {
                            throw new OverflowException("Device buffer overflow.");
                        }

                        if (mBuffer[i] == '2')
                        {
                            throw new System.IO.IOException("Unstable communications.");
                        }

                        if (mBuffer[i] == '3')
                        {
                            throw new SynchronizationException("Synchronization error.");
                        }

                        break;
                    }
                }

                // reading bytes and odd shifts cause misalignments
                if (h1 % 2 != 0)
                {
                    // An odd-length read leaves half a sample at the end. The last byte is dropped
                    // first so head stays even, and then the caller gets the exception. The bytes
                    // already buffered are kept for the next call.
                    this.mBufferHead--;
                    throw new DataMisalignedException();
                }
            }

            // Only whole scans are handed out, so count is cut to what the buffer holds. Example:
            // 100 unread bytes with 6-byte scans gives 16 scans; the 4 extra bytes wait for the
            // next call. With less than one scan buffered, count becomes 0.
            if ((count * mScanByteSize) > (mBufferHead - mBufferTail))
            {
                count = (mBufferHead - mBufferTail) / mScanByteSize;
            }

            // This loop writes count times mScanList.Count shorts. That assumes mScanByteSize
            // equals two bytes per list entry, which holds only after SendScanListAsync has run on
            // the current list.
            int bufferSize = count * mScanList.Count;
            for (int i = 0; i < bufferSize; i++)
            {
                // Samples are little-endian, low byte first. Example: bytes 0x34 then 0x12 give
                // 0x1234 = 4660, and a high byte of 0x80 or more gives a negative short.
                buffer[offset + i] = (short)((mBuffer[mBufferTail + i * 2 + 1] << 8) | mBuffer[mBufferTail + i * 2 + 0]);
            }

            // The tail moves past exactly the scans copied out. The bytes between tail and head
            // stay unread until the next call.
            this.mBufferTail += (count * mScanByteSize);

            return count;
        }

        /// <summary>
        /// Asynchronously queries the device synchronized data returned on the Start command
        /// (can be cancelled).
        /// </summary>
        /// <param name="detail">The query result(s) mode.</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <returns>The synchronized data.</returns>
        /// <exception cref="System.ArgumentOutOfRangeException"/>
        /// <exception cref="System.MemberAccessException"/>
        /// <exception cref="System.InvalidOperationException"/>
        /// <exception cref="System.IO.InvalidDataException"/>
        public async Task<int[]> SyncGetAsync(SyncGetDetail1 detail, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            var cmd = "syncget ";

            switch (detail)
            {
                case SyncGetDetail1.PreferredTimingConstant: cmd += "0"; break;

                case SyncGetDetail1.ForcedResync: cmd += "1"; break;

                case SyncGetDetail1.TimeParameter: cmd += "2"; break;

                case SyncGetDetail1.ActiveTimingConstant: cmd += "3"; break;

                case SyncGetDetail1.PerformanceCharacteristics: cmd += "4"; break;

                default: throw new ArgumentOutOfRangeException("detail");
            }

            var cmdReply = await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);

            if (cmdReply == null)
            {
                throw new InvalidDataException();
            }

            int[] reply = null;

            switch (detail)
            {
                case SyncGetDetail1.PreferredTimingConstant:
                {
                        reply = new int[1];
                        // Every other detail replies with a single decimal integer.
                        reply[0] = int.Parse(cmdReply, System.Globalization.NumberStyles.Integer);
                    }
                break;

                case SyncGetDetail1.ForcedResync:
                    {
                        reply = new int[1];
                        reply[0] = int.Parse(cmdReply, System.Globalization.NumberStyles.Integer);
                    }
                    break;

                case SyncGetDetail1.TimeParameter:
                    {
                        reply = new int[1];
                        reply[0] = int.Parse(cmdReply, System.Globalization.NumberStyles.Integer);
                    }
                    break;

                case SyncGetDetail1.ActiveTimingConstant:
                    {
                        reply = new int[1];
                        reply[0] = int.Parse(cmdReply, System.Globalization.NumberStyles.Integer);
                    }
                    break;

                case SyncGetDetail1.PerformanceCharacteristics:
                {
                    // This detail replies with two space-separated decimal integers, for example
                    // "120 35" gives {120, 35}. A reply without a space makes the second index
                    // throw IndexOutOfRangeException.
                    var hotStartPerfChars = cmdReply.Split(' ');
                    reply = new int[2];
                    reply[0] = int.Parse(hotStartPerfChars[0], System.Globalization.NumberStyles.Integer);
                    reply[1] = int.Parse(hotStartPerfChars[1], System.Globalization.NumberStyles.Integer);;
                }
                break;
            }

            return reply;
        }

        /// <summary>
        /// Asynchronously sets the new PTC in the instrument EEPROM (can be cancelled).
        /// </summary>
        /// <param name="timingConstant">The new PTC value.</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <exception cref="System.ArgumentOutOfRangeException"/>
        /// <exception cref="System.MemberAccessException"/>
        /// <exception cref="System.InvalidOperationException"/>
        /// <exception cref="System.IO.InvalidDataException"/>
        public async Task SyncSetAsync(int timingConstant, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Zero is accepted here, while SyncStartAsync requires at least 1. Both cap the value
            // at 65535.
            if (timingConstant < 0 || timingConstant > 65535)
            {
                throw new ArgumentOutOfRangeException("timingConstant");
            }

            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            string cmd = "syncset " + timingConstant;
            await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Asynchronously initiates the sync procedure (can be cancelled).
        /// </summary>
        /// <param name="timeParameter">The time parameter.</param>
        /// <param name="cancellationToken">The task cancellation token.</param>
        /// <exception cref="System.ArgumentOutOfRangeException"/>
        /// <exception cref="System.MemberAccessException"/>
        /// <exception cref="System.InvalidOperationException"/>
        public async Task SyncStartAsync(int timeParameter, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // the time parameter must be positive
            if (timeParameter <= 0 || timeParameter > 65535)
            {
                throw new ArgumentOutOfRangeException("timeParameter");
            }

            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            string cmd = "syncstart " + timeParameter;
            byte[] cmdTx = null;

            // reset the local buffer
            mBufferHead = mBufferTail = 0;

            // ready to go, no reply
            cmdTx = Encoding.UTF8.GetBytes(cmd + "\r");
            // As with AcquisitionStartAsync, the driver enters the streaming state only after the
            // write completes. The external trigger flag is left unchanged, and
            // AcquisitionStopAsync is the way back to idle.
            await this.Connection.WriteAsync(cmdTx, 0, cmdTx.Length, cancellationToken).ConfigureAwait(false);

            // enable the 'data' method
            this.IsAcquiring = true;
        }

        /// <summary>
        /// Gets or sets the device connection.
        /// </summary>
        public IStreamableConnection Connection { get; set; }

        /// <summary>
        /// Releases all resources held by this instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged resources held by this instance.
        /// </summary>
        ~Protocol()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Releases the resources held by this instance.
        /// </summary>
        /// <param name="disposing">A value indicating if its being disposed
        /// from the Dispose() method or the destructor.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed == true)
            {
                return;
            }

            // The connection is disposed only on an explicit Dispose call. During finalization it
            // may already have been finalized itself.
            if (disposing == true && this.Connection != null)
            {
                var disposable = this.Connection as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }

                // Clearing the reference makes any later call throw MemberAccessException instead
                // of using a disposed connection.
                this.Connection = null;
            }

            // The flag makes repeated Dispose calls, and the finalizer after a Dispose, do
            // nothing.
            this._disposed = true;
        }

        /// <summary>
        /// Send command with Rx (not trigger-friendly).
        /// </summary>
        /// <param name="cmd">The command instruction.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Reply string on success, null otherwise.</returns>
        /// <exception cref="System.MemberAccessException"/> 
        protected async Task<string> SendCommandWithReply(string cmd, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (this.Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }

            // While acquiring, the device sends sample bytes, so a reply could not be told apart
            // from data. Commands allowed during acquisition write without waiting instead.
            if (this.IsAcquiring == true)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            // A reply longer than 1024 bytes cannot be held. Once the buffer is full, the read
            // count asked for drops to zero.
            const int MAX_LENGTH = 1024;
            var cmdReply = new byte[MAX_LENGTH];
            var cmdTx = Encoding.UTF8.GetBytes(cmd + '\r');
            bool cr1 = false;
            int cr2 = 0;

            try
            {
                await this.Connection.WriteAsync(cmdTx, 0, cmdTx.Length, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Abort() on cancel
                await this.Connection.FlushAsync();

                throw;
            }

            int timeoutOld = this.Connection.ReadTimeout;
            // A short 100 ms timeout lets the loop end soon after the device stops sending. The
            // caller's timeout is put back on every exit path below.
            this.Connection.ReadTimeout = 100;
            int rxCount = 0;
            int rxAccum = 0;
            do
            {
                try
                {
                    rxCount = await this.Connection.ReadAsync(cmdReply, rxAccum, MAX_LENGTH - rxAccum, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Abort() on cancel
                    await this.Connection.FlushAsync();
                    this.Connection.ReadTimeout = timeoutOld;

                    throw;
                }
                catch (Exception)
                {
                    // Any other read failure, including a timeout, restores the timeout and passes
                    // the exception on unchanged.
                    this.Connection.ReadTimeout = timeoutOld;

                    throw;
                }

                // The flag is cleared for each chunk. Only a CR inside the bytes just read ends
                // the loop.
                cr1 = false;
                for (int i = 0; i < rxCount; i++)
                {
                    if (cmdReply[rxAccum + i] == '\r')
                    {
                        cr1 = true; // end of reply found
                        // rxCount is cut to the bytes before the CR, so the CR and anything after
                        // it are not counted in rxAccum.
                        rxCount = i; // break loop
                        break;
                    }
                }

                rxAccum += rxCount;
            } while (rxCount > 0 && cr1 == false); // keep reading until a <CR> is returned

            this.Connection.ReadTimeout = timeoutOld;
            string cmdReplyEnc = Encoding.UTF8.GetString(cmdReply, 0, rxAccum);

            cancellationToken.ThrowIfCancellationRequested();

            // The device echoes the command first. A reply that does not start with the exact
            // command text is rejected, not parsed.
            if (cmdReplyEnc.Length < cmd.Length ||
                cmdReplyEnc.Substring(0, cmd.Length) != cmd)
            {
                throw new InvalidDataException();
            }

            // strip the echoed command and its separator
            cr2 = rxAccum - cmdTx.Length;
            // When fewer bytes arrived than the command plus CR, the result is null. Callers that
            // parse the reply turn that into InvalidDataException.
            return cr2 >= 0 ? cmdReplyEnc.Substring(cmdTx.Length, cr2) : null;
        }

        /// <summary>
        /// Flag: Has <see cref="Dispose()" /> already been called?
        /// </summary>
        private bool _disposed;
    }
}
