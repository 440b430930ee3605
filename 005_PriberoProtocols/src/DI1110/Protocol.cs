/*
 * Drives one instrument over an IStreamableConnection, with two phases that share the fields
 * below. While idle, configuration calls go through SendCommandWithReply, which writes the command
 * and requires the instrument's echo. The scan list is built locally in mScanList and sent with
 * SendScanListAsync, which also fixes mScanByteSize, the scan size ReadDataAsync relies on. So the
 * list must be sent after each change and before AcquisitionStartAsync. Once IsAcquiring is true,
 * ReadDataAsync decodes words through mBuffer between mBufferTail and mBufferHead, and only DIO
 * and counter-reset commands may still be written. AcquisitionStopAsync drains the stream and
 * returns to the idle phase.
 */
using Pribero.Collections;
using Pribero.Devices;
using Pribero.Protocols.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable CS1591 // documentation

namespace Pribero.Protocols.DI1110
{
    /// <summary>
    /// Wraps one instrument connection. Configuration commands wait for an echoed reply and are
    /// refused while acquiring. During acquisition the stream carries only sample data, read
    /// through ReadDataAsync.
    /// </summary>
    /// <remarks>
    /// Wire facts (the family's ASCII protocol; the scan-list API of DI2108, the start command of
    /// DI1100):
    /// <list type="bullet">
    /// <item>Every command is ASCII text ending in CR (no LF). A command answered with a reply is
    /// echoed back as "&lt;cmd&gt;\r" (set commands) or "&lt;cmd&gt; &lt;value&gt;\r" (queries),
    /// within 100 ms.</item>
    /// <item>"info 0" -> "info 0 PRIBERO"; "info 1" -> "info 1 1110"; "info 2" -> firmware
    /// revision in hexadecimal without 0x, non-zero (e.g. "info 2 6E"); "info 6" -> serial of at
    /// least 8 characters.</item>
    /// <item>"slist i v" (echo): position i from 0, entry v in decimal. Analog channel 0-3: v = the
    /// channel number, no gain. Digital (all lines in one word): 8. Rate: 9 | r &lt;&lt; 8 with r
    /// = 1 (50000 Hz) ... 12 (10 Hz). Counter: 10. An empty list is sent as "slist 0 0".</item>
    /// <item>"srate n" (echo): clock divisor 375-65535; scans per second = 60 MHz / n.</item>
    /// <item>"ps n" (echo): packet size 16 &lt;&lt; n bytes, n = 0-5 (16-512 bytes).</item>
    /// <item>"ffl n" (echo): rate channel moving average 1-64.</item>
    /// <item>"endo m" (echo): bit i set makes DIO i an output. "dout m" (echo): bit i is the level
    /// of DIO i; DIO 2 (rate) and DIO 3 (counter) are cleared while those inputs are listed.
    /// "reset 1" (echo): resets the counter. While acquiring, "endo", "dout" and "reset 1" are
    /// written without reading a reply, so the instrument must not echo them into the data.</item>
    /// <item>"din" -> "din m": decimal mask; DIO i is bit (7 - i), so DIO 0 is bit 7 and DIO 6 is
    /// bit 1.</item>
    /// <item>"start 0" (normal) or "start 1" (reserved): no reply; binary scans follow at once.</item>
    /// <item>Data: 16-bit little-endian words, one per scan-list entry in slist order, scans back to
    /// back, chunks of even length. Analog: 12-bit count left-justified (count &lt;&lt; 4, the host
    /// divides by 16), -2048..2047 for -10..+10 V. Digital: DIO n in bit 8 + n. Rate: value + 32768
    /// is 0..65535 over the selected frequency range. Counter: value + 32768 is the count
    /// 0..65535.</item>
    /// <item>"stop": the instrument stops streaming and sends exactly "stop\r" and nothing after it,
    /// also when idle. The host drains until it sees "stop\r" within one read. No error trailer
    /// ("stop 0N") is checked in the data.</item>
    /// </list>
    /// </remarks>
    public class Protocol : IDisposable
    {
        /// <summary>
        /// Encoded scan list entries in the order they are sent. The low four bits identify the
        /// input, and the duplicate checks compare only those bits. For example, a rate entry at
        /// 1000 Hz is 9 | 1536 = 1545, and 1545 &amp; 0xf = 9.
        /// </summary>
        protected List<int> mScanList;
        /// <summary>
        /// Set when a rate entry is appended and cleared by ScanListReset. It blocks a second rate
        /// entry, makes SetDioStatesAsync refuse DIO 2 as an output, and makes
        /// SetDioOutputValuesAsync clear bit 2.
        /// </summary>
        protected bool mRateChannelEnabled;
        /// <summary>
        /// Same as the rate flag, but for the counter entry and DIO 3.
        /// </summary>
        protected bool mCounterChannelEnabled;
        /// <summary>
        /// Raw bytes received during acquisition. It is twice the largest packet, so a partial scan
        /// carried over plus one full packet always fit.
        /// </summary>
        protected byte[] mBuffer;
        /// <summary>
        /// Index one past the last received byte in mBuffer; the bytes from mBufferTail up to here
        /// are received but not yet decoded.
        /// </summary>
        protected int mBufferHead;
        /// <summary>
        /// Index of the next byte ReadDataAsync decodes.
        /// </summary>
        protected int mBufferTail;
        /// <summary>
        /// Byte count requested by each read in ReadDataAsync and AcquisitionStopAsync. The
        /// constructor sets it to the largest packet size, and no method here changes it
        /// afterwards.
        /// </summary>
        protected int mPacketSize;
        /// <summary>
        /// Bytes per scan, two per scan list entry. Only SendScanListAsync recomputes it, so it
        /// reflects the list last sent, not later appends.
        /// </summary>
        protected int mScanByteSize;
        /// <summary>
        /// Last clock divisor accepted by the instrument. The initial 65535 corresponds to 6e7 /
        /// 65535, about 915.5 scans per second.
        /// </summary>
        protected int mScanRate;

