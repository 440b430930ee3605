/*
 * Speaks a line-based ASCII command protocol to a DI-2008 data logger over an
 * IStreamableConnection and turns its binary sample stream into 16-bit values. Configuration calls
 * build a local scan list of encoded channel entries, then send it and other settings through
 * SendCommandWithReply, which writes the command plus a carriage return and expects the reply to
 * echo that command. AcquisitionStartAsync or SyncStartAsync write their start command without
 * reading a reply and set IsAcquiring. While IsAcquiring is set, ReadDataAsync fills a shared byte
 * buffer tracked by head and tail indices and cuts whole scans from it, and most configuration
 * methods refuse to run. AcquisitionStopAsync writes stop, drains the stream until the stop echo
 * appears, and clears IsAcquiring; LED, digital output and counter reset commands are written
 * without reading a reply while acquiring.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Pribero.Collections;
using Pribero.Exceptions;
using Pribero.Devices;
using Pribero.Protocols.Enums;


namespace Pribero.Protocols.DI2008
{
    /// <summary>
    /// Holds one device session: the connection, the pending scan list, the receive buffer and its
    /// indices are all instance state shared by the methods below. Dispose disposes the connection
    /// it was given. Several setters check their arguments against the static ranges before writing
    /// anything.
    /// </summary>
    public class Protocol : IDisposable
    {
        /// <summary>
        /// Device-wide constants assigned once in the static constructor; the protected setters let
        /// a derived class replace them for every instance.
        /// </summary>
        public static double BaseClock1 { get; protected set; }
        public static double BaseClock2 { get; protected set; }
        /// <summary>
        /// Packet sizes from 16 to 128 bytes. SetPacketSizeAsync accepts only 16, 32, 64 and 128.
        /// The maximum also sets the default read chunk, and doubled it sets the receive buffer
        /// size.
        /// </summary>
        public static IReadOnlyRange<int> PacketSizeRange { get; protected set; }
        public static IReadOnlyRange<int> ScanRateRange { get; protected set; }
        public static IReadOnlyRange<int> DecimationFactorRange { get; protected set; }
        public static IReadOnlyRange<int> CjcDeltaRange { get; protected set; }
        public static double CjcDeltaOffsetValue { get; protected set; }
        public static IReadOnlyRange<int> MovingAverageRange { get; protected set; }
        public static IReadOnlyRange<int> AnalogChannelsRange { get; protected set; }
        public static IReadOnlyRange<int> ThermocoupleChannelsRange { get; protected set; }
        public static IReadOnlyRange<int> DigitalChannelsRange { get; protected set; }
        public static IReadOnlyRange<int> RateChannelsRange { get; protected set; }
        public static IReadOnlyRange<int> CounterChannelsRange { get; protected set; }

        static Protocol()
        {
            BaseClock1 = 8000.0;
            BaseClock2 = 800.0;
            PacketSizeRange = new ReadOnlyRange<int>(16, 128);
            ScanRateRange = new ReadOnlyRange<int>(4, 2232);
            DecimationFactorRange = new ReadOnlyRange<int>(1, 32767);
            CjcDeltaRange = new ReadOnlyRange<int>(-100, 100);
            CjcDeltaOffsetValue = 0.0625;
            MovingAverageRange = new ReadOnlyRange<int>(1, 64);
            // Analog, thermocouple and digital lines are numbered from zero, so the array methods
            // size their arrays as Maximum + 1: eight thermocouple offsets and seven digital
            // states.
            AnalogChannelsRange = new ReadOnlyRange<int>(0, 7);
            ThermocoupleChannelsRange = new ReadOnlyRange<int>(0, 7);
            DigitalChannelsRange = new ReadOnlyRange<int>(0, 6);
            // Rate and counter each have a single channel, numbered 1.
            RateChannelsRange = new ReadOnlyRange<int>(1, 1);
            CounterChannelsRange = new ReadOnlyRange<int>(1, 1);
        }
    
        public Protocol()
        {
            // Capacity 11 is the most entries the append overloads permit: eight channels 0–7 plus
            // one digital, one rate and one counter entry.
            mScanList = new List<int>(11);
            mRateChannelEnabled = mCounterChannelEnabled = false;
            // 256 bytes leaves room for up to one packet of leftover bytes in front of a freshly
            // read 128-byte packet in ReadDataAsync.
            mBuffer = new byte[PacketSizeRange.Maximum * 2];
            mBufferHead = mBufferTail = 0;
            mPacketSize = PacketSizeRange.Maximum;
            // Two bytes per scan matches the single default entry appended below;
            // SendScanListAsync recomputes it from the list length.
            mScanByteSize = 2;
            mScanRate = ScanRateRange.Maximum;
            mDecimationFactor = 1;
            // The default list is analog channel 0 at Bipolar50000, encoded as 0x800 (2048). It
            // exists only locally until SendScanListAsync writes it to the device.
            ScanListReset();
            ScanListAppendChannel(ChannelType1.Analog, 0, AnalogRange1.Bipolar50000);
        }
    
        public Protocol(IStreamableConnection connection)
            : this()
        {
            if (connection == null)
                throw new ArgumentNullException("connection");
    
            Connection = connection;
            // 8000 ms in both directions. SendCommandWithReply lowers the read timeout to 100 ms
            // for each reply and then restores this value.
            Connection.ReadTimeout = Connection.WriteTimeout = 8000;
            // The returned task is not awaited, so the constructor does not wait for the flush to
            // complete.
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
        /// Only an explicit Dispose (disposing true) disposes the connection and nulls it. After
        /// that, every device call throws MemberAccessException. When called from the finalizer, it
        /// only sets the flag. Repeated calls return early at the flag.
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

        public async Task<string> QueryDeviceManufacturerAsync()
        {
            return await QueryDeviceManufacturerAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends "info 0" and returns the reply text after the echoed command. A reply that is only
        /// the echo yields null and becomes InvalidDataException. Like every info query, it needs
        /// an idle device.
        /// </summary>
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

        public async Task<string> QueryDeviceNameAsync()
        {
            return await QueryDeviceNameAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Same pattern as the manufacturer query, using "info 1".
        /// </summary>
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

        public async Task<int> QueryFirmwareRevisionAsync()
        {
            return await QueryFirmwareRevisionAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Same pattern as the other info queries, using "info 2", but the reply is parsed as a
        /// number.
        /// </summary>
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

            // The reply is read as hexadecimal digits, so "1A" gives 26. Non-hex text throws
            // FormatException after the command has already completed.
            return Int32.Parse(response, NumberStyles.HexNumber);
        }
    
        public async Task<string> QuerySerialAsync()
        {
            return await QuerySerialAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Same pattern as the other info queries, using "info 6"; the reply text is returned
        /// unchanged.
        /// </summary>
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
    
        public async Task SetPacketSizeAsync(int size)
        {
            await SetPacketSizeAsync(size, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Maps the byte count to device codes 0–3 (16→0, 32→1, 64→2, 128→3). Any other size, even
        /// one inside PacketSizeRange such as 48, throws before the connection is checked.
        /// </summary>
        public async Task SetPacketSizeAsync(int size, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            string cmd = "ps ";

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
                default:
                    throw new ArgumentOutOfRangeException("size");
            }
            
            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (this.IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            await SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Set by AcquisitionStartAsync and SyncStartAsync after their write succeeds, and cleared
        /// by AcquisitionStopAsync once the stream is drained. SendCommandWithReply and most
        /// configuration methods throw while it is true.
        /// </summary>
        public bool IsAcquiring { get; protected set; }

        public async Task AcquisitionStartAsync()
        {
            await AcquisitionStartAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// The start command is written without reading a reply. SendCommandWithReply refuses once
        /// acquiring, and the bytes that follow belong to ReadDataAsync.
        /// </summary>
        public async Task AcquisitionStartAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (this.IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            string cmd = "start 0";
            byte[] cmdBytes = null;

            // Drops any bytes left from an earlier run, so the first ReadDataAsync call parses
            // from a clean buffer at index 0.
            mBufferHead = mBufferTail = 0;
            cmdBytes = Encoding.UTF8.GetBytes(cmd + "\r");

            await Connection.WriteAsync(cmdBytes, 0, cmdBytes.Length, cancellationToken).ConfigureAwait(false);
            // Set only after the write returns. If WriteAsync throws or is cancelled, the object
            // stays idle and configuration calls still work.
            this.IsAcquiring = true;
        }
    
        public async Task AcquisitionStopAsync()
        {
            await AcquisitionStopAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Does not check IsAcquiring, so it can also be used to drain a device that is already
        /// idle. The stop command is written raw because SendCommandWithReply would throw while
        /// acquiring.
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

            // resp: stop 0\r
            // flush all outstanding data
            mBufferTail = mBufferHead = 0;
            // Saves the caller's read timeout so it can be restored after the drain, which waits
            // up to 8000 ms per read.
            int oldReadTO = Connection.ReadTimeout;
            // Counts consecutive zero-length reads. Five in a row end the drain even if no stop
            // echo was seen.
            int emptyReads = 0;
            Connection.ReadTimeout = 8000;
            do
            {
                try
                {
                    // Each read writes from index 0, so only the newest chunk is searched for the
                    // echo, and earlier sample data is discarded.
                    mBufferHead = await Connection.ReadAsync(mBuffer, 0, mPacketSize, cancellationToken).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    // A timeout means the device has gone quiet, so the drain ends as if the echo
                    // had arrived.
                    break;
                }

                // Continue jumps to the while condition, which keeps looping while emptyReads is
                // below 5; a later non-empty read resets the counter.
                if (mBufferHead == 0)
                {
                    ++emptyReads;
                    continue;
                }

                emptyReads = 0;
                // Walks backward from the newest byte looking for 's','t','o','p' immediately
                // followed by CR. The lower bound keeps i - 4 inside the chunk. For example, a
                // 40-byte chunk ending in "stop\r" matches at i = 39.
                for (int i = mBufferHead - 1; i >= mBufferTail + 4; --i)
                {
                    if (mBuffer[i] != 0 &&
                        mBuffer[i - 4] == (byte)'s' &&
                        mBuffer[i - 3] == (byte)'t' &&
                        mBuffer[i - 2] == (byte)'o' &&
                        mBuffer[i - 1] == (byte)'p' &&
                        mBuffer[i] == (byte)'\r')
                    {
                        // Forcing head to 0 and emptyReads to 5 makes the while condition false,
                        // so the drain ends right after the echo is found.
                        mBufferHead = 0;
                        emptyReads = 5;
                        break;
                    }
                }
            } while (mBufferHead > 0 || emptyReads < 5);

            Connection.ReadTimeout = oldReadTO;

            // clear response
            mBufferTail = mBufferHead = 0;
            // Cleared last, so configuration calls stay blocked until the stream has been drained
            // and the buffer reset.
            this.IsAcquiring = false;
        }
    
        public void ScanListReset()
        {
            if (this.IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            mScanList.Clear();
            mRateChannelEnabled = false;
            mCounterChannelEnabled = false;
        }
    
        /// <summary>
        /// Digital adds entry 8 and counter adds entry 10, neither with range bits. A digital
        /// duplicate is found by scanning for low nibble 8, while a counter duplicate is found
        /// through mCounterChannelEnabled. Any other type, including Rate, throws
        /// ArgumentException.
        /// </summary>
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
                        if ((mScanList[idx] & 0x0F) == 8)
                            throw new InvalidOperationException("Duplicate channels.");
                    }

                    mScanList.Add(8);
                    break;
                case ChannelType1.Counter:
                    // See if a counter channel was already added.
                    if (mCounterChannelEnabled)
                        throw new InvalidOperationException("Duplicate channels.");

                    mScanList.Add(10);
                    mCounterChannelEnabled = true;
                    break;
                default:
                    throw new ArgumentException("invalid channel type", "type");
            }
        }
    
        /// <summary>
        /// Validates the type and channel number before checking IsAcquiring, so a bad argument is
        /// reported even while acquiring.
        /// </summary>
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
                // Entries keep the channel number in the low nibble, so this also rejects an
                // analog channel already in the list as a thermocouple. Digital, rate and counter
                // entries (8, 9, 10) can never match 0–7.
                if ((mScanList[idx] & 0x0F) == channelNumber)
                    throw new InvalidOperationException("Duplicate channels.");
            }

            // Range bits are ORed onto the channel number.
            int entry = channelNumber;

            // 0x800 marks the Bipolar50000 to Bipolar1000 group, and bits 8–10 hold a step 0–5
            // within either group. Each case jumps to the Bipolar500 case, which appends the
            // entry; Bipolar500 itself appends the bare channel number. For example, channel 3 at
            // Bipolar25000 gives 3 | 0x800 | 0x100 = 0x903, later sent as 2307.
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
                    mScanList.Add(entry);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("gain");
            }
        }
    
        /// <summary>
        /// Checks are in the same order as the analog overload, and the shared low-nibble duplicate
        /// check keeps a channel from being both analog and thermocouple.
        /// </summary>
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

            // 0x1000 flags a thermocouple entry, and bits 8–10 hold the type code. Type B keeps
            // code 0 and reaches the append case with no type bits.
            int entry = channelNumber | 0x1000;

            // Each case jumps to the B case, which appends. For example, channel 2 type K gives 2
            // | 0x1000 | 0x300 = 0x1302, later sent as 4866.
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
                    mScanList.Add(entry);
                    break;
                default:
                    throw new ArgumentOutOfRangeException("tcType");
            }
        }
    
        /// <summary>
        /// Only one rate entry is allowed, tracked by mRateChannelEnabled rather than by scanning
        /// the list. The range is validated before IsAcquiring is checked.
        /// </summary>
        public void ScanListAppendChannel(ChannelType1 type, RateRange1 rate)
        {
            if (type != ChannelType1.Rate)
                throw new ArgumentException("invalid channel type", "type");

            // See if a rate channel was already added.
            if (mRateChannelEnabled)
                throw new InvalidOperationException("Duplicate channels.");

            // Low nibble 9 marks the rate entry, and bits 8–11 hold code 1 for Rate50000 up to 12
            // (0xC) for Rate10.
            int entry = 0x9;

            // For example, Rate1000 gives 0x9 | 0x600 = 0x609, later sent as 1545.
            switch (rate)
            {
                case RateRange1.Rate50000:
                    entry |= 0x100;
                    break;
                case RateRange1.Rate20000:
                    entry |= 0x200;
                    break;
                case RateRange1.Rate10000:
                    entry |= 0x300;
                    break;
                case RateRange1.Rate5000:
                    entry |= 0x0400;
                    break;
                case RateRange1.Rate2000:
                    entry |= 0x0500;
                    break;
                case RateRange1.Rate1000:
                    entry |= 0x600;
                    break;
                case RateRange1.Rate500:
                    entry |= 0x0700;
                    break;
                case RateRange1.Rate200:
                    entry |= 0x0800;
                    break;
                case RateRange1.Rate100:
                    entry |= 0x0900;
                    break;
                case RateRange1.Rate50:
                    entry |= 0x0A00;
                    break;
                case RateRange1.Rate20:
                    entry |= 0x0B00;
                    break;
                case RateRange1.Rate10:
                    entry |= 0x0C00;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("rate");
            }

            if (IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            mScanList.Add(entry);
            mRateChannelEnabled = true;
        }
    
        public async Task SendScanListAsync()
        {
            await SendScanListAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the local list to the device, one entry per command, and waits for each echo in
        /// turn.
        /// </summary>
        public async Task SendScanListAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            // An empty list gets entry 0, which is analog channel 0 with no range bits (the
            // Bipolar500 encoding). This entry also stays in the local list.
            if (mScanList.Count == 0)
                mScanList.Add(0);

            string cmd = null;

            for (int idx = 0; idx < mScanList.Count; ++idx)
            {
                // The position comes first, so the device list keeps the local order. For example,
                // entry 2307 at index 0 is sent as "slist 0 2307".
                cmd = String.Concat("slist ", idx.ToString(), " ", mScanList[idx]);
                // If one command throws, later entries are not sent and mScanByteSize keeps its
                // old value.
                await SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            }

            // Two bytes per entry per scan; for example, three entries give 6. ReadDataAsync uses
            // this to cut whole scans and also reads mScanList.Count directly, so the list must
            // not change between this call and reading data.
            mScanByteSize = mScanList.Count * 2;
        }
    
        public async Task SetScanRateAsync(int rate)
        {
            await SetScanRateAsync(rate, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// The rate is checked against ScanRateRange (4 to 2232) before the connection, and a value
        /// outside it never reaches the device.
        /// </summary>
        public async Task SetScanRateAsync(int rate, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (!ScanRateRange.ContainsValue(rate))
                throw new ArgumentOutOfRangeException("rate");

            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            string cmd = "srate " + rate.ToString();
            await SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            // Stored only after the device has echoed the command, so a failed send leaves the
            // previous value.
            mScanRate = rate;
        }
    
        public async Task SetFilterAsync(int analogChannel, FilterMode2 mode)
        {
            await SetFilterAsync(analogChannel, mode, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends "filter &lt;channel&gt; &lt;mode&gt;" with mode code 0 LastPoint, 1 Average, 2
        /// Maximum or 3 Minimum. For example, channel 5 with Average sends "filter 5 1".
        /// </summary>
        public async Task SetFilterAsync(int analogChannel, FilterMode2 mode, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (!AnalogChannelsRange.ContainsValue(analogChannel))
                throw new ArgumentOutOfRangeException("analogChannel");

            string cmd = "filter " + analogChannel.ToString() + " ";

            switch (mode)
            {
                case FilterMode2.LastPoint:
                    cmd += "0";
                    break;
                case FilterMode2.Average:
                    cmd += "1";
                    break;
                case FilterMode2.Maximum:
                    cmd += "2";
                    break;
                case FilterMode2.Minimum:
                    cmd += "3";
                    break;
                default:
                    throw new ArgumentOutOfRangeException("mode");
            }

            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            await SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
        }
    
        public async Task SetDecimationFactorAsync(int factor)
        {
            await SetDecimationFactorAsync(factor, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends "dec &lt;factor&gt;" for factors 1 to 32767, checked before the connection.
        /// </summary>
        public async Task SetDecimationFactorAsync(int factor, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (!DecimationFactorRange.ContainsValue(factor))
                throw new ArgumentOutOfRangeException("factor");

            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            string cmd = "dec " + factor.ToString();
            await SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            // Stored only after the echo, as with the scan rate.
            mDecimationFactor = factor;
        }
    
        public async Task<int[]> QueryCjcDeltaOffsetsAsync()
        {
            return await QueryCjcDeltaOffsetsAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads all eight thermocouple offsets with one "cjcdelta -1" command.
        /// </summary>
        public async Task<int[]> QueryCjcDeltaOffsetsAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            string response = await SendCommandWithReply("cjcdelta -1", cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            if (response == null)
                throw new InvalidDataException();

            int[] results = new int[ThermocoupleChannelsRange.Maximum + 1];
            // The reply is split on single spaces, and the first eight fields become channels 0–7.
            // For example, "1 -2 0 0 0 0 0 3" gives [1, -2, 0, 0, 0, 0, 0, 3]. Fewer than eight
            // fields throws IndexOutOfRangeException, a non-integer field throws FormatException,
            // and extra fields are ignored.
            string[] parts = response.Split(new char[] { ' ' });

            for (int cnt = 0; cnt <= ThermocoupleChannelsRange.Maximum; ++cnt)
                results[cnt] = Int32.Parse(parts[cnt], NumberStyles.Integer);

            return results;
        }

        public async Task SetCjcDeltaOffsetsAsync(int[] values)
        {
            await SetCjcDeltaOffsetsAsync(values, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Every value is checked against CjcDeltaRange (-100 to 100) before anything is sent, so a
        /// bad value leaves the device untouched.
        /// </summary>
        public async Task SetCjcDeltaOffsetsAsync(int[] values, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (values == null)
                throw new ArgumentNullException("values");

            if (values.Length != ThermocoupleChannelsRange.Maximum + 1)
                throw new ArgumentOutOfRangeException("values");

            for (int cnt = 0; cnt <= ThermocoupleChannelsRange.Maximum; ++cnt)
            {
                if (!CjcDeltaRange.ContainsValue(values[cnt]))
                    throw new ArgumentOutOfRangeException("values");
            }

            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            string cmd = null;

            // Writes channels 0–7 in order, for example "cjcdelta 0 1". A failure midway leaves
            // earlier channels written and skips the final command.
            for (int cnt = 0; cnt <= ThermocoupleChannelsRange.Maximum; ++cnt)
            {
                cmd = String.Concat("cjcdelta ", cnt.ToString(), " ", values[cnt]);
                await SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            }

            // save and invalidate cjcdelta values
            await SendCommandWithReply("cjcdelta -2", cancellationToken).ConfigureAwait(false);
        }
    
        public async Task SetRateChannelMovingAverageAsync(int factor)
        {
            await SetRateChannelMovingAverageAsync(factor, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends "ffl &lt;factor&gt;" with a factor from 1 to 64, checked before the connection.
        /// </summary>
        public async Task SetRateChannelMovingAverageAsync(int factor, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (!MovingAverageRange.ContainsValue(factor))
                throw new ArgumentOutOfRangeException("factor");

            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            string cmd = "ffl " + factor.ToString();
            await SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
        }
    
        public async Task SetLedColorAsync(LedColor1 color)
        {
            await SetLedColorAsync(color, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends "led 0" for Black up to "led 7" for White, in enum case order. For example, Cyan
        /// sends "led 3".
        /// </summary>
        public async Task SetLedColorAsync(LedColor1 color, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            string cmd = "led ";

            switch (color)
            {
                case LedColor1.Black:
                    cmd += "0";
                    break;
                case LedColor1.Blue:
                    cmd += "1";
                    break;
                case LedColor1.Green:
                    cmd += "2";
                    break;
                case LedColor1.Cyan:
                    cmd += "3";
                    break;
                case LedColor1.Red:
                    cmd += "4";
                    break;
                case LedColor1.Magenta:
                    cmd += "5";
                    break;
                case LedColor1.Yellow:
                    cmd += "6";
                    break;
                case LedColor1.White:
                    cmd += "7";
                    break;
                default:
                    throw new ArgumentOutOfRangeException("color");
            }

            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            // NOTE: LED should be changeable while acquiring.
            if (IsAcquiring)
            {
                // While acquiring, SendCommandWithReply would throw, so the command is written raw
                // and no echo is read or checked.
                byte[] bytes = Encoding.UTF8.GetBytes(cmd + "\r");
                await Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // When idle, the echo is awaited as with any other setting.
                await SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            }
        }
    
        public async Task SetDioStatesAsync(bool[] states)
        {
            await SetDioStatesAsync(states, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Bit n of the endo mask is set when states[n] is true. For example, {true, false, true,
        /// false, false, false, false} gives 1 | 4 = 5 and sends "endo 5". The array must hold
        /// exactly seven entries.
        /// </summary>
        public async Task SetDioStatesAsync(bool[] states, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (states == null)
                throw new ArgumentNullException("states");

            if (states.Length != DigitalChannelsRange.Maximum + 1)
                throw new ArgumentOutOfRangeException("states");

            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (states[2] && mRateChannelEnabled)
                throw new InvalidOperationException("Rate channel in use.");

            if (states[3] && mCounterChannelEnabled)
                throw new InvalidOperationException("Counter channel in use.");

            int bits = 0;
            for (int cnt = 0; cnt <= DigitalChannelsRange.Maximum; ++cnt)
            {
                if (states[cnt])
                    bits |= (0x0001 << cnt);
            }

            string cmd = "endo " + bits;

            // NOTE: digital io should be changeable while acquiring.
            if (IsAcquiring)
            {
                // Written raw while acquiring, with no echo read, as with the LED command.
                byte[] bytes = Encoding.UTF8.GetBytes(cmd + "\r");
                await Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            }
        }
    
        public async Task SetDioOutputValuesAsync(bool[] outputValues)
        {
            await SetDioOutputValuesAsync(outputValues, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the dout mask like SetDioStatesAsync, but silently drops bits 2 and 3 instead of
        /// throwing.
        /// </summary>
        public async Task SetDioOutputValuesAsync(bool[] outputValues, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (outputValues == null)
                throw new ArgumentNullException("outputValues");

            if (outputValues.Length != DigitalChannelsRange.Maximum + 1)
                throw new ArgumentOutOfRangeException("outputValues");

            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            int bits = 0;
            for (int cnt = 0; cnt <= DigitalChannelsRange.Maximum; ++cnt)
            {
                if (outputValues[cnt])
                    bits |= (0x0001 << cnt);
            }

            // For example, all seven values true with a rate channel enabled give 127 & ~4 = 123,
            // sent as "dout 123".
            if (outputValues[2] && mRateChannelEnabled)
                bits &= ~(0x0001 << 2);

            if (outputValues[3] && mCounterChannelEnabled)
                bits &= ~(0x0001 << 3);

            string cmd = "dout " + bits;

            // NOTE: digital io should be changeable while acquiring.
            if (IsAcquiring)
            {
                // Written raw while acquiring, with no echo read.
                byte[] bytes = Encoding.UTF8.GetBytes(cmd + "\r");
                await Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            }
        }
    
        public async Task<bool[]> QueryDioValuesAsync()
        {
            return await QueryDioValuesAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends "din" and needs an idle device. A reply that is only the echo throws
        /// InvalidDataException, and a non-decimal reply throws FormatException.
        /// </summary>
        public async Task<bool[]> QueryDioValuesAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            string response = await SendCommandWithReply("din", cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            if (response == null)
                throw new InvalidDataException();

            int bits = Int32.Parse(response, NumberStyles.Integer);
            // Seven flags, one per digital line index 0–6.
            bool[] results = new bool[DigitalChannelsRange.Maximum + 1];

            for (int cnt = 0; cnt <= DigitalChannelsRange.Maximum; ++cnt)
                results[cnt] = ((bits & (0x0001 << (DigitalChannelsRange.Maximum + 1 - cnt))) != 0);

            return results;
        }
    
        public async Task SendResetCounterAsync()
        {
            await SendResetCounterAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends "reset 1". Like the LED and digital output commands, it is written raw while
        /// acquiring and awaited for its echo when idle.
        /// </summary>
        public async Task SendResetCounterAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            string cmd = "reset 1";

            if (IsAcquiring)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(cmd + "\r");
                await Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            }
        }
    
        public async Task<int> ReadDataAsync(short[] buffer, int offset, int count)
        {
            return await ReadDataAsync(buffer, offset, count, CancellationToken.None);
        }

        /// <summary>
        /// Count is in scans, not samples: count * mScanList.Count shorts are written from offset,
        /// and the return value is the number of whole scans delivered. The connection is read only
        /// when less than one scan is buffered, so one call returns at most what the leftovers plus
        /// a single read hold. It may return fewer scans than asked, or 0 when the read yields
        /// nothing.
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

            // The capacity check counts samples. For example, offset 10 and 4 scans of 3 channels
            // need at least 22 elements.
            if (buffer.Length < offset + (count * mScanList.Count))
                throw new ArgumentException("Buffer overflow.");

            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            // Only valid after AcquisitionStartAsync or SyncStartAsync; the buffer indices are
            // reset by those calls.
            if (!IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            if (((mBufferHead - mBufferTail) < mScanByteSize))
            {
                // Moves the partial scan to the front so new data continues it. For example, head
                // 20 and tail 16 copy 4 bytes to indices 0–3, and the read appends at index 4.
                for (int i = 0; i < mBufferHead - mBufferTail; ++i)
                    mBuffer[i] = mBuffer[i + mBufferTail];

                mBufferHead = mBufferHead - mBufferTail;
                mBufferTail = 0;
                int count2 = await Connection.ReadAsync(mBuffer, mBufferHead, mPacketSize, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // The leftover partial scan stays buffered, so the next call continues from it.
                if (count2 <= 0)
                    return 0;

                mBufferHead += count2;
                // Skips trailing zero bytes from the end of the buffer, then tests the first
                // non-zero byte as the end of a status message: "stop", a space, '0', a status
                // digit and CR, followed by a zero byte. Any mismatch ends the search, and the
                // bytes are treated as samples.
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

                        // Steps back from the CR to the status digit. Digits 1, 2 and 3 raise
                        // overflow, I/O and synchronization exceptions; for example, "stop 01\r"
                        // throws OverflowException. Any other digit is treated as sample data.
                        --j;
                        if (mBuffer[j] == (byte)'1')
                            throw new OverflowException("Device buffer overflow.");

                        if (mBuffer[j] == (byte)'2')
                            throw new IOException("Unstable communications.");

                        if (mBuffer[j] != (byte)'3')
                            break;

                        throw new SynchronizationException("Synchronization error.");
                    }
                }
                // An odd read would split a 16-bit sample, so the final byte is dropped from the
                // buffer and DataMisalignedException is thrown. The even part stays buffered for
                // the next call.
                if (count2 % 2 != 0)
                {
                    mBufferHead = mBufferHead - 1;
                    throw new DataMisalignedException();
                }
            }

            // Clamps the request to the whole scans available. For example, 20 buffered bytes with
            // 6-byte scans and 5 requested gives 3 scans, and 2 bytes remain.
            if (count * mScanByteSize > mBufferHead - mBufferTail)
                count = (mBufferHead - mBufferTail) / mScanByteSize;

            // Samples are little-endian, low byte first. For example, bytes 0x34 and 0x12 give
            // 0x1234. Values at or above 0x8000 wrap to negative shorts.
            for (int k = 0, lmt = count * mScanList.Count; k < lmt; ++k)
                buffer[offset + k] = (short)((mBuffer[mBufferTail + k * 2 + 1] << 8) | mBuffer[mBufferTail + k * 2]);

            // Advances the tail past the bytes consumed; any partial scan stays for the next call.
            mBufferTail += count * mScanByteSize;
            return count;
        }
    
        public async Task<int[]> SyncGetAsync(SyncGetDetail1 detail)
        {
            return await SyncGetAsync(detail, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends "syncget" with code 0–4, in the order of the enum cases, and needs an idle device.
        /// </summary>
        public async Task<int[]> SyncGetAsync(SyncGetDetail1 detail, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            string cmd = "syncget ";
            switch (detail)
            {
                case SyncGetDetail1.PreferredTimingConstant:
                    cmd += "0";
                    break;
                case SyncGetDetail1.ForcedResync:
                    cmd += "1";
                    break;
                case SyncGetDetail1.TimeParameter:
                    cmd += "2";
                    break;
                case SyncGetDetail1.ActiveTimingConstant:
                    cmd += "3";
                    break;
                case SyncGetDetail1.PerformanceCharacteristics:
                    cmd += "4";
                    break;
                default:
                    throw new ArgumentOutOfRangeException("detail");
            }

            string response = await SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            if (response == null)
                throw new InvalidDataException();

            int[] r = null;

            // PerformanceCharacteristics expects two space-separated integers, so "12 34" gives
            // [12, 34]. Every other detail parses the whole reply as one integer.
            switch (detail)
            {
                case SyncGetDetail1.PreferredTimingConstant:
                    r = new int[1] { Int32.Parse(response, NumberStyles.Integer) };
                    break;
                case SyncGetDetail1.ForcedResync:
                    r = new int[1] { Int32.Parse(response, NumberStyles.Integer) };
                    break;
                case SyncGetDetail1.TimeParameter:
                    r = new int[1] { Int32.Parse(response, NumberStyles.Integer) };
                    break;
                case SyncGetDetail1.ActiveTimingConstant:
                    r = new int[1] { Int32.Parse(response, NumberStyles.Integer) };
                    break;
                case SyncGetDetail1.PerformanceCharacteristics:
                    string[] parts = response.Split(new char[] { ' ' });
                    r = new int[2] {Int32.Parse(parts[0], NumberStyles.Integer), Int32.Parse(parts[1], NumberStyles.Integer) };
                    break;
            }

            return r;
        }

        public async Task SyncSetAsync(int timingConstant)
        {
            await SyncSetAsync(timingConstant, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Accepts 0–65535, the range of an unsigned 16-bit value, and waits for the echo.
        /// </summary>
        public async Task SyncSetAsync(int timingConstant, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (timingConstant < 0 || timingConstant > 65535)
                throw new ArgumentOutOfRangeException("timingConstant");

            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            await SendCommandWithReply("syncset " + timingConstant, cancellationToken).ConfigureAwait(false);
        }

        public async Task SyncStartAsync(int timeParameter)
        {
            await SyncStartAsync(timeParameter, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// The time parameter must be 1–65535; zero is rejected, unlike SyncSetAsync.
        /// </summary>
        public async Task SyncStartAsync(int timeParameter, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            if (timeParameter <= 0 || timeParameter > 65535)
                throw new ArgumentOutOfRangeException("timeParameter");

            if (Connection == null)
                throw new MemberAccessException("Missing Connection.");

            if (IsAcquiring)
                throw new InvalidOperationException("Invalid device state.");

            string cmd = "syncstart " + timeParameter;
            byte[] bytes = null;

            // Like AcquisitionStartAsync, it clears the receive buffer, writes without reading a
            // reply and marks the object acquiring. ReadDataAsync and AcquisitionStopAsync then
            // handle the stream the same way.
            mBufferHead = mBufferTail = 0;
            bytes = Encoding.UTF8.GetBytes(cmd + "\r");

            await Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
            this.IsAcquiring = true;
        }
    
        /// <summary>
        /// Writes cmd plus CR, gathers reply bytes until a CR appears or a read returns nothing,
        /// and checks that the reply starts with cmd. It then returns the text after the echo and
        /// one following character. For example, for "info 0" the reply "info 0 ABC\r" gives "ABC",
        /// while the reply "info 0\r" gives null, which callers that need data turn into
        /// InvalidDataException.
        /// </summary>
        protected async Task<string> SendCommandWithReply(string cmd, CancellationToken cancellationToken)
        {
            const int bufferLength = 1024;
            // A fresh 1024-byte buffer per call; the reply must fit in it.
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
                // On cancellation the connection is flushed before rethrowing.
                // ExceptionDispatchInfo keeps the original stack trace.
                await Connection.FlushAsync().ConfigureAwait(false);
                ExceptionDispatchInfo edi = ExceptionDispatchInfo.Capture(ex);
                edi.Throw();
            }

            int oldTimeout = Connection.ReadTimeout;

            // DI-2008 has a 100 msec round trip assumption from USB controller and it doesn't always
            // include the <CR> terminator, which makes reads time out.  Instead of waiting for the
            // terminator, we gather up data in 100 msec chunks until one of them contains the terminator.
            Connection.ReadTimeout = 100;

            do
            {
                try
                {
                    // Each chunk is appended at offset, so a reply split over several 100 ms reads
                    // is reassembled in place.
                    count = await Connection.ReadAsync(buffer, offset, buffer.Length - offset, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException ex)
                {
                    // The caller's timeout is restored on every exit path from the read loop.
                    await Connection.FlushAsync().ConfigureAwait(false);
                    Connection.ReadTimeout = oldTimeout;
                    ExceptionDispatchInfo edi = ExceptionDispatchInfo.Capture(ex);
                    edi.Throw();
                }
                catch (Exception)
                {
                    // Any other exception restores the timeout and propagates unchanged.
                    Connection.ReadTimeout = oldTimeout;
                    throw;
                }

                // Stops at the first CR and cuts count to the bytes before it, so the CR and
                // anything after it in that chunk are excluded and discarded.
                for (int cnt = 0; cnt < count; ++cnt)
                {
                    if (buffer[offset + cnt] == 0x0D)
                    {
                        eol = true;
                        count = cnt;
                        break;
                    }
                }

                // The loop ends when a CR is found or a read returns 0 bytes; in the second case,
                // whatever was gathered so far is used as the reply.
                offset += count;
            } while ((count > 0) && !eol);

            Connection.ReadTimeout = oldTimeout;
            count = offset;
            // The reply is decoded as UTF-8 from the start of the buffer, with the CR already
            // excluded.
            string str = Encoding.UTF8.GetString(buffer, 0, count);
            cancellationToken.ThrowIfCancellationRequested();

            // make sure the response echoes the request
            if (str.Length < cmd.Length || str.Substring(0, cmd.Length) != cmd)
            {
                // this is not our response, throw our response out
                throw new InvalidDataException();
            }

            // extract the information reply
            // %-%-%-%\r - info\r - C1\0 - and the \0
            if (count - cmdBytes.Length < 0)
                return null;

            // cmdBytes.Length is the command length plus one, so the echo and the separator after
            // it are skipped. Byte counts equal string indices only while the reply is single-byte
            // UTF-8 text.
            return str.Substring(cmdBytes.Length, count - cmdBytes.Length);
        }

        private bool _disposed;
        /// <summary>
        /// Encoded entries in send order. The low nibble is the channel (0–7) or 8, 9 or 10 for
        /// digital, rate and counter, and higher bits carry range, rate code or thermocouple flag
        /// and type.
        /// </summary>
        protected List<int> mScanList;
        /// <summary>
        /// Set by the rate and counter append overloads and cleared only by ScanListReset; the
        /// digital line checks read them too.
        /// </summary>
        protected bool mRateChannelEnabled;
        protected bool mCounterChannelEnabled;
        /// <summary>
        /// Receive buffer shared by ReadDataAsync and the stop drain. Unread bytes lie from
        /// mBufferTail up to mBufferHead.
        /// </summary>
        protected byte[] mBuffer;
        protected int mBufferHead;
        protected int mBufferTail;
        /// <summary>
        /// Bytes requested per read in ReadDataAsync and AcquisitionStopAsync; the constructor sets
        /// it to 128.
        /// </summary>
        protected int mPacketSize;
        /// <summary>
        /// Bytes in one scan, two per scan-list entry, set by SendScanListAsync.
        /// </summary>
        protected int mScanByteSize;
        protected int mScanRate;
        protected int mDecimationFactor;

        /// <summary>
        /// Public and settable. Every method that talks to the device checks it for null, and
        /// Dispose disposes and clears it.
        /// </summary>
        public IStreamableConnection Connection { get; set; }
    }
}
