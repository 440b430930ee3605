using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Pribero.Collections;
using Pribero.Devices;
using Pribero.Protocols.Enums;


namespace Pribero.Protocols.DI245
{
    /// <summary>
    /// Text command protocol over an IStreamableConnection. Configuration and queries run only
    /// while idle and wait for an echoed reply. After a start command the stream carries binary
    /// scans, read by ReadDataAsync, until AcquisitionStopAsync drains it.
    /// </summary>
    /// <remarks>
    /// Wire facts (the family's ASCII protocol, as DI-2008; the x-rate and calibration-date
    /// commands are inferred, no code in the tree names them):
    /// <list type="bullet">
    /// <item>Commands are ASCII text ending in CR (no LF). A command answered with a reply is
    /// echoed as "&lt;cmd&gt;\r" (set commands) or "&lt;cmd&gt; &lt;value&gt;\r" (queries), within
    /// 100 ms, and nothing else is sent.</item>
    /// <item>"info 0" -> "info 0 PRIBERO"; "info 1" -> "info 1 2450"; "info 2" -> firmware revision
    /// in hexadecimal without 0x, non-zero (e.g. "info 2 6E"); "info 6" -> serial of at least 8
    /// characters; "info 7" -> calibration date as yyyy-MM-dd (e.g. "info 7 2024-03-15").</item>
    /// <item>"slist i v" (echo), position i from 0, entry v in decimal, as DI-2008. Analog channel
    /// 0-3: ch | 0x800 | g &lt;&lt; 8 for ±50 V (g 0), ±25 V (1), ±10 V (2), ±5 V (3), ±2.5 V (4),
    /// ±1 V (5); ch | g &lt;&lt; 8 without 0x800 for ±500 mV (0), ±250 mV (1), ±100 mV (2),
    /// ±50 mV (3), ±25 mV (4), ±10 mV (5). Thermocouple channel 0-3: ch | 0x1000 | t &lt;&lt; 8
    /// with B 0, E 1, J 2, K 3, N 4, R 5, S 6, T 7. Digital (all lines in one word): 8, always the
    /// last entry. An empty list is sent as "slist 0 0".</item>
    /// <item>"xrate af sf" (echo): the two x-rate divisors, each 0-255. Scans per second =
    /// 8000 / ((af + 3) * (sf + 1)) for af &gt; 0 and 8000 / (sf + 1) for af = 0 (sf 3 or more);
    /// a tenth of that with more than one analog or thermocouple channel listed.</item>
    /// <item>"start 0": no reply; binary scans follow at once. There is no packet-size command;
    /// the host reads at most 128 bytes at a time.</item>
    /// <item>Data: 16-bit little-endian words, one per scan-list entry in slist order (so the
    /// digital word is the last word of a scan), scans back to back, chunks of even length.
    /// Analog: two's complement over the selected range, -32768 is the range minimum and 32767
    /// the maximum. Thermocouple: the count -8191..8190 in bits 15..2 (count &lt;&lt; 2), mapped
    /// linearly over the type's range; -32768 means an open thermocouple and 32767 a cold-junction
    /// fault. Digital: input n in bit 8 + n.</item>
    /// <item>Errors while streaming: a chunk that ends "stop 0N\r" followed by zero bytes (e.g.
    /// "stop 0N\r\0\0", even length); N = 1 buffer overflow, 2 unstable communications.</item>
    /// <item>"stop": the instrument stops streaming and sends exactly "stop\r" and nothing after
    /// it, also when idle. The host drains until it sees "stop\r" within one read.</item>
    /// </list>
    /// </remarks>
    public class Protocol : IDisposable
    {
        public static double BaseClock { get; protected set; }
        public static IReadOnlyRange<int> XRateAFRange { get; protected set; }
        public static IReadOnlyRange<int> XRateSFRange { get; protected set; }
        public static IReadOnlyRange<int> AnalogChannelsRange { get; protected set; }
        public static IReadOnlyRange<int> ThermocoupleChannelsRange { get; protected set; }
        public static IReadOnlyRange<int> DigitalChannelsRange { get; protected set; }