        /// <summary>
        /// Runs once before any instance exists. The instance constructor depends on it, because it
        /// sizes mBuffer and mPacketSize from PacketSizeRange.
        /// </summary>
        static Protocol()
        {
            // 60 MHz with divisors 375-65535, as in DI1120 and DI2108: 6e7 / 375 = 160000, the
            // per-channel limit the device enforces.
            BaseClock = 60000000.0;
            // Inferred: the largest packet follows DI2108, whose scan-list API this model shares.
            // The device's read comment ("a 256-word buffer", PacketSizeRange.Maximum / 2 words)
            // also gives 512.
            PacketSizeRange = new ReadOnlyRange<int>(16, 512);
            // Clock divisor limits; at the slow end 6e7 / 65535 is about 915.5 scans per second.
            ScanRateRange = new ReadOnlyRange<int>(375, 65535);
            // The averaging factors 1-64 of the frequency input.
            MovingAverageRange = new ReadOnlyRange<int>(1, 64);
            // Inferred: four analog inputs, as in DI1100 and DI1120 (same 12-bit analog part as
            // DI1100).
            AnalogChannelsRange = new ReadOnlyRange<int>(0, 3);
            // Inferred from DI1120 and DI2108: seven lines, with DIO 2 shared by the rate input
            // and DIO 3 by the counter.
            DigitalChannelsRange = new ReadOnlyRange<int>(0, 6);
            // There is a single rate input, numbered 1.
            RateChannelsRange = new ReadOnlyRange<int>(1, 1);
            // There is a single counter input, numbered 1.
            CounterChannelsRange = new ReadOnlyRange<int>(1, 1);
        }

        /// <summary>
        /// Sets the idle default state: a scan list holding only analog channel 0, matching the
        /// two-byte scan size, with the largest packet size and divisor.
        /// </summary>
        protected Protocol()
        {
            // Capacity 7 covers four analog channels plus the digital, rate and counter entries.
            mScanList = new List<int>(7);
            mRateChannelEnabled
                = mCounterChannelEnabled
                = false;
            // 2 * 512 = 1024 bytes, the capacity the refill in ReadDataAsync relies on.
            mBuffer = new byte[PacketSizeRange.Maximum * 2];
            mBufferHead = mBufferTail = 0;
            mPacketSize = PacketSizeRange.Maximum;
            // Two bytes for the single analog entry appended below.
            mScanByteSize = 2 * 1;
            mScanRate = ScanRateRange.Maximum;
            // IsAcquiring is still false here, so the reset cannot throw.
            ScanListReset();
            ScanListAppendChannel(ChannelType2.Analog, 0);
        }

