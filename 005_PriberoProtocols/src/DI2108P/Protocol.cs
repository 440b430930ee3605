namespace Pribero.Protocols.DI2108P
{
    using Collections;
    using Devices;
    using Enums;
    using Exceptions;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Communications protocol for DI-2108P devices.
    /// </summary>
    public class Protocol : IDisposable
    {
        protected List<int> mScanList;
        protected bool mRateChannelEnabled;
        protected bool mCounterChannelEnabled;
        protected byte[] mBuffer;
        protected int mBufferHead;
        protected int mBufferTail;
        protected int mPacketSize;
        protected int mScanByteSize;
        protected int mSampleRate;
        protected int mDecimationFactor;
        private bool _disposed;
        private int _FirmwareRevision;
        static Protocol()
        {
            // The base clock is 120,000,000.
            Protocol.BaseClock = 1.2e+8;
            Protocol.PacketSizeRange = new ReadOnlyRange<int>(16, 2048);
            // Sample rates are in Hz, from 750 to 65535 inclusive. SetSampleRateAsync enforces
            // this range.
            Protocol.SampleRateRange = new ReadOnlyRange<int>(750, 65535);
            Protocol.DecimationFactorRange = new ReadOnlyRange<int>(1, 512);
            Protocol.MovingAverageRange = new ReadOnlyRange<int>(1, 64);
            // Analog channels are numbered 0 to 7, which is eight channels.
            Protocol.AnalogChannelsRange = new ReadOnlyRange<int>(0, 7);
            // Digital lines are numbered 0 to 6. The DIO arrays need DigitalChannelsRange.Maximum
            // + 1 entries, which is 7.
            Protocol.DigitalChannelsRange = new ReadOnlyRange<int>(0, 6);
            // Only one rate channel and one counter channel exist, which matches the single-entry
            // checks in ScanListAppendChannel.
            Protocol.RateChannelsRange = new ReadOnlyRange<int>(1, 1);
            Protocol.CounterChannelsRange = new ReadOnlyRange<int>(1, 1);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="Protocol" /> class.
        /// </summary>
        public Protocol()
        {
            // The capacity of 11 matches the most entries the duplicate checks allow: 8 analog, 1
            // digital, 1 rate and 1 counter.
            this.mScanList = new List<int>(11);
            this.mRateChannelEnabled = this.mCounterChannelEnabled = false;
            // The buffer holds twice the largest packet, so a read of up to one packet always fits
            // after the leftover bytes of a partial scan.
            this.mBuffer = new Byte[Protocol.PacketSizeRange.Maximum * 2];
            this.mBufferHead = this.mBufferTail = 0;
            this.mPacketSize = Protocol.PacketSizeRange.Maximum;
            // Two bytes per scan match the single default analog entry added below.
            // SendScanListAsync recomputes this value.
            this.mScanByteSize = 2;
            this.mSampleRate = Protocol.SampleRateRange.Maximum;
            this.mDecimationFactor = 1;
            // The constructor always starts with one analog channel 0 entry at the Bipolar10000
            // range.
            this.ScanListReset();
            this.ScanListAppendChannel(ChannelType2.Analog, 0, AnalogRange3.Bipolar10000);
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="Protocol" /> class.
        /// </summary>
        /// <param name="connection">The underlying communications connection.</param>
        /// <exception cref="ArgumentNullException"><paramref name="connection" /> is <c>null</c>.</exception>
        public Protocol(IStreamableConnection connection) : this()
        {
            if (null == connection) throw new ArgumentNullException("connection");
            this.Connection = connection;
            // Both timeouts are in milliseconds, 8000 ms. SendCommandWithReply lowers the read
            // timeout only for the duration of each reply.
            this.Connection.ReadTimeout = this.Connection.WriteTimeout = 8000;
            // The flush is started but not awaited, so the constructor can return before it
            // finishes.
            Task ignore = this.Connection.FlushAsync();
        }
        public async Task<String> QueryDeviceManufacturerAsync() { return await QueryDeviceManufacturerAsync(CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously queries the device manufacturer designator.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>The manufacturer designator.</returns>
        /// <exception cref="MemberAccessException">Missing Connection.</exception>
        /// <exception cref="InvalidOperationException">Invalid device state.</exception>
        /// <exception cref="InvalidDataException">Invalid device response.</exception>
        public async Task<String> QueryDeviceManufacturerAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            // Reply-based queries cannot run during acquisition, because the connection is then
            // carrying sample data.
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            // The reply text after the echoed command is returned as is. A command echo with
            // nothing after it comes back as null and is rejected.
            var response = await this.SendCommandWithReply("info 0", cancellationToken).ConfigureAwait(false);
            if (null == response)
            {
                throw new InvalidDataException();
            }
            return response;
        }

        public async Task<String> QueryDeviceNameAsync() { return await QueryDeviceNameAsync(CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously queries the device name designator.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>The device name.</returns>
        /// <exception cref="MemberAccessException">Missing Connection.</exception>
        /// <exception cref="InvalidOperationException">Invalid device state.</exception>
        /// <exception cref="InvalidDataException">Invalid device response.</exception>
        public async Task<String> QueryDeviceNameAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            var response = await this.SendCommandWithReply("info 1", cancellationToken).ConfigureAwait(false);
            if (null == response)
            {
                throw new InvalidDataException();
            }
            return response;
        }

        public async Task<int> QueryFirmwareRevisionAsync() { return await QueryFirmwareRevisionAsync(CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously queries the device firmware revision.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>The device firmware revision.</returns>
        /// <exception cref="MemberAccessException">Missing Connection.</exception>
        /// <exception cref="InvalidOperationException">Invalid device state.</exception>
        /// <exception cref="InvalidDataException">Invalid device response.</exception>
        public async Task<int> QueryFirmwareRevisionAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            var response = await this.SendCommandWithReply("info 2", cancellationToken).ConfigureAwait(false);
            if (null == response)
            {
                throw new InvalidDataException();
            }
            // The revision reply is parsed as hexadecimal. A reply of 6E gives 110, the first
            // revision that takes the sample rate unchanged.
            this._FirmwareRevision = int.Parse(response, NumberStyles.HexNumber);
            return this._FirmwareRevision;
        }
        /// <summary>
        /// Asynchronously queries the device serial number designator.
        /// </summary>
        /// <returns>The device serial number.</returns>
        /// <seealso cref="System.Threading.Tasks.Task{string}" />
        public async Task<String> QuerySerialAsync() { return await QuerySerialAsync(CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously queries the device serial number designator.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>The device serial number.</returns>
        /// <exception cref="MemberAccessException">Missing Connection.</exception>
        /// <exception cref="InvalidOperationException">Invalid device state.</exception>
        /// <exception cref="InvalidDataException">Invalid device response.</exception>
        public async Task<String> QuerySerialAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            var response = await this.SendCommandWithReply("info 6", cancellationToken).ConfigureAwait(false);
            if (null == response)
            {
                throw new InvalidDataException();
            }
            return response;
        }
        /// <summary>
        /// Asynchronously sets the device packet size.
        /// </summary>
        /// <param name="size">The packet size, in bytes.</param>
        /// <returns>A task that represents the setting operation.</returns>
        public async Task SetPacketSizeAsync(Int32 size) { await SetPacketSizeAsync(size, CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously sets the device packet size.
        /// </summary>
        /// <param name="size">The packet size, in bytes.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>A task that represents the setting operation.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="size" /> is invalid.</exception>
        /// <exception cref="MemberAccessException">Missing Connection.</exception>
        /// <exception cref="InvalidOperationException">Invalid device state.</exception>
        public async Task SetPacketSizeAsync(Int32 size, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var cmd = "ps ";
            switch (size)
            {
                // Only powers of two from 16 to 2048 are accepted. Code n stands for 16 × 2^n
                // bytes, so 512 is code 5.
                case 16: cmd += "0"; break;
                case 32: cmd += "1"; break;
                case 64: cmd += "2"; break;
                case 128: cmd += "3"; break;
                case 256: cmd += "4"; break;
                case 512: cmd += "5"; break;
                case 1024: cmd += "6"; break;
                case 2048: cmd += "7"; break;
                default: throw new ArgumentOutOfRangeException("size");
            }
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Gets a value indicating whether this instance is sampling.
        /// </summary>
        /// <value><c>true</c> if this instance is sampling; otherwise, <c>false</c>.</value>
        public bool IsAcquiring { get; protected set; }
        /// <summary>
        /// Asynchronously starts acquisition data sampling.
        /// </summary>
        /// <returns>A task that represents the starting operation.</returns>
        public async Task AcquisitionStartAsync() { await AcquisitionStartAsync(CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously starts acquisition data sampling.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>A task that represents the starting operation.</returns>
        /// <exception cref="MemberAccessException">Missing Connection.</exception>
        /// <exception cref="InvalidOperationException">Invalid device state.</exception>
        public async Task AcquisitionStartAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            var query = "start 0";
            byte[] bytes;
            // The buffer indices are cleared before starting so that no bytes left from a previous
            // acquisition are decoded as samples.
            this.mBufferHead = this.mBufferTail = 0;
            bytes = Encoding.UTF8.GetBytes(query + "\r");
            await this.Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
            // Set only after the start command was written. From here on, reply-based commands and
            // scan list changes throw until AcquisitionStopAsync.
            this.IsAcquiring = true;
        }
        /// <summary>
        /// Asynchronously stops ACQUISITION data sampling.
        /// </summary>
        /// <returns>A task that represents the stopping operation.</returns>
        public async Task AcquisitionStopAsync() { await AcquisitionStopAsync(CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously stops acquisition data sampling.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>A task that represents the stopping operation.</returns>
        public async Task AcquisitionStopAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Stopping does not check IsAcquiring, so the stop command is sent and the stream
            // drained even when no acquisition was started here.
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            var query = "stop\r";
            var bytes = Encoding.UTF8.GetBytes(query);
            await this.Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
            this.mBufferHead = this.mBufferTail = 0;
            // The drain uses an 8000 ms read timeout, and the caller's timeout is restored after
            // the loop.
            int oldReadTO = this.Connection.ReadTimeout;
            int emptyReads = 0;
            this.Connection.ReadTimeout = 8000;
            // Drain the data still streaming after the stop command, so that none of it is read
            // later as a command reply. Draining ends when the echo is found, after five empty
            // reads in a row, or on a read timeout.
            do
            {
                try
                {
                    // Each read starts at index 0 and discards the previous contents. Only
                    // detection of the echo matters here, not the sample data.
                    this.mBufferHead = await this.Connection.ReadAsync(this.mBuffer, 0, this.mPacketSize, cancellationToken).ConfigureAwait(false);
                }
                catch (TimeoutException) { break; }
                // The counter resets whenever data arrives, so five empty reads must come one
                // after another to end the loop.
                if (0 == this.mBufferHead) emptyReads += 1;
                else
                {
                    emptyReads = 0;
                    // Search each read for the echoed stop command. The bytes are the ASCII codes
                    // for "stop" followed by a carriage return. The match must lie entirely within
                    // the bytes of this one read, because every read overwrites mBuffer from index
                    // 0.
                    for (int index = this.mBufferHead - 1; index >= this.mBufferTail + 4; index--)
                    {
                        if (0 != mBuffer[index] && 115 == mBuffer[index - 4] && 116 == mBuffer[index - 3] && 111 == mBuffer[index - 2] && 112 == mBuffer[index - 1] && 13 == mBuffer[index])
                        {
                            // Finding the echo forces both loop conditions false so draining ends
                            // at once.
                            this.mBufferHead = 0;
                            emptyReads = 5;
                            break;
                        }
                    }
                }
            } while (0 < this.mBufferHead || 5 > emptyReads);
            this.Connection.ReadTimeout = oldReadTO;
            // Clear the buffer indices so the next acquisition starts with an empty buffer.
            this.mBufferHead = this.mBufferTail = 0;
            // IsAcquiring is cleared only after draining, so reply-based commands stay blocked
            // until then.
            this.IsAcquiring = false;
        }
        /// <summary>
        /// Resets the scan list.
        /// </summary>
        /// <exception cref="InvalidOperationException">Invalid device state.</exception>
        public void ScanListReset()
        {
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            this.mScanList.Clear();
            this.mRateChannelEnabled = false;
            this.mCounterChannelEnabled = false;
        }
        /// <summary>
        /// Appends a digital or counter channel to the scan list.
        /// </summary>
        /// <param name="type">The channel type.</param>
        /// <exception cref="ArgumentException">invalid channel type</exception>
        /// <exception cref="InvalidOperationException">Invalid device state.</exception>
        public void ScanListAppendChannel(ChannelType2 type)
        {
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            switch (type)
            {
                case ChannelType2.Digital:
                    {
                        for (int index = 0; index < this.mScanList.Count; index++)
                        {
                            // Only one digital entry is allowed. Its value 8 is matched on the low
                            // four bits like the other entries.
                            if (8 == (this.mScanList[index] & 0x0F)) throw new InvalidOperationException("Duplicate channels.");
                        }
                        this.mScanList.Add(8);
                        break;
                    }
                case ChannelType2.Counter:
                    {
                        // Only one counter entry is allowed. The flag is cleared again by
                        // ScanListReset.
                        if (this.mCounterChannelEnabled) throw new InvalidOperationException("Duplicate channels.");
                        this.mScanList.Add(0x0A);
                        this.mCounterChannelEnabled = true;
                        break;
                    }
                default: throw new ArgumentException("invalid channel type", "type");
            }
        }
        /// <summary>
        /// Appends an analog channel to the scan list.
        /// </summary>
        /// <param name="type">The channel type.</param>
        /// <param name="channelNumber">The channel number designator.</param>
        /// <param name="gain">The analog range.</param>
        /// <exception cref="ArgumentException">invalid channel type</exception>
        /// <exception cref="InvalidOperationException">Invalid device state.</exception>
        public void ScanListAppendChannel(ChannelType2 type, Int32 channelNumber, AnalogRange3 gain)
        {
            if (ChannelType2.Analog != type) throw new ArgumentException("invalid channel type", "type");
            if (!Protocol.AnalogChannelsRange.ContainsValue(channelNumber)) throw new ArgumentOutOfRangeException("channelNumber");
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            for (int index = 0; index < this.mScanList.Count; index++)
            {
                // Duplicates are found by comparing the low four bits. Analog channels 0–7 cannot
                // collide with the digital (8), rate (9) or counter (0x0A) entries.
                if (channelNumber == (this.mScanList[index] & 0x0F)) throw new InvalidOperationException("Duplicate channels.");
            }
            int temp = channelNumber;
            switch (gain)
            {
                // The low four bits hold the channel number and bits 8 and up hold the range code.
                // Each case sets its code and then falls into the Bipolar10000 case to append.
                // Bipolar10000 adds no code bits. For example, channel 3 with Unipolar5000 is 3 |
                // 0x0400 = 1027.
                case AnalogRange3.Bipolar5000: temp |= 0x0100; goto case AnalogRange3.Bipolar10000;
                case AnalogRange3.Bipolar2500: temp |= 0x0200; goto case AnalogRange3.Bipolar10000;
                case AnalogRange3.Unipolar10000: temp |= 0x0300; goto case AnalogRange3.Bipolar10000;
                case AnalogRange3.Unipolar5000: temp |= 0x0400; goto case AnalogRange3.Bipolar10000;
                case AnalogRange3.Bipolar10000:
                    {
                        this.mScanList.Add(temp);
                        break;
                    }
                default: throw new ArgumentOutOfRangeException("gain");
            }
        }
        /// <summary>
        /// Appends a rate channel to the scan list.
        /// </summary>
        /// <param name="type">The channel type.</param>
        /// <param name="rate">The rate range.</param>
        /// <exception cref="ArgumentException">invalid channel type</exception>
        /// <exception cref="InvalidOperationException">Invalid device state.</exception>
        public void ScanListAppendChannel(ChannelType2 type, RateRange1 rate)
        {
            if (ChannelType2.Rate != type) throw new ArgumentException("invalid channel type", "type");
            if (this.mRateChannelEnabled) throw new InvalidOperationException("Duplicate channels.");
            // The rate entry is 9 in the low four bits, with the range code from 1 to 0x0C in bits
            // 8 and up. For example, Rate1000 is 9 | 0x0600 = 1545.
            int temp = 9;
            switch (rate)
            {
                case RateRange1.Rate50000: temp |= 0x0100; break;
                case RateRange1.Rate20000: temp |= 0x0200; break;
                case RateRange1.Rate10000: temp |= 0x0300; break;
                case RateRange1.Rate5000: temp |= 0x0400; break;
                case RateRange1.Rate2000: temp |= 0x0500; break;
                case RateRange1.Rate1000: temp |= 0x0600; break;
                case RateRange1.Rate500: temp |= 0x0700; break;
                case RateRange1.Rate200: temp |= 0x0800; break;
                case RateRange1.Rate100: temp |= 0x0900; break;
                case RateRange1.Rate50: temp |= 0x0A00; break;
                case RateRange1.Rate20: temp |= 0x0B00; break;
                case RateRange1.Rate10: temp |= 0x0C00; break;
                default: throw new ArgumentOutOfRangeException("rate");
            }
            // The channel type and rate are checked before the acquiring state, so bad arguments
            // are reported first even during acquisition.
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            this.mScanList.Add(temp);
            // Set only after the entry is added. SetDioStatesAsync and SetDioOutputValuesAsync
            // read this flag to protect the shared line.
            this.mRateChannelEnabled = true;
        }
        /// <summary>
        /// Asynchronously sets the device scan list.
        /// </summary>
        /// <returns>A task that represents the scan list operation.</returns>
        public async Task SendScanListAsync() { await SendScanListAsync(CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously sets the device scan list.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>A task that represents the scan list operation.</returns>
        /// <exception cref="MemberAccessException">Missing Connection.</exception>
        /// <exception cref="InvalidOperationException">Invalid device state.</exception>
        /// <exception cref="InvalidDataException">Invalid device response.</exception>
        public async Task SendScanListAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            // An empty list is sent as one entry with value 0, which is analog channel 0 at the
            // Bipolar10000 range.
            if (0 == this.mScanList.Count)
            {
                this.mScanList.Add(0);
            }
            String cmd = null;
            for (int index = 0; index < this.mScanList.Count; index++)
            {
                // Each entry is sent as its position and encoded value, for example "slist 1
                // 1027". Entries are sent one command at a time, and each waits for its echo.
                cmd = "slist " + index + " " + this.mScanList[index];
                await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            }
            // Each entry produces one two-byte sample per scan. For example, 4 entries give 8
            // bytes per scan, and ReadDataAsync uses this size. It is updated only after every
            // entry was sent without error.
            this.mScanByteSize = this.mScanList.Count * 2;
        }
        /// <summary>
        /// Asynchronously sets the device sample rate.
        /// </summary>
        /// <param name="rate">The sample rate, in Hz.</param>
        /// <returns>A task that represents the setting operation.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="rate" /> is invalid.</exception>
        public async Task SetSampleRateAsync(Int32 rate) { await SetSampleRateAsync(rate, CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously sets the device sample rate.
        /// </summary>
        /// <param name="rate">The sample rate, in Hz.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>A task that represents the setting operation.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="rate" /> is invalid.</exception>
        /// <exception cref="MemberAccessException">Missing Connection.</exception>
        /// <exception cref="InvalidOperationException">Invalid device state.</exception>
        public async Task SetSampleRateAsync(Int32 rate, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Protocol.SampleRateRange.ContainsValue(rate))
            {
                throw new ArgumentOutOfRangeException("rate");
            }
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            // A revision of 0 means it has not been queried yet, so it is fetched once before the
            // rate is encoded.
            if (this._FirmwareRevision == 0)
                await this.QueryFirmwareRevisionAsync(cancellationToken);
            var cmd = "srate ";
            // Firmware revisions below 110 take the rate minus one, and later ones take the rate
            // as given. For example, 1000 Hz is sent as "srate 999" on older firmware and as
            // "srate 1000" on newer firmware.
            if (this._FirmwareRevision < 110)
                cmd += (rate - 1).ToString();
            else
                cmd += rate.ToString();
            await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            // mSampleRate is updated only after the device accepted the command.
            this.mSampleRate = rate;
        }
        /// <summary>
        /// Asynchronously sets the filter mode of an analog channel.
        /// </summary>
        /// <param name="analogChannel">The analog channel designator.</param>
        /// <param name="mode">The filter mode.</param>
        /// <returns>A task that represents the setting operation.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="analogChannel" />, or <paramref name="mode" /> is invalid.</exception>
        public async Task SetFilterAsync(Int32 analogChannel, FilterMode2 mode) { await SetFilterAsync(analogChannel, mode, CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously sets the filter mode of an analog channel.
        /// </summary>
        /// <param name="analogChannel">The analog channel designator.</param>
        /// <param name="mode">The filter mode.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>A task that represents the setting operation.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="analogChannel" />, or <paramref name="mode" /> is invalid.</exception>
        /// <exception cref="MemberAccessException">Missing Connection.</exception>
        /// <exception cref="InvalidOperationException">Invalid device state.</exception>
        public async Task SetFilterAsync(Int32 analogChannel, FilterMode2 mode, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Protocol.AnalogChannelsRange.ContainsValue(analogChannel))
            {
                throw new ArgumentOutOfRangeException("analogChannel");
            }
            // The channel number is written as given after range checking, followed by a filter
            // code from 0 to 3.
            var cmd = "filter " + analogChannel + " ";
            switch (mode)
            {
                case FilterMode2.LastPoint: cmd += "0"; break;
                case FilterMode2.Average: cmd += "1"; break;
                case FilterMode2.Maximum: cmd += "2"; break;
                case FilterMode2.Minimum: cmd += "3"; break;
                default: throw new ArgumentOutOfRangeException("mode");
            }
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Asynchronously sets the device decimation factor.
        /// </summary>
        /// <param name="factor">The decimation factor.</param>
        /// <returns>A task that represents the setting operation.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="factor" /> is invalid.</exception>
        public async Task SetDecimationFactorAsync(Int32 factor) { await SetDecimationFactorAsync(factor, CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously sets the device decimation factor.
        /// </summary>
        /// <param name="factor">The decimation factor.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>A task that represents the setting operation.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="factor" /> is invalid.</exception>
        /// <exception cref="MemberAccessException">Missing Connection.</exception>
        /// <exception cref="InvalidOperationException">Invalid device state.</exception>
        public async Task SetDecimationFactorAsync(Int32 factor, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Protocol.DecimationFactorRange.ContainsValue(factor))
            {
                throw new ArgumentOutOfRangeException("factor");
            }
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            // The factor runs from 1 to 512 and is stored only after the device echoed the
            // command.
            var cmd = "dec " + factor;
            await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            this.mDecimationFactor = factor;
        }
        /// <summary>
        /// Asynchronously sets the rate channel moving average factor.
        /// </summary>
        /// <param name="factor">The moving average factor.</param>
        /// <returns>A task that represents the setting operation.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="factor" /> is invalid.</exception>
        public async Task SetRateChannelMovingAverageAsync(Int32 factor) { await SetRateChannelMovingAverageAsync(factor, CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously sets the rate channel moving average factor.
        /// </summary>
        /// <param name="factor">The moving average factor.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>A task that represents the setting operation.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="factor" /> is invalid.</exception>
        /// <exception cref="MemberAccessException">Missing Connection.</exception>
        /// <exception cref="InvalidOperationException">Invalid device state.</exception>
        public async Task SetRateChannelMovingAverageAsync(Int32 factor, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Protocol.MovingAverageRange.ContainsValue(factor))
            {
                throw new ArgumentOutOfRangeException("factor");
            }
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            // The moving average factor runs from 1 to 64 and applies to the rate channel.
            var cmd = "ffl " + factor;
            await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Asynchronously sets a device LED color.
        /// </summary>
        /// <param name="color">The color to set.</param>
        /// <returns>A task that represents the setting operation.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="color" /> is invalid.</exception>
        public async Task SetLedColorAsync(LedColor1 color) { await SetLedColorAsync(color, CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously sets a device LED color.
        /// </summary>
        /// <param name="color">The color to set.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>A task that represents the setting operation.</returns>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="color" /> is invalid.</exception>
        /// <exception cref="MemberAccessException">Missing Connection.</exception>
        public async Task SetLedColorAsync(LedColor1 color, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            String cmd = "led ";
            switch (color)
            {
                case LedColor1.Black: cmd += "0"; break;
                case LedColor1.Blue: cmd += "1"; break;
                case LedColor1.Green: cmd += "2"; break;
                case LedColor1.Cyan: cmd += "3"; break;
                case LedColor1.Red: cmd += "4"; break;
                case LedColor1.Magenta: cmd += "5"; break;
                case LedColor1.Yellow: cmd += "6"; break;
                case LedColor1.White: cmd += "7"; break;
                default: throw new ArgumentOutOfRangeException("color");
            }
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (this.IsAcquiring)
            {
                // SendCommandWithReply refuses to run while acquiring. During acquisition the
                // command is written without reading a reply. The same holds for the DIO and
                // counter-reset commands below.
                byte[] bytes = Encoding.UTF8.GetBytes(cmd + "\r");
                await this.Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Asynchronously sets the device digital input/output data line directions.
        /// </summary>
        /// <param name="states">The line directions; <c>true</c> for output.</param>
        /// <returns>A task that represents the setting operation.</returns>
        public async Task SetDioStatesAsync(Boolean[] states) { await SetDioStatesAsync(states, CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously sets the device digital input/output data line directions.
        /// </summary>
        /// <param name="states">The line directions; <c>true</c> for output.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>A task that represents the setting operation.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="states" /> is <c>null</c>.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="states" /> is the wrong length.</exception>
        /// <exception cref="MemberAccessException">Missing Connection.</exception>
        public async Task SetDioStatesAsync(Boolean[] states, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (null == states) throw new ArgumentNullException("states");
            // The array must hold exactly one flag per digital line, which is 7 entries for the
            // range 0–6.
            if (states.Length != Protocol.DigitalChannelsRange.Maximum + 1) throw new ArgumentOutOfRangeException("states");
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (true == states[Protocol.DigitalChannelsRange.Maximum - 4] && true == this.mRateChannelEnabled) throw new InvalidOperationException("Rate channel in use.");
            if (true == states[Protocol.DigitalChannelsRange.Maximum - 3] && true == this.mCounterChannelEnabled) throw new InvalidOperationException("Counter channel in use.");
            int dataLineDirections = 0;
            for (int index = 0; index <= Protocol.DigitalChannelsRange.Maximum; index++)
            {
                if (true == states[index]) dataLineDirections |= 1 << index;
            }
            var cmd = "endo " + dataLineDirections;
            if (this.IsAcquiring)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(cmd + "\r");
                await this.Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Asynchronously sets the device digital input/output data line output values.
        /// </summary>
        /// <param name="outputValues">The output values; <c>true</c> for high.</param>
        /// <returns>A task that represents the setting operation.</returns>
        public async Task SetDioOutputValuesAsync(Boolean[] outputValues) { await SetDioOutputValuesAsync(outputValues, CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously sets the device digital input/output data line output values.
        /// </summary>
        /// <param name="outputValues">The output states; <c>true</c> for high.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>A task that represents the setting operation.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="outputValues" /> is <c>null</c>.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="outputValues" /> is the wrong length.</exception>
        /// <exception cref="MemberAccessException">Missing Connection.</exception>
        public async Task SetDioOutputValuesAsync(Boolean[] outputValues, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (null == outputValues) throw new ArgumentNullException("outputValues");
            if (outputValues.Length != Protocol.DigitalChannelsRange.Maximum + 1) throw new ArgumentOutOfRangeException("outputValues");
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            int dataLineOutputValues = 0;
            for (int index = 0; index <= Protocol.DigitalChannelsRange.Maximum; index++)
            {
                if (true == outputValues[index]) dataLineOutputValues |= 1 << index;
            }
            // Instead of throwing, the output bit of a line shared with an enabled rate or counter
            // channel is cleared. For example, all seven lines high is 127, and this becomes 123
            // when the rate channel is enabled.
            if (true == outputValues[Protocol.DigitalChannelsRange.Maximum - 4] && true == this.mRateChannelEnabled) dataLineOutputValues &= ~(1 << (Protocol.DigitalChannelsRange.Maximum - 4));
            if (true == outputValues[Protocol.DigitalChannelsRange.Maximum - 3] && true == this.mCounterChannelEnabled) dataLineOutputValues &= ~(1 << (Protocol.DigitalChannelsRange.Maximum - 3));
            var cmd = "dout " + dataLineOutputValues;
            if (this.IsAcquiring)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(cmd + "\r");
                await this.Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Asynchronously queries the device digital input/output data line values.
        /// </summary>
        /// <returns>A task that represents the querying operation.</returns>
        public async Task<Boolean[]> QueryDioValuesAsync() { return await QueryDioValuesAsync(CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously queries the device digital input/output data line values.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>A task that represents the querying operation.</returns>
        /// <exception cref="MemberAccessException">Missing Connection.</exception>
        /// <exception cref="InvalidOperationException">Invalid device state.</exception>
        /// <exception cref="InvalidDataException">Invalid device response.</exception>
        public async Task<Boolean[]> QueryDioValuesAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            // Line values can be queried only while idle. The reply is parsed as a decimal
            // integer.
            var response = await this.SendCommandWithReply("din", cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (null == response)
            {
                throw new InvalidDataException();
            }
            int dataLineValues = int.Parse(response, NumberStyles.Integer);
            Boolean[] values = new Boolean[Protocol.DigitalChannelsRange.Maximum + 1];
            for (int index = 0; index <= Protocol.DigitalChannelsRange.Maximum; index++)
            {
                values[index] = (dataLineValues & (1 << ((Protocol.DigitalChannelsRange.Maximum + 1) - index))) != 0;
            }
            return values;
        }
        /// <summary>
        /// Asynchronously resets the device counter channel.
        /// </summary>
        /// <returns>A task that represents the counter operation.</returns>
        public async Task SendResetCounterAsync() { await SendResetCounterAsync(CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously resets the device counter channel.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>A task that represents the counter operation.</returns>
        /// <exception cref="MemberAccessException">Missing Connection.</exception>
        public async Task SendResetCounterAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            var cmd = "reset 1";
            // The counter can be reset during acquisition. In that case no reply is read.
            if (this.IsAcquiring)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(cmd + "\r");
                await this.Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Asynchronously reads the current acquisition stream.
        /// </summary>
        /// <param name="buffer">The buffer, which receives the data.</param>
        /// <param name="offset">The read offset.</param>
        /// <param name="count">The number of scan groups to read.</param>
        /// <returns>A task that represents the acquisition reading.</returns>
        public async Task<Int32> ReadDataAsync(Int16[] buffer, Int32 offset, Int32 count) 
        { 
            return await ReadDataAsync(buffer, offset, count, CancellationToken.None); 
        }
        /// <summary>
        /// Asynchronously reads the current acquisition stream.
        /// </summary>
        /// <param name="buffer">The buffer, which receives the data.</param>
        /// <param name="offset">The read offset.</param>
        /// <param name="count">The number of scan groups to read.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>A task that represents the acquisition reading.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="buffer" /> is <c>null</c>.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="offset" />, or <paramref name="count" /> is negative.</exception>
        /// <exception cref="ArgumentException">Buffer overflow.</exception>
        /// <exception cref="MemberAccessException">Missing Connection.</exception>
        /// <exception cref="InvalidOperationException">Invalid device state.</exception>
        /// <exception cref="OverflowException">Device buffer overflow.</exception>
        /// <exception cref="IOException">Unstable communications.</exception>
        /// <exception cref="SynchronizationException">Synchronization error.</exception>
        /// <exception cref="DataMisalignedException">Packet truncation detected.</exception>
        public async Task<Int32> ReadDataAsync(Int16[] buffer, Int32 offset, Int32 count, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (null == buffer) throw new ArgumentNullException("buffer");
            if (0 > offset) throw new ArgumentOutOfRangeException("offset");
            if (0 > count) throw new ArgumentOutOfRangeException("count");
            // count is in scans, so the room needed is count times the scan list length in
            // samples, starting at offset.
            if (buffer.Length < (offset + count * this.mScanList.Count)) throw new ArgumentException("Buffer overflow.");
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (!this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            // Refill only when less than one whole scan is buffered. Leftover bytes, always fewer
            // than mScanByteSize, are moved to the front so the new read lands right after them.
            // Each call does at most one read, so the result can hold fewer scans than requested.
            if ((this.mBufferHead - this.mBufferTail) < this.mScanByteSize)
            {
                for (int index = 0; index < (this.mBufferHead - this.mBufferTail); index++)
                {
                    this.mBuffer[index] = this.mBuffer[index + this.mBufferTail];
                }
                this.mBufferHead = this.mBufferHead - this.mBufferTail;
                this.mBufferTail = 0;

                // mBuffer is twice PacketSizeRange.Maximum, which leaves room for the small
                // leftover plus a full packet at mBufferHead.
                int count1 = await this.Connection.ReadAsync(this.mBuffer, this.mBufferHead, this.mPacketSize, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // A read that returns no bytes reports zero scans and leaves the leftover bytes in
                // place.
                if (0 >= count1)
                {
                    return 0;
                }
                this.mBufferHead = this.mBufferHead + count1;
                // Scan backwards for the last nonzero byte in the buffered data. A device error
                // report is expected to end the data as the text "stop 0", one digit, a carriage
                // return, and a zero byte. Only the first nonzero byte found is examined, and the
                // loop always ends there.
                for (int index = (this.mBufferHead - 1); index >= this.mBufferTail + 7; index--)
                {
                    if (0 != this.mBuffer[index])
                    {
                        // The bytes are the ASCII codes for "stop 0" (index-7 to index-2), a
                        // carriage return at index, and a zero byte right after it. If any of them
                        // differ, the nonzero byte is treated as ordinary sample data and the scan
                        // stops without raising anything.
                        if (115 != mBuffer[index - 7] || 116 != mBuffer[index - 6] || 111 != mBuffer[index - 5] || 112 != mBuffer[index - 4] || 32 != mBuffer[index - 3] || 48 != mBuffer[index - 2] || 13 != mBuffer[index] || 0 != mBuffer[index + 1]) break;
                        index--;
                        // After the decrement, index points at the digit between "stop 0" and the
                        // carriage return. ASCII '1', '2' and '3' each map to their own exception.
                        // Any other digit ends the scan, and the data is then decoded as samples.
                        if (49 == this.mBuffer[index])
                        {
                            throw new OverflowException("Device buffer overflow.");
                        }
                        else if (50 == this.mBuffer[index])
                        {
                            throw new IOException("Unstable communications.");
                        }
                        else if (51 == this.mBuffer[index])
                        {
                            throw new SynchronizationException("Synchronization error.");
                        }
                        break;
                    }
                }
                // Samples are two bytes each, so an odd byte count from the read means a packet
                // was cut short. The trailing odd byte is dropped from the head before the
                // exception is thrown, so the next call starts from an even byte boundary.
                if (0 != (count1 % 2))
                {
                    this.mBufferHead--;
                    throw new DataMisalignedException();
                }
            }
            // Limit the count to the whole scans actually buffered. For example, 4 channels give 8
            // bytes per scan, so 20 buffered bytes allow 2 scans and 4 bytes stay for the next
            // call. If less than one scan is buffered, the count drops to zero.
            if ((count * this.mScanByteSize) > (this.mBufferHead - this.mBufferTail))
            {
                count = (this.mBufferHead - this.mBufferTail) / this.mScanByteSize;
            }
            for (int index = 0, endIndex = count * this.mScanList.Count; index < endIndex; index++)
            {
                // Each sample is little-endian, low byte first. The bytes 0x34 then 0x12 become
                // 0x1234, which is 4660. The cast to short keeps the top bit as the sign.
                buffer[offset + index] = (short)((mBuffer[this.mBufferTail + index * 2 + 1] << 8) | mBuffer[this.mBufferTail + index * 2]);
            }
            // Advance past only the bytes that were copied. Partial scans stay buffered and are
            // moved forward on the next refill.
            this.mBufferTail = this.mBufferTail + count * this.mScanByteSize;
            // The return value counts scans, not samples. The samples written equal this value
            // times the scan list length.
            return count;
        }
        /// <summary>
        /// Asynchronously retrieves a time syncronization constant, resync state, and/or adc_clock time parameter.
        /// </summary>
        /// <param name="detail">The detail to query.</param>
        /// <returns>A task that represents the querying operation.</returns>
        public async Task<Int32[]> SyncGetAsync(SyncGetDetail1 detail) { return await SyncGetAsync(detail, CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously retrieves a time syncronization constant, resync state, and/or adc_clock time parameter.
        /// </summary>
        /// <param name="detail">The detail to query.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>A task that represents the querying operation.</returns>
        /// <exception cref="ArgumentOutOfRangeException" />
        public async Task<Int32[]> SyncGetAsync(SyncGetDetail1 detail, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (this.IsAcquiring)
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
            var response = await this.SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            // A reply with no text after the echo is rejected before any parsing.
            if (null == response)
            {
                throw new InvalidDataException();
            }
            int[] results = null;
            switch (detail)
            {
                case SyncGetDetail1.PreferredTimingConstant:
                    {
                        results = new int[1];
                        results[0] = int.Parse(response, NumberStyles.Integer);
                        break;
                    }
                case SyncGetDetail1.ForcedResync:
                    {
                        results = new int[1];
                        results[0] = int.Parse(response, NumberStyles.Integer);
                        break;
                    }
                case SyncGetDetail1.TimeParameter:
                    {
                        results = new int[1];
                        results[0] = int.Parse(response, NumberStyles.Integer);
                        break;
                    }
                case SyncGetDetail1.ActiveTimingConstant:
                    {
                        results = new int[1];
                        results[0] = int.Parse(response, NumberStyles.Integer);
                        break;
                    }
                case SyncGetDetail1.PerformanceCharacteristics:
                    {
                        // This reply holds two integers separated by a single space. Every other
                        // detail returns one integer.
                        var parts = response.Split(' ');
                        results = new int[2];
                        results[0] = int.Parse(parts[0], NumberStyles.Integer);
                        results[1] = int.Parse(parts[1], NumberStyles.Integer);
                        break;
                    }
            }
            return results;
        }
        /// <summary>
        /// Asynchronously sets a time syncronization constant.
        /// </summary>
        /// <param name="timingConstant">The timing constant.</param>
        /// <returns>A task that represents the querying operation.</returns>
        public async Task SyncSetAsync(Int32 timingConstant) { await SyncSetAsync(timingConstant, CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously sets a time syncronization constant.
        /// </summary>
        /// <param name="timingConstant">The timing constant.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>A task that represents the querying operation.</returns>
        /// <exception cref="ArgumentOutOfRangeException" />
        public async Task SyncSetAsync(Int32 timingConstant, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The timing constant must fit in 16 bits, from 0 to 65535 inclusive.
            if (0 > timingConstant || 65535 < timingConstant) throw new ArgumentOutOfRangeException("timingConstant");
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            await this.SendCommandWithReply("syncset " + timingConstant, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Asynchronously starts the acquisition process with synchronized ADC sampling.
        /// </summary>
        /// <param name="timeParameter">The time parameter.</param>
        /// <returns>A task that represents the starting operation.</returns>
        public async Task SyncStartAsync(Int32 timeParameter) { await SyncStartAsync(timeParameter, CancellationToken.None).ConfigureAwait(false); }
        /// <summary>
        /// Asynchronously starts the acquisition process with synchronized ADC sampling.
        /// </summary>
        /// <param name="timeParameter">The time parameter.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>A task that represents the starting operation.</returns>
        /// <exception cref="ArgumentOutOfRangeException" />
        public async Task SyncStartAsync(Int32 timeParameter, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Unlike SyncSetAsync, zero is rejected here. The time parameter must be from 1 to
            // 65535.
            if (0 >= timeParameter || 65535 < timeParameter) throw new ArgumentOutOfRangeException("timeParameter");
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            var query = "syncstart " + timeParameter;
            byte[] bytes;
            // The buffer indices are cleared before the start command so that ReadDataAsync sees
            // only data from this acquisition.
            this.mBufferHead = this.mBufferTail = 0;
            bytes = Encoding.UTF8.GetBytes(query + "\r");
            await this.Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
            // IsAcquiring is set only after the write succeeded. A failed write leaves the
            // instance idle. No reply is read, because the data stream follows the command at
            // once.
            this.IsAcquiring = true;
        }

        /// <summary>
        /// Sends the specified command.
        /// </summary>
        /// <param name="cmd">The command.</param>
        /// <param name="cancellationToken">A cancellation token.</param>
        /// <returns>The device reply following the echoed command, or <c>null</c> if there is none.</returns>
        /// <exception cref="MemberAccessException">Missing Connection.</exception>
        /// <exception cref="InvalidOperationException">Invalid device state.</exception>
        /// <exception cref="TimeoutException">Device reply timed out.</exception>
        /// <exception cref="InvalidDataException">Invalid device response.</exception>
        protected async Task<String> SendCommandWithReply(String cmd, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (null == this.Connection)
            {
                throw new MemberAccessException("Missing Connection.");
            }
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            byte[] receiveBuffer = new byte[1024];
            byte[] bytes = Encoding.UTF8.GetBytes(cmd + "\r");
            int bytesRead = 0;
            int offset = 0;
            bool done = false;
            try
            {
                await this.Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Flush after a cancelled write so partially sent command bytes are not left in
                // the connection before the cancellation is passed on.
                await this.Connection.FlushAsync();
                throw;
            }
            done = false;
            bytesRead = 0;
            int oldReadTO = this.Connection.ReadTimeout;
            // A short 100 ms read timeout applies only while collecting the reply. The previous
            // timeout is restored on every exit path, including exceptions.
            this.Connection.ReadTimeout = 100;
            do
            {
                try
                {
                    // bytesRead moves the write position along, so a reply that arrives in several
                    // reads is put together in one buffer of at most 1024 bytes.
                    offset = await this.Connection.ReadAsync(receiveBuffer, bytesRead, receiveBuffer.Length - bytesRead, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled read also flushes before the timeout is restored, so a late
                    // reply is not taken as the reply to the next command.
                    await this.Connection.FlushAsync();
                    this.Connection.ReadTimeout = oldReadTO;
                    throw;
                }
                catch (Exception)
                {
                    this.Connection.ReadTimeout = oldReadTO;
                    throw;
                }
                // Reading stops at the first carriage return. Any bytes after it in the same read
                // are ignored and not added to bytesRead.
                for (int index = 0; index < offset; index++)
                {
                    if (13 == receiveBuffer[bytesRead + index])
                    {
                        done = true;
                        offset = index;
                        break;
                    }
                }
                bytesRead += offset;
            } while (offset > 0 && !done);
            this.Connection.ReadTimeout = oldReadTO;
            offset = bytesRead;
            var retVal = Encoding.UTF8.GetString(receiveBuffer, 0, offset);
            cancellationToken.ThrowIfCancellationRequested();
            // The device must echo the command first. A reply that is shorter than the command or
            // does not start with it is rejected.
            if (retVal.Length < cmd.Length || retVal.Substring(0, cmd.Length) != cmd)
            {
                throw new InvalidDataException();
            }
            // The reply starts one byte past the echoed command. That byte is skipped, and
            // bytes.Length counts it through the appended carriage return. For example, "info 0"
            // is 6 characters and bytes.Length is 7. If 15 bytes arrive before the carriage
            // return, the result is the 8 characters from index 7. An echo with nothing after it
            // gives null. An echo plus exactly one byte gives an empty string.
            return ((offset - bytes.Length) < 0) ? null : retVal.Substring(bytes.Length, offset - bytes.Length);
        }
        #region IStreamableProtocol

        /// <summary>
        /// Gets or sets the underlying communications connection.
        /// </summary>
        /// <value>The underlying communications connection.</value>
        public IStreamableConnection Connection { get; set; }

        /// <summary>
        /// Gets the base clock.
        /// </summary>
        /// <value>The base clock.</value>
        public static Double BaseClock { get; protected set; }

        /// <summary>
        /// Gets the range of usable packet sizes.
        /// </summary>
        /// <value>The range of usable packet sizes.</value>
        public static IReadOnlyRange<Int32> PacketSizeRange { get; protected set; }

        /// <summary>
        /// Gets the range of usable sample rates.
        /// </summary>
        /// <value>The range of usable sample rates.</value>
        public static IReadOnlyRange<Int32> SampleRateRange { get; protected set; }

        /// <summary>
        /// Gets the range of usable decimation factors.
        /// </summary>
        /// <value>The range of usable decimation factors.</value>
        public static IReadOnlyRange<Int32> DecimationFactorRange { get; protected set; }

        /// <summary>
        /// Gets the range of usable moving average factors.
        /// </summary>
        /// <value>The range of usable moving average factors.</value>
        public static IReadOnlyRange<Int32> MovingAverageRange { get; protected set; }

        /// <summary>
        /// Gets the range of usable analog channels.
        /// </summary>
        /// <value>The range of usable analog channels.</value>
        public static IReadOnlyRange<Int32> AnalogChannelsRange { get; protected set; }

        /// <summary>
        /// Gets the range of usable digital channels.
        /// </summary>
        /// <value>The range of usable digital channels.</value>
        public static IReadOnlyRange<Int32> DigitalChannelsRange { get; protected set; }

        /// <summary>
        /// Gets the range of usable rate channels.
        /// </summary>
        /// <value>The range of usable rate channels.</value>
        public static IReadOnlyRange<Int32> RateChannelsRange { get; protected set; }

        /// <summary>
        /// Gets the range of usable counter channels.
        /// </summary>
        /// <value>The range of usable counter channels.</value>
        public static IReadOnlyRange<Int32> CounterChannelsRange { get; protected set; }
        #endregion

        #region IDisposable

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources.</param>
        protected virtual void Dispose(Boolean disposing)
        {
            if (!this._disposed)
            {
                if (disposing)
                {
                    // Cleanup managed objects.
                    if (null != this.Connection)
                    {
                        // The connection is disposed only if it implements IDisposable. It is
                        // always cleared, so later calls throw MemberAccessException.
                        if (this.Connection is IDisposable d)
                        {
                            d.Dispose();
                        }
                        this.Connection = null;
                    }
                }
            }
            // The flag is set on every path, so a second Dispose call does nothing.
            this._disposed = true;
        }
        ~Protocol()
        {
            // The finalizer passes false, which skips the connection because it is a managed
            // object.
            this.Dispose(false);
        }
        #endregion
    }
}