        /// <summary>
        /// Limits used to validate arguments.
        /// </summary>
        static Protocol()
        {
            // Inferred: DI-2008's base clock. DI-2008 drops to a tenth (BaseClock2 = 800) with
            // more than one analog or thermocouple channel, the same rule as this device's
            // GetSampleRate. The fastest rate is BaseClock / 4 (af 0 and sf 3, or af 1 and sf 0).
            BaseClock = 8000.0;
            // Inferred maxima: the device keeps both divisors in bytes (checked casts in its
            // divisor table), so each runs up to 255. Both minima are 0 by the device's formulas:
            // the table holds af = 0 pairs, and its fastest rate BaseClock / (sf + 1 + 3) needs
            // sf = 0.
            XRateAFRange = new ReadOnlyRange<int>(0, 255);
            XRateSFRange = new ReadOnlyRange<int>(0, 255);
            // Four inputs, each analog or thermocouple: a scan of at most four such words plus
            // the digital word fills the device's five-word read buffer.
            AnalogChannelsRange = new ReadOnlyRange<int>(0, 3);
            ThermocoupleChannelsRange = new ReadOnlyRange<int>(0, 3);
            // Inferred: seven lines as in DI-2008; the device only needs bit 8 + n of one word.
            DigitalChannelsRange = new ReadOnlyRange<int>(0, 6);
        }
    
        protected Protocol()
        {
            // Room for 5 entries: 4 analog or thermocouple channels plus the digital word.
            mScanList = new List<int>(5);
            // Inferred: this model has no packet-size command, so reads use DI-2008's largest
            // packet, 128 bytes.
            mPacketSize = 128;
            // Twice the packet; ReadDataAsync relies on one scan's leftover plus a full packet
            // fitting.
            mBuffer = new byte[mPacketSize * 2];
            mBufferHead = mBufferTail = 0;
            // Matches the one entry appended below. From here on only SendScanListAsync changes
            // it; appending channels does not.
            mScanByteSize = 2;
            // A fresh object starts with a single analog channel 0 entry at Bipolar50000.
            ScanListReset();
            ScanListAppendChannel(ChannelType1.Analog, 0, AnalogRange1.Bipolar50000);
        }
    
        public Protocol(IStreamableConnection connection)
            : this()
        {
            if (connection == null)
                throw new ArgumentNullException("connection");
    
            Connection = connection;
            // Commands and stop-draining reads use 8-second timeouts. SendCommandWithReply lowers
            // the read timeout to 100 ms while it waits for a reply.
            Connection.ReadTimeout = Connection.WriteTimeout = 8000;
            Connection.FlushAsync();
        }

        ~Protocol()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    
        /// <summary>
        /// The finalizer path leaves Connection alone, since it may already have been finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;
        
            if (disposing)
            {
                if (Connection != null)
                {
                    (Connection as IDisposable)?.Dispose();
                    Connection = null;
                }
            }
        
            _disposed = true;
        }

        public async Task<string> QueryDeviceManufacturerAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (this.IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            string response = await SendCommandWithReply("info 0", cancellationToken).ConfigureAwait(false);
            if (response == null)
                throw new InvalidDataException();

            return response;
        }

        public async Task<string> QueryDeviceNameAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (this.IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            string response = await SendCommandWithReply("info 1", cancellationToken).ConfigureAwait(false);
            if (response == null)
                throw new InvalidDataException();

            return response;
        }

        public async Task<int> QueryFirmwareRevisionAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (this.IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            string response = await SendCommandWithReply("info 2", cancellationToken).ConfigureAwait(false);
            if (response == null)
                throw new InvalidDataException();

            // The firmware revision reply is hexadecimal: "6A" gives 106.
            return Int32.Parse(response, NumberStyles.HexNumber);
        }

        public async Task<string> QuerySerialAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (this.IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            string response = await SendCommandWithReply("info 6", cancellationToken).ConfigureAwait(false);
            if (response == null)
                throw new InvalidDataException();

            return response;
        }