        /// <summary>
        /// Binds the instance to an open connection. The default scan list from the protected
        /// constructor is already in place, but it has not been sent to the instrument.
        /// </summary>
        public Protocol(IStreamableConnection connection)
            : this()
        {
            // A null connection is rejected at once rather than on the first command.
            Connection = connection ?? throw new ArgumentNullException("connection");
            // Eight seconds for both directions. SendCommandWithReply shortens the read timeout to
            // 100 ms for each reply and then restores this value.
            Connection.ReadTimeout
                = Connection.WriteTimeout
                = 8000;
            // The returned task is not awaited, so the constructor returns without waiting for the
            // flush.
            Connection.FlushAsync();
        }

        /// <summary>
        /// Returns the text after the echoed "info 0 ", for example "PRIBERO".
        /// </summary>
        public async Task<string> QueryDeviceManufacturerAsync(
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            // SendCommandWithReply has already checked that the reply starts with the command. It
            // returns null when nothing follows the echo.
            string reply = await SendCommandWithReply("info 0", cancellationToken)
                .ConfigureAwait(false);
            if (reply == null)
            {
                throw new InvalidDataException();
            }
            return reply;
        }

        /// <summary>
        /// Returns the text after the echoed "info 1 ", for example "1110".
        /// </summary>
        public async Task<string> QueryDeviceNameAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            string reply = await SendCommandWithReply("info 1", cancellationToken)
                .ConfigureAwait(false);
            if (reply == null)
            {
                throw new InvalidDataException();
            }
            return reply;
        }

        /// <summary>
        /// Returns the revision parsed from hexadecimal text.
        /// </summary>
        public async Task<int> QueryFirmwareRevisionAsync(
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            string reply = await SendCommandWithReply("info 2", cancellationToken)
                .ConfigureAwait(false);
            if (reply == null)
            {
                throw new InvalidDataException();
            }
            // For example, "6E" parses to 110. Text that is not hexadecimal makes int.Parse throw
            // FormatException.
            return int.Parse(reply, NumberStyles.HexNumber);
        }

        /// <summary>
        /// Returns the text after "info 6 " unchanged; its length is not checked.
        /// </summary>
        public async Task<string> QuerySerialAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            string reply = await SendCommandWithReply("info 6", cancellationToken)
                .ConfigureAwait(false);
            if (reply == null)
            {
                throw new InvalidDataException();
            }
            return reply;
        }

        /// <summary>
        /// Only the six sizes 16 &lt;&lt; n for n = 0-5 are accepted. The size is validated before
        /// the connection and state checks.
        /// </summary>
        public async Task SetPacketSizeAsync(int size, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var cmd = "ps ";
            // Maps the size to its exponent n. For example, 256 = 16 << 4 sends "ps 4".
            switch (size)
            {
                case 16: cmd += "0"; break;
                case 32: cmd += "1"; break;
                case 64: cmd += "2"; break;
                case 128: cmd += "3"; break;
                case 256: cmd += "4"; break;
                case 512: cmd += "5"; break;
                default:
                    throw new ArgumentOutOfRangeException("size");
            }
            if (Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            // A set command echoes only itself, so the returned null is ignored. mPacketSize is
            // left as it was.
            await SendCommandWithReply(cmd, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Becomes true only after the start command is written, and false only after
        /// AcquisitionStopAsync finishes draining. All idle-only commands check it.
        /// </summary>
        public bool IsAcquiring
        {
            get;
            protected set;
        }

        /// <summary>
        /// Begins streaming with the scan list and rate already sent; ReadDataAsync may be called
        /// once this returns.
        /// </summary>
        public async Task AcquisitionStartAsync(
            AcquisitionStartMode1 mode,
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            var cmd = "start ";
            byte[] bytes = null;
            // Bytes left over from an earlier acquisition must not be decoded as new scans.
            mBufferHead = mBufferTail = 0;
            switch (mode)
            {
                case AcquisitionStartMode1.Normal:
                    cmd += "0";
                    break;
                case AcquisitionStartMode1.Reserved:
                    cmd += "1";
                    break;
                default:
                    throw new ArgumentOutOfRangeException("mode");
            }
            // The start command is written directly, because no echo comes back; binary scans
            // follow at once and would break the reply check in SendCommandWithReply.
            bytes = Encoding.UTF8.GetBytes(cmd + "\r");
            await Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken)
                .ConfigureAwait(false);
            // If the write throws, the flag stays false and the instance remains idle.
            IsAcquiring = true;
        }

        /// <summary>
        /// Stops streaming and discards everything up to the instrument's stop reply. There is no
        /// IsAcquiring check, so it also runs while idle.
        /// </summary>
        public async Task AcquisitionStopAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            var cmd = "stop\r";
            byte[] bytes = Encoding.UTF8.GetBytes(cmd);
            await Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken)
                .ConfigureAwait(false);
            // Any scans still buffered are dropped.
            mBufferTail = mBufferHead = 0;
            int oldReadTO = Connection.ReadTimeout;
            int emptyReads = 0;
            // Each drain read may wait up to eight seconds; the caller's timeout is restored
            // afterwards.
            Connection.ReadTimeout = 8000;
            // Each read overwrites mBuffer from index 0, so mBufferHead holds the byte count of
            // this read only.
            do
            {
                try
                {
                    mBufferHead = await Connection.ReadAsync(
                        mBuffer, 0, mPacketSize, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    // A read timeout means the stream has gone quiet, so draining ends.
                    break;
                }
                // Zero-byte reads are counted, and five in a row end the loop through the while
                // condition.
                if (mBufferHead == 0)
                {
                    ++emptyReads;
                    continue;
                }
                emptyReads = 0;
                // Searches backwards for "stop" followed by CR, ending at i. Only a terminator
                // that lies entirely within one read is found.
                for (int i = mBufferHead - 1; i >= mBufferTail + 4; --i)
                {
                    if (mBuffer[i] != 0
                        && mBuffer[i - 4] == (byte)'s'
                        && mBuffer[i - 3] == (byte)'t'
                        && mBuffer[i - 2] == (byte)'o'
                        && mBuffer[i - 1] == (byte)'p'
                        && mBuffer[i] == 13)
                    {
                        // Forcing both values makes the while condition false, so the loop exits
                        // after the break.
                        mBufferHead = 0;
                        emptyReads = 5;
                        break;
                    }
                }
            }
            while (mBufferHead > 0 || emptyReads < 5);
            // The caller's read timeout is restored, and the indexes are cleared for the next
            // acquisition.
            Connection.ReadTimeout = oldReadTO;
            mBufferTail = mBufferHead = 0;
            IsAcquiring = false;
        }

        /// <summary>
        /// Clears the local list and both flags. The instrument keeps its last list until
        /// SendScanListAsync runs again.
        /// </summary>
        public void ScanListReset()
        {
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            mScanList.Clear();
            mRateChannelEnabled = false;
            mCounterChannelEnabled = false;
        }

        /// <summary>
        /// Appends the digital word or the counter entry, which take no channel number. Any other
        /// type throws ArgumentException.
        /// </summary>
        public void ScanListAppendChannel(ChannelType2 type)
        {
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            // Scan list entry codes: analog 0-3 as their channel number, digital 8, rate 9 with
            // its range in bits 8-11, and counter 10.
            if (type == ChannelType2.Digital)
            {
                // The digital entry has no flag, so a duplicate is found by scanning for low bits
                // 8. Analog entries (0-3), rate (9) and counter (10) never match.
                for (int i = 0; i < mScanList.Count; ++i)
                {
                    if ((mScanList[i] & 0xf) == 8)
                    {
                        throw new InvalidOperationException("Duplicate channels.");
                    }
                }
                mScanList.Add(8);
                return;
            }
            else if (type == ChannelType2.Counter)
            {
                // The counter uses its flag instead of a scan, because its entry is the plain
                // value 10.
                if (mCounterChannelEnabled)
                {
                    throw new InvalidOperationException("Duplicate channels.");
                }
                mScanList.Add(10);
                mCounterChannelEnabled = true;
                return;
            }
            throw new ArgumentException("invalid channel type", "type");
        }

        /// <summary>
        /// Appends analog channel 0-3. The type, range and state checks run in that order.
        /// </summary>
        public void ScanListAppendChannel(ChannelType2 type, int channelNumber)
        {
            if (type != ChannelType2.Analog)
            {
                throw new ArgumentException("invalid channel type", "type");
            }
            if (!AnalogChannelsRange.ContainsValue(channelNumber))
            {
                throw new ArgumentOutOfRangeException("channelNumber");
            }
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            // Other entries have low bits 8, 9 or 10, so only an earlier entry for the same analog
            // channel can match 0-3.
            for (int i = 0; i < mScanList.Count; ++i)
            {
                if ((mScanList[i] & 0xf) == channelNumber)
                {
                    throw new InvalidOperationException("Duplicate channels.");
                }
            }
            // The analog input has a single range, so the entry is the bare channel number.
            mScanList.Add(channelNumber);
        }

        /// <summary>
        /// Appends the rate input with the range encoded as 9 | r &lt;&lt; 8. The type and
        /// duplicate checks run before the state check.
        /// </summary>
        public void ScanListAppendChannel(ChannelType2 type, RateRange1 rate)
        {
            if (type != ChannelType2.Rate)
            {
                throw new ArgumentException("invalid channel type", "type");
            }
            if (mRateChannelEnabled)
            {
                throw new InvalidOperationException("Duplicate channels.");
            }
            int chan = 9;
            // r runs from 1 for Rate50000 (9 | 256 = 265) to 12 for Rate10 (9 | 3072 = 3081).
            switch (rate)
            {
                case RateRange1.Rate50000: chan |= 256; break;
                case RateRange1.Rate20000: chan |= 512; break;
                case RateRange1.Rate10000: chan |= 768; break;
                case RateRange1.Rate5000: chan |= 1024; break;
                case RateRange1.Rate2000: chan |= 1280; break;
                case RateRange1.Rate1000: chan |= 1536; break;
                case RateRange1.Rate500: chan |= 1792; break;
                case RateRange1.Rate200: chan |= 2048; break;
                case RateRange1.Rate100: chan |= 2304; break;
                case RateRange1.Rate50: chan |= 2560; break;
                case RateRange1.Rate20: chan |= 2816; break;
                case RateRange1.Rate10: chan |= 3072; break;
                default:
                    throw new ArgumentOutOfRangeException("rate");
            }
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            mScanList.Add(chan);
            mRateChannelEnabled = true;
        }

        /// <summary>
        /// Sends each entry with its position and waits for each echo. It then recomputes
        /// mScanByteSize, which ReadDataAsync needs to split the stream into scans.
        /// </summary>
        public async Task SendScanListAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            if (mScanList.Count == 0)
            {
                // The added entry stays in mScanList, so an empty list becomes analog channel 0,
                // both on the instrument and for ReadDataAsync.
                mScanList.Add(0);
            }
            string cmd = null;
            for (int i = 0; i < mScanList.Count; ++i)
            {
                // For example, a list of analog 0 and the digital word sends "slist 0 0" and then
                // "slist 1 8".
                cmd = "slist " + i + " " + mScanList[i];
                await SendCommandWithReply(cmd, cancellationToken)
                    .ConfigureAwait(false);
            }
            // This is reached only if every entry was echoed. If a command fails part way, the
            // previous scan size stays in effect.
            mScanByteSize = 2 * mScanList.Count;
        }

        /// <summary>
        /// Sets the clock divisor; the instrument then produces 6e7 / rate scans per second. For
        /// example, 6000 gives 10000.
        /// </summary>
        public async Task SetScanRateAsync(int rate, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!ScanRateRange.ContainsValue(rate))
            {
                throw new ArgumentOutOfRangeException("rate");
            }
            if (Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            string cmd = "srate " + rate;
            await SendCommandWithReply(cmd, cancellationToken)
                .ConfigureAwait(false);
            // The divisor is stored only after the instrument has echoed it.
            mScanRate = rate;
        }

        /// <summary>
        /// Sets how many readings the rate input averages, 1-64.
        /// </summary>
        public async Task SetRateChannelMovingAverageAsync(
            int factor, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!MovingAverageRange.ContainsValue(factor))
            {
                throw new ArgumentOutOfRangeException("factor");
            }
            if (Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            string cmd = "ffl " + factor;
            await SendCommandWithReply(cmd, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Each element selects whether the DIO line with that index is an output. The array must
        /// have one element per line, seven in all.
        /// </summary>
        public async Task SetDioStatesAsync(
            bool[] states, CancellationToken cancellationToken)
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
            if (Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            // DIO 2 carries the rate input and DIO 3 the counter, so neither may become an output
            // while its input is in the scan list.
            if (states[2] && mRateChannelEnabled)
            {
                throw new InvalidOperationException("Rate channel in use.");
            }
            if (states[3] && mCounterChannelEnabled)
            {
                throw new InvalidOperationException("Counter channel in use.");
            }
            // Bit i is set for each true element. For example, outputs on DIO 0 and DIO 4 give 1 +
            // 16 = 17, which sends "endo 17".
            int endo = 0;
            for (int i = 0; i <= DigitalChannelsRange.Maximum; ++i)
            {
                if (states[i])
                {
                    endo |= 1 << i;
                }
            }
            string cmd = "endo " + endo;
            // During acquisition the stream carries sample data and SendCommandWithReply refuses
            // to run, so the command is only written.
            if (IsAcquiring)
            {
                var bytes = Encoding.UTF8.GetBytes(cmd + "\r");
                await Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                await SendCommandWithReply(cmd, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sets the level of each DIO line, bit i for element i, with the same seven-element rule
        /// as SetDioStatesAsync.
        /// </summary>
        public async Task SetDioOutputValuesAsync(
            bool[] outputValues, CancellationToken cancellationToken)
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
            if (Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            int dout = 0;
            for (int i = 0; i <= DigitalChannelsRange.Maximum; ++i)
            {
                if (outputValues[i])
                {
                    dout |= 1 << i;
                }
            }
            // Unlike SetDioStatesAsync, lines in use are silently cleared instead of rejected.
            if (outputValues[2] && mRateChannelEnabled)
            {
                // Clears bit 2. For example, all seven lines high with the rate input listed gives
                // 127 & 0xfb = 123.
                dout &= unchecked((int)0xfb);
            }
            if (outputValues[3] && mCounterChannelEnabled)
            {
                // Clears bit 3, the counter line.
                dout &= unchecked((int)0xf7);
            }
            string cmd = "dout " + dout;
            // As with "endo", no echo is read while acquiring.
            if (IsAcquiring)
            {
                var bytes = Encoding.UTF8.GetBytes(cmd + "\r");
                await Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                await SendCommandWithReply(cmd, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Reads the current levels of the seven DIO lines into an array indexed by line number.
        /// </summary>
        public async Task<bool[]> QueryDioValuesAsync(
            CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            var cmd = await SendCommandWithReply("din", cancellationToken)
                .ConfigureAwait(false);
            // The reply read may have completed after cancellation was requested, so it is checked
            // again before parsing.
            cancellationToken.ThrowIfCancellationRequested();
            if (cmd == null)
            {
                throw new InvalidDataException();
            }
            // The mask is decimal; non-numeric text makes int.Parse throw FormatException.
            int din = int.Parse(cmd, NumberStyles.Integer);
            bool[] values = new bool[DigitalChannelsRange.Maximum + 1];
            for (int i = 0; i <= DigitalChannelsRange.Maximum; ++i)
            {
                // Addition binds tighter than the shift, so the bit is 7 - i. For example, a reply
                // of 128 sets only element 0 (DIO 0), and 2 sets only element 6.
                values[i] = (din & (1 << DigitalChannelsRange.Maximum + 1 - i)) != 0;
            }
            return values;
        }

        /// <summary>
        /// Zeroes the counter; this works both idle and during acquisition.
        /// </summary>
        public async Task SendResetCounterAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            string cmd = "reset 1";
            if (IsAcquiring)
            {
                var bytes = Encoding.UTF8.GetBytes(cmd + "\r");
                await Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                await SendCommandWithReply(cmd, cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Copies up to count whole scans into buffer, one short per scan list entry in slist
        /// order, and returns the number of scans copied. The result is 0 when the connection
        /// returns no bytes, or when a refill still leaves less than one scan.
        /// </summary>
        public async Task<int> ReadDataAsync(
            short[] buffer, int offset, int count, CancellationToken cancellationToken)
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
            // The check is in shorts. For example, 10 scans of 3 entries need offset + 30
            // elements. It uses mScanList.Count, which matches mScanByteSize only if the list was
            // not changed after it was sent.
            if (buffer.Length < offset + count * mScanList.Count)
            {
                throw new ArgumentException("Buffer overflow.");
            }
            if (Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (!IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            // A refill happens only when less than one whole scan is buffered. The partial scan is
            // first moved to the start of mBuffer. With at most 7 entries (14 bytes per scan), at
            // most 13 leftover bytes plus one 512-byte packet fit in the 1024-byte buffer.
            if (mBufferHead - mBufferTail < mScanByteSize)
            {
                // The leftover partial scan is moved to index 0, so the read below appends after
                // it.
                for (int i = 0; i < mBufferHead - mBufferTail; ++i)
                {
                    mBuffer[i] = mBuffer[i + mBufferTail];
                }
                mBufferHead -= mBufferTail;
                mBufferTail = 0;
                // At most 512 bytes are read, which fit after at most 13 leftover bytes.
                int got = await Connection
                    .ReadAsync(mBuffer, mBufferHead, mPacketSize, cancellationToken)
                    .ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // The leftover partial scan stays buffered for the next call.
                if (got <= 0)
                {
                    return 0;
                }
                // Words are two bytes, so an odd count cannot be split into words. The last byte
                // is dropped and the bytes before it are kept for the next call.
                if (got % 2 != 0)
                {
                    mBufferHead += got - 1;
                    throw new DataMisalignedException();
                }
                mBufferHead += got;
            }
            // count is limited to the whole scans buffered. For example, with 100 bytes, 6 bytes
            // per scan and 50 scans requested, 16 scans (96 bytes) are copied and 4 bytes remain.
            if (count * mScanByteSize > mBufferHead - mBufferTail)
            {
                count = (mBufferHead - mBufferTail) / mScanByteSize;
            }
            // Each word is little-endian, low byte first. For example, the bytes 0xF0 0x7F give
            // 32752, and dividing by 16 gives the analog count 2047.
            for (int i = 0, n = count * mScanList.Count; i < n; ++i)
            {
                buffer[offset + i]
                    = unchecked((short)((mBuffer[mBufferTail + i * 2 + 1] << 8)
                        | mBuffer[mBufferTail + i * 2]));
            }
            // Only the copied scans are consumed. A partial scan stays for the next refill.
            mBufferTail += count * mScanByteSize;
            return count;
        }

        /// <summary>
        /// Every command method checks this for null and throws MemberAccessException. Dispose
        /// disposes the connection and sets this to null.
        /// </summary>
        public IStreamableConnection Connection
        {
            get; set;
        }

        /// <summary>
        /// Scans per second are this value divided by the divisor passed to SetScanRateAsync.
        /// </summary>
        public static double BaseClock
        {
            get;
            protected set;
        }

        /// <summary>
        /// Its Maximum is read only when an instance is constructed, to size mBuffer and
        /// mPacketSize. A later change does not resize existing instances.
        /// </summary>
        public static IReadOnlyRange<int> PacketSizeRange
        {
            get; protected set;
        }

        public static IReadOnlyRange<int> ScanRateRange
        {
            get;
            protected set;
        }

        /// <summary>
        /// Limits checked by SetRateChannelMovingAverageAsync.
        /// </summary>
        protected static IReadOnlyRange<int> MovingAverageRange
        {
            get;
            set;
        }

        public static IReadOnlyRange<int> AnalogChannelsRange
        {
            get; protected set;
        }

        /// <summary>
        /// Maximum + 1 (seven) is the array length required by the DIO setters and returned by
        /// QueryDioValuesAsync.
        /// </summary>
        public static IReadOnlyRange<int> DigitalChannelsRange
        {
            get;
            protected set;
        }

        public static IReadOnlyRange<int> RateChannelsRange
        {
            get;
            protected set;
        }

        public static IReadOnlyRange<int> CounterChannelsRange
        {
            get;
            protected set;
        }

        /// <summary>
        /// Writes cmd with CR, reads until CR, and checks that the reply starts with cmd. It
        /// returns the text after cmd and one more character, or null when nothing follows. It
        /// restores the caller's read timeout on every exit after it has been changed.
        /// </summary>
        protected async Task<string> SendCommandWithReply(
            string cmd, CancellationToken cancellationToken)
        {
            // Replies are collected in this local buffer, separate from mBuffer, which holds
            // acquisition data.
            const int bufferSize = 1024;
            const string terminal = "\r";
            int totalGot = 0;
            byte[] buffer = new byte[bufferSize];
            byte[] bytes = Encoding.UTF8.GetBytes(cmd + terminal);
            int oldReadTO;
            bool reachTerminal;
            cancellationToken.ThrowIfCancellationRequested();
            if (Connection == null)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            try
            {
                // On cancellation the connection is flushed, and the original exception is
                // rethrown with its stack trace.
                await Connection.WriteAsync(
                    bytes, 0, bytes.Length, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException ex)
            {
                await Connection.FlushAsync().ConfigureAwait(false);
                ExceptionDispatchInfo.Capture(ex).Throw();
            }
            reachTerminal = false;
            totalGot = 0;
            oldReadTO = Connection.ReadTimeout;
            // The instrument echoes within 100 ms, so a missing echo ends the read quickly instead
            // of after eight seconds.
            Connection.ReadTimeout = 100;
            int got;
            do
            {
                try
                {
                    // Each read appends after the bytes already collected.
                    got = await Connection.ReadAsync(
                        buffer, 
                        totalGot, 
                        unchecked(buffer.Length - totalGot), 
                        cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException ex)
                {
                    // Flushes and restores the timeout, then rethrows the original cancellation;
                    // the throw after it is never reached.
                    await Connection.FlushAsync().ConfigureAwait(false);
                    Connection.ReadTimeout = oldReadTO;
                    ExceptionDispatchInfo.Capture(ex).Throw();
                    throw;
                }
                catch (Exception)
                {
                    // Any other read failure, such as a timeout, propagates after the timeout is
                    // restored.
                    Connection.ReadTimeout = oldReadTO;
                    throw;
                }
                // got is cut at the first CR, so the CR and any bytes after it in the same read
                // are not kept.
                for (int i = 0; i < got; ++i)
                {
                    if (buffer[totalGot + i] == 13)
                    {
                        reachTerminal = true;
                        got = i;
                        break;
                    }
                }
                totalGot += got;
            }
            while (got > 0 && !reachTerminal);
            Connection.ReadTimeout = oldReadTO;
            got = totalGot;
            // For example, "info 2 6E" gives got = 9 against 7 bytes sent for "info 2" plus CR, so
            // "6E" is returned. A set echo such as "ps 5" gives 4 - 5 < 0, so null is returned.
            string reply = Encoding.UTF8.GetString(buffer, 0, got);
            cancellationToken.ThrowIfCancellationRequested();
            // An empty reply, a shorter one, or one that does not begin with the command text is
            // treated as invalid.
            if (reply.Length < cmd.Length || reply.Substring(0, cmd.Length) != cmd)
            {
                throw new InvalidDataException();
            }
            return (got - bytes.Length) < 0
                ? null
                : reply.Substring(bytes.Length, got - bytes.Length);
        }

        /// <summary>
        /// Disposes the connection and suppresses the finalizer, since nothing is left for it to
        /// do.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, so it never touches Connection, which may already have been
        /// finalized.
        /// </summary>
        ~Protocol()
        {
            Dispose(false);
        }

        /// <summary>
        /// Makes repeated Dispose calls return without doing anything.
        /// </summary>
        private bool _disposed = false;
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            if (disposing)
            {
                if (Connection != null)
                {
                    (Connection as IDisposable)?.Dispose();
                    // Later commands then throw MemberAccessException instead of using a disposed
                    // connection.
                    Connection = null;
                }
            }
            _disposed = true;
        }
    }
}