        /// <summary>
        /// Inferred command: an info query like the other identity facts, "info 7", answered with
        /// the date as yyyy-MM-dd. A reply in another form throws FormatException.
        /// </summary>
        public async Task<DateTime> QueryCalibrationDateAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (this.IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            string response = await SendCommandWithReply("info 7", cancellationToken).ConfigureAwait(false);
            if (response == null)
                throw new InvalidDataException();

            return DateTime.ParseExact(response, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        public bool IsAcquiring { get; protected set; }

        public async Task AcquisitionStartAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (this.IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            string cmd = "start 0";
            byte[] cmdBytes = null;

            // Leftover bytes from an earlier run are discarded, so ReadDataAsync starts from an
            // empty buffer.
            mBufferHead = mBufferTail = 0;
            cmdBytes = Encoding.UTF8.GetBytes(cmd + "\r");

            // No reply is awaited, since the stream now carries samples. IsAcquiring is set only
            // after the write completes, so a failed write leaves the object idle.
            await Connection.WriteAsync(cmdBytes, 0, cmdBytes.Length, cancellationToken).ConfigureAwait(false);
            this.IsAcquiring = true;
        }

        /// <summary>
        /// There is no IsAcquiring check, so this runs in either state. Local buffer state and
        /// IsAcquiring are cleared only after the drain ends.
        /// </summary>
        public async Task AcquisitionStopAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            string cmd = "stop\r";
            byte[] bytes = Encoding.UTF8.GetBytes(cmd);

            // req: stop
            // resp: none
            await Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);

            // resp: stop\r
            // flush all outstanding data
            mBufferTail = mBufferHead = 0;
            int oldReadTO = Connection.ReadTimeout;
            int emptyReads = 0;
            // Each drain read may wait up to 8 seconds; the previous timeout is put back
            // afterwards.
            Connection.ReadTimeout = 8000;
            // Drains until the stop marker is seen, five reads in a row return no bytes, or a read
            // times out. Each read overwrites the buffer from index 0, so the samples read here
            // are discarded.
            do
            {
                try
                {
                    mBufferHead = await Connection.ReadAsync(mBuffer, 0, mPacketSize, cancellationToken).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    break;
                }

                if (mBufferHead == 0)
                {
                    ++emptyReads;
                    continue;
                }

                emptyReads = 0;
                // Scans the latest read backwards for the bytes "stop" followed by a carriage
                // return. The tail is 0 here, so stopping at index 4 keeps i - 4 inside the
                // buffer.
                for (int i = mBufferHead - 1; i >= mBufferTail + 4; --i)
                {
                    if (mBuffer[i] != 0 &&
                        mBuffer[i - 4] == (byte)'s' &&
                        mBuffer[i - 3] == (byte)'t' &&
                        mBuffer[i - 2] == (byte)'o' &&
                        mBuffer[i - 1] == (byte)'p' &&
                        mBuffer[i] == (byte)'\r')
                    {
                        mBufferHead = 0;
                        // Setting head to 0 and emptyReads to 5 makes the loop condition false,
                        // which ends the drain.
                        emptyReads = 5;
                        break;
                    }
                }
            } while (mBufferHead > 0 || emptyReads < 5);

            Connection.ReadTimeout = oldReadTO;

            // clear response
            mBufferTail = mBufferHead = 0;
            this.IsAcquiring = false;
        }
    
        /// <summary>
        /// Clears only the local list; the device keeps its previous list until SendScanListAsync
        /// runs.
        /// </summary>
        public void ScanListReset()
        {
            if (this.IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            mScanList.Clear();
        }
    
        public void ScanListAppendChannel(ChannelType1 type)
        {
            if (IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            switch (type)
            {
                case ChannelType1.Digital:
                    // See if a digital channel was already added.
                    for (int idx = 0; idx < mScanList.Count; ++idx)
                    {
                        // A digital entry has 8 in its low nibble, and only one is allowed.
                        if ((mScanList[idx] & 0x0F) == 8)
                            throw new InvalidOperationException("Duplicate channels.");
                    }

                    mScanList.Add(8);
                    break;
                default:
                    throw new ArgumentException("invalid channel type", "type");
            }
        }
    
        public void ScanListAppendChannel(ChannelType1 type, int channelNumber, AnalogRange1 gain)
        {
            if (type != ChannelType1.Analog)
                throw new ArgumentException("invalid channel type", "type");

            if (!AnalogChannelsRange.ContainsValue(channelNumber))
                throw new ArgumentOutOfRangeException("channelNumber");

            if (IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            // See if the analog channel was already added.
            for (int idx = 0; idx < mScanList.Count; ++idx)
            {
                // Analog and thermocouple entries share the low nibble, so a channel number can
                // appear only once across both kinds. Digital (8) never matches channels 0 to 3.
                if ((mScanList[idx] & 0x0F) == channelNumber)
                    throw new InvalidOperationException("Duplicate channels.");
            }

            // Entry layout (inferred from DI-2008, which has the same twelve ranges): the low
            // nibble is the channel, bits 8–10 hold the range code, and 0x800 marks the 50000 to
            // 1000 group. Bipolar500 has code 0 and no flag. Bipolar25000 on channel 2 gives
            // 0x902, sent as 2306.
            int entry = channelNumber;

            switch (gain)
            {
                case AnalogRange1.Bipolar50000:
                    entry |= 0x800;
                    goto case AnalogRange1.Bipolar500;
                case AnalogRange1.Bipolar25000:
                    entry |= 0x800;
                    entry |= 0x100;
                    goto case AnalogRange1.Bipolar500;
                case AnalogRange1.Bipolar10000:
                    entry |= 0x800;
                    entry |= 0x200;
                    goto case AnalogRange1.Bipolar500;
                case AnalogRange1.Bipolar5000:
                    entry |= 0x800;
                    entry |= 0x0300;
                    goto case AnalogRange1.Bipolar500;
                case AnalogRange1.Bipolar2500:
                    entry |= 0x800;
                    entry |= 0x0400;
                    goto case AnalogRange1.Bipolar500;
                case AnalogRange1.Bipolar1000:
                    entry |= 0x800;
                    entry |= 0x0500;
                    goto case AnalogRange1.Bipolar500;
                case AnalogRange1.Bipolar250:
                    entry |= 0x100;
                    goto case AnalogRange1.Bipolar500;
                case AnalogRange1.Bipolar100:
                    entry |= 0x200;
                    goto case AnalogRange1.Bipolar500;
                case AnalogRange1.Bipolar50:
                    entry |= 0x0300;
                    goto case AnalogRange1.Bipolar500;
                case AnalogRange1.Bipolar25:
                    entry |= 0x0400;
                    goto case AnalogRange1.Bipolar500;
                case AnalogRange1.Bipolar10:
                    entry |= 0x0500;
                    goto case AnalogRange1.Bipolar500;
                case AnalogRange1.Bipolar500:
                    InsertBeforeDigital(entry);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("gain");
            }
        }
    
        public void ScanListAppendChannel(ChannelType1 type, int channelNumber, ThermocoupleRange1 tcType)
        {
            if (type != ChannelType1.Thermocouple)
                throw new ArgumentException("invalid channel type", "type");

            if (!ThermocoupleChannelsRange.ContainsValue(channelNumber))
                throw new ArgumentOutOfRangeException("channelNumber");

            if (IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            // See if the analog channel was already added.
            for (int idx = 0; idx < mScanList.Count; ++idx)
            {
                if ((mScanList[idx] & 0x0F) == channelNumber)
                    throw new InvalidOperationException("Duplicate channels.");
            }

            // 0x1000 marks a thermocouple entry, and bits 8–10 hold the type, with B as 0 (as in
            // DI-2008). Type K on channel 3 gives 0x1303, sent as 4867.
            int entry = channelNumber | 0x1000;

            switch (tcType)
            {
                case ThermocoupleRange1.E:
                    entry |= 0x100;
                    goto case ThermocoupleRange1.B;
                case ThermocoupleRange1.J:
                    entry |= 0x200;
                    goto case ThermocoupleRange1.B;
                case ThermocoupleRange1.K:
                    entry |= 0x300;
                    goto case ThermocoupleRange1.B;
                case ThermocoupleRange1.N:
                    entry |= 0x400;
                    goto case ThermocoupleRange1.B;
                case ThermocoupleRange1.R:
                    entry |= 0x500;
                    goto case ThermocoupleRange1.B;
                case ThermocoupleRange1.S:
                    entry |= 0x600;
                    goto case ThermocoupleRange1.B;
                case ThermocoupleRange1.T:
                    entry |= 0x700;
                    goto case ThermocoupleRange1.B;
                case ThermocoupleRange1.B:
                    InsertBeforeDigital(entry);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("tcType");
            }
        }

        /// <summary>
        /// The device reads every digital input from the last word of a scan, so the digital entry
        /// stays last: analog and thermocouple entries go in front of it, in the order appended.
        /// Digital, then analog 0, is listed as analog 0, digital.
        /// </summary>
        private void InsertBeforeDigital(int entry)
        {
            int at = mScanList.Count;
            if (at > 0 && (mScanList[at - 1] & 0x0F) == 8)
                --at;

            mScanList.Insert(at, entry);
        }
    
        public async Task SendScanListAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            // An empty list is sent as a single entry 0, which is analog channel 0 with range code
            // 0. The device therefore always receives at least one entry.
            if (mScanList.Count == 0)
                mScanList.Add(0);

            string cmd = null;

            for (int idx = 0; idx < mScanList.Count; ++idx)
            {
                // Entry values are sent in decimal, for example "slist 0 2306".
                cmd = String.Concat("slist ", idx.ToString(), " ", mScanList[idx]);
                await SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            }

            // Each entry takes two bytes per scan. This is updated only after every entry was
            // accepted. If a command fails partway, the device holds part of the new list while
            // this keeps its old value.
            mScanByteSize = mScanList.Count * 2;
        }

        /// <summary>
        /// Sends both x-rate divisors in one inferred command, "xrate af sf", in the style of the
        /// family's "srate n".
        /// </summary>
        public async Task SetXRateAsync(int af, int sf, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (!XRateAFRange.ContainsValue(af))
                throw new ArgumentOutOfRangeException("af");

            if (!XRateSFRange.ContainsValue(sf))
                throw new ArgumentOutOfRangeException("sf");

            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            string cmd = "xrate " + af.ToString() + " " + sf.ToString();
            await SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Copies up to count whole scans into buffer and returns how many were copied. 0 means the
        /// connection returned no bytes or less than one scan is buffered.
        /// </summary>
        public async Task<int> ReadDataAsync(short[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (buffer == null)
                throw new ArgumentNullException("buffer");

            if (offset < 0)
                throw new ArgumentOutOfRangeException("offset");

            if (count < 0)
                throw new ArgumentOutOfRangeException("count");

            // buffer must hold count × scan-list entries samples from offset. This check uses
            // mScanList.Count while the copy below steps by mScanByteSize. The two agree only once
            // SendScanListAsync has sent the current list.
            if (buffer.Length < offset + (count * mScanList.Count))
                throw new ArgumentException("Buffer overflow.");

            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (!IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            // A refill happens only when less than one full scan is buffered. The unread bytes are
            // first moved to the front. At most 9 bytes can remain (5 entries × 2 − 1), so a
            // further read of up to 128 bytes fits in the 256-byte buffer.
            if (((mBufferHead - mBufferTail) < mScanByteSize))
            {
                for (int i = 0; i < mBufferHead - mBufferTail; ++i)
                    mBuffer[i] = mBuffer[i + mBufferTail];

                mBufferHead = mBufferHead - mBufferTail;
                mBufferTail = 0;
                int count2 = await Connection.ReadAsync(mBuffer, mBufferHead, mPacketSize, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                if (count2 <= 0)
                    return 0;

                mBufferHead += count2;
                // Only the last nonzero byte in the buffer is examined. Trailing zero bytes are
                // skipped, and the first nonzero byte found either ends a status trailer or stops
                // the search. A trailer is "stop 0", one status digit, a carriage return and a
                // zero byte. Digit 1 raises OverflowException and 2 IOException; any other digit
                // is ignored.
                for (int j = mBufferHead - 1; j >= mBufferTail + 7; --j)
                {
                    if (mBuffer[j] != 0)
                    {
                        if (mBuffer[j - 7] != (byte)'s' ||
                            mBuffer[j - 6] != (byte)'t' ||
                            mBuffer[j - 5] != (byte)'o' ||
                            mBuffer[j - 4] != (byte)'p' ||
                            mBuffer[j - 3] != (byte)' ' ||
                            mBuffer[j - 2] != (byte)'0' ||
                            mBuffer[j] != (byte)'\r' ||
                            mBuffer[j + 1] != (byte)'\0')
                            break;

                        --j;
                        if (mBuffer[j] == (byte)'1')
                            throw new OverflowException("Device buffer overflow.");

                        if (mBuffer[j] == (byte)'2')
                            throw new IOException("Unstable communications.");

                        break;
                    }
                }
                if (count2 % 2 != 0)
                {
                    // The stray byte is left out of the buffer before throwing, so the next call
                    // resumes on whole 16-bit samples.
                    mBufferHead = mBufferHead - 1;
                    throw new DataMisalignedException();
                }
            }

            // count is in scans, not samples, and is clamped to the whole scans on hand. With 40
            // bytes buffered and a 3-entry scan list (6 bytes per scan), 6 scans are returned and
            // 4 bytes wait for the next call. A refill shorter than one scan returns 0 without
            // error.
            if (count * mScanByteSize > mBufferHead - mBufferTail)
                count = (mBufferHead - mBufferTail) / mScanByteSize;

            for (int k = 0, lmt = count * mScanList.Count; k < lmt; ++k)
                buffer[offset + k] = (short)((mBuffer[mBufferTail + k * 2 + 1] << 8) | mBuffer[mBufferTail + k * 2]);

            mBufferTail += count * mScanByteSize;
            return count;
        }

        /// <summary>
        /// Sends one carriage-return terminated command, then reads into a 1024-byte buffer until a
        /// carriage return or a zero-byte read. Refused while acquiring, because the stream then
        /// carries sample data.
        /// </summary>
        protected async Task<string> SendCommandWithReply(string cmd, CancellationToken cancellationToken)
        {
            const int bufferLength = 1024;
            byte[] buffer = new byte[bufferLength];
            int offset = 0;
            int count = 0;
            bool eol = false;

            cancellationToken.ThrowIfCancellationRequested();
            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (this.IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            byte[] cmdBytes = Encoding.UTF8.GetBytes(cmd + "\r");

            try
            {
                await Connection.WriteAsync(cmdBytes, 0, cmdBytes.Length, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex)
            {
                // On cancellation the connection is flushed, and the exception is rethrown with
                // its original stack trace kept by ExceptionDispatchInfo.
                await Connection.FlushAsync().ConfigureAwait(false);
                ExceptionDispatchInfo edi = ExceptionDispatchInfo.Capture(ex);
                edi.Throw();
            }

            int oldTimeout = Connection.ReadTimeout;

            // The reply is gathered in 100 msec chunks until one of them contains the <CR>
            // terminator.
            Connection.ReadTimeout = 100;

            do
            {
                try
                {
                    count = await Connection.ReadAsync(buffer, offset, buffer.Length - offset, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException ex)
                {
                    await Connection.FlushAsync().ConfigureAwait(false);
                    // Every exit from the read loop restores the caller's timeout, which was
                    // lowered to 100 ms above.
                    Connection.ReadTimeout = oldTimeout;
                    ExceptionDispatchInfo edi = ExceptionDispatchInfo.Capture(ex);
                    edi.Throw();
                }
                catch (Exception)
                {
                    Connection.ReadTimeout = oldTimeout;
                    throw;
                }

                for (int cnt = 0; cnt < count; ++cnt)
                {
                    if (buffer[offset + cnt] == 0x0D)
                    {
                        eol = true;
                        // The carriage return itself is excluded from the reply.
                        count = cnt;
                        break;
                    }
                }

                offset += count;
            } while ((count > 0) && !eol);

            Connection.ReadTimeout = oldTimeout;
            count = offset;
            string str = Encoding.UTF8.GetString(buffer, 0, count);
            cancellationToken.ThrowIfCancellationRequested();

            // make sure the response echoes the request
            if (str.Length < cmd.Length || str.Substring(0, cmd.Length) != cmd)
            {
                // this is not our response, throw our response out
                throw new InvalidDataException();
            }

            // extract the information reply
            if (count - cmdBytes.Length < 0)
                return null;

            // The reply text follows the echoed command plus one more character. For "info 7" (7
            // bytes with the carriage return) and a received "info 7 2024-03-15", the result is
            // "2024-03-15". A bare echo such as "xrate 1 9" is 9 characters against 10 command
            // bytes, so it returns null. Byte and character counts match only because every
            // command is ASCII.
            return str.Substring(cmdBytes.Length, count - cmdBytes.Length);
        }

        private bool _disposed;
        protected List<int> mScanList;
        protected byte[] mBuffer;
        /// <summary>
        /// Unread data lies between mBufferTail and mBufferHead in mBuffer. Both are reset to 0
        /// whenever acquisition starts or stops.
        /// </summary>
        protected int mBufferHead;
        protected int mBufferTail;
        protected int mPacketSize;
        protected int mScanByteSize;

        public IStreamableConnection Connection { get; set; }
    }
}
