/*
 * Drives a DI-2108 data-acquisition unit through a Protocol object. Callers add channels with
 * ChannelFactory, then InitializeAsync checks them and programs the unit, and
 * AcquisitionStartAsync, ReadDataAsync and AcquisitionStopAsync run a streaming scan, while
 * SingleScanInAsync and SingleScanOutAsync read or set digital lines one shot at a time.
 * InitializeAsync is the hub: it splits Channels into input and output lists, builds the scan
 * list, and fills the scan width and per-channel offsets that ReadDataAsync later uses to pull
 * each channel's samples out of the interleaved read buffer. All hardware traffic goes through
 * Protocol, which Dispose releases and nulls, so later calls fail. The Dynamic interface members
 * mirror the static ones, except that the clock divisor range tightens with the number of analog
 * inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Pribero.Collections;
using Pribero.Devices.Dynamic;
using Pribero.Protocols.DI2108;
using Pribero.Protocols.Enums;

namespace Pribero.Devices.DI2108
{
    /// <summary>
    /// Implements both the static and the Dynamic interface families; the Dynamic ones are explicit
    /// implementations that route through the protected Dynamic* members near the end of the class.
    /// </summary>
    public class Device : IConnection, IReadOnlyDeviceBaseClock, IDevice, IClockDivisors, IStreamingAcquisition, ISingleScanIn, ISingleScanOut, IExternalClock,
        Dynamic.IReadOnlyDeviceBaseClock, Dynamic.IDevice, Dynamic.IClockDivisors, Dynamic.ISingleScanIn, Dynamic.ISingleScanOut, IDisposable

    {
      

        /// <summary>
        /// Input channels taken from Channels by InitializeAsync, in Channels order; that order is
        /// also the index order of _ScanListOffsets and the order ReadDataAsync fills DataIn.
        /// </summary>
        protected IList<ChannelIn> mChannelsIn;
        /// <summary>
        /// Output channels taken from Channels by InitializeAsync; their numbers index the digital
        /// state arrays sent to the unit.
        /// </summary>
        protected IList<ChannelOut> mChannelsOut;

        /// <summary>
        /// Number of 16-bit slots in one scan as counted by InitializeAsync: every input adds one
        /// except a second or later DigitalIn, because all digital inputs share one slot.
        /// ReadDataAsync uses it as the stride through the read buffer.
        /// </summary>
        private int _CachedChannelsInScan;
        /// <summary>
        /// For each entry of mChannelsIn, its slot inside one scan; several DigitalIn channels can
        /// hold the same offset.
        /// </summary>
        private int[] _ScanListOffsets;
        /// <summary>
        /// Raw sample buffer, allocated once by the first InitializeAsync and reused by every
        /// ReadDataAsync.
        /// </summary>
        private short[] _ReadDataBuffer;
        
        /// <summary>
        /// Sets the fixed capabilities only; it gives no Protocol, so a device built this way fails
        /// with MemberAccessException until Protocol is assigned.
        /// </summary>
        protected Device()
        {
            // A single base clock; BaseClock always reads entry 0 of this list.
            SupportedBaseClocks = new ReadOnlyIndexerProperty<double>(new List<double> { Protocols.DI2108.Protocol.BaseClock });
            Manufacturer = "Pribero Instruments, Inc.";
            Model = "DI-2108";
            // Stays empty unless the connection reports a serial or QueryDeviceAsync reads one.
            Serial = "";
            Channels = new List<IChannel>();
            mChannelsIn = new List<ChannelIn>();
            mChannelsOut = new List<ChannelOut>();
            // Maps each channel type to the channel numbers ChannelFactory accepts. Analog numbers
            // are shifted up by one so users count analog inputs from 1; the scan-list and filter
            // code later subtracts 1 before talking to the protocol.
            SupportedChannels = new Dictionary<Type, IReadOnlyRange<int>>
            {
                {typeof(AnalogVoltageIn),checked(new ReadOnlyRange<int>(Protocol.AnalogChannelsRange.Minimum+1, Protocol.AnalogChannelsRange.Maximum+1)) },
                {typeof(DigitalIn),new ReadOnlyRange<int>(Protocol.DigitalChannelsRange) },
                {typeof(DigitalOut),new ReadOnlyRange<int>(Protocol.DigitalChannelsRange) },
                {typeof(FrequencyIn), new ReadOnlyRange<int>(Protocol.RateChannelsRange) },
                {typeof(CounterIn),new ReadOnlyRange<int>(Protocol.CounterChannelsRange) }
            };
            // One divisor range, taken from the protocol's scan-rate range; InitializeAsync checks
            // ClockDivisors[0] against it.
            SupportedClockDivisorsRange = new ReadOnlyIndexerProperty<IReadOnlyRange<double>>(new List<IReadOnlyRange<double>>
            {
                new ReadOnlyRange<double>(Protocol.ScanRateRange.Minimum,Protocol.ScanRateRange.Maximum)
            });
            // The divisor starts at the top of the range. The setter rounds to a whole number away
            // from zero, so setting 12.5 stores 13 and 12.4 stores 12, which keeps the later int
            // cast in InitializeAsync exact.
            ClockDivisors = new IndexerProperty<double>(new List<double> { Protocol.ScanRateRange.Maximum }
                ,null,(source, index, value) => { source[index] = Math.Round(value,MidpointRounding.AwayFromZero); },null);
            // Single-shot reads and writes only accept plain digital channels; the checks use the
            // exact runtime type.
            SupportedSingleScanInChannelTypes = new ReadOnlyIndexerProperty<Type>(new List<Type> { typeof(DigitalIn) });
            SupportedSingleScanOutChannelTypes = new ReadOnlyIndexerProperty<Type>(new List<Type> { typeof(DigitalOut) });
            FirmwareRevision = 0;
            _CachedChannelsInScan = 0;
            // Working copy that DynamicSupportedClockDivisorsRange rewrites in place when the
            // analog channel count changes.
            _DynamicSupportedClockDivisorsRange = new IndexerProperty<IReadOnlyRange<double>>(new List<IReadOnlyRange<double>>(SupportedClockDivisorsRange));
        }

        public Device(Protocol protocol) : this()
        {
            // A null protocol is rejected at once, so every later Protocol access assumes a value
            // until Dispose clears it.
            Protocol = protocol ?? throw new ArgumentNullException(nameof(protocol));

            // Reads the serial from the connection when it can supply one; a NotSupportedException
            // leaves Serial empty rather than failing construction.
            if (Protocol.Connection is IPassiveSerial serial)
            {
                try { Serial = serial.GetSerial(); } catch (NotSupportedException) { }
            }
        }
        public bool IsConnected
        {
            // Delegates to the connection; this getter throws if Protocol is null, for example
            // after Dispose.
            get { return ((IConnection)Protocol.Connection).IsConnected; }
        }

        public async Task ConnectAsync()
        {
            await ConnectAsync(CancellationToken.None).ConfigureAwait(false);
        }
        public async Task ConnectAsync(CancellationToken cancellationToken)
        {
            await ((IConnection)Protocol.Connection).ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        public async Task DisconnectAsync()
        {
            await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        }
        public async Task DisconnectAsync(CancellationToken cancellationToken)
        {
            await ((IConnection)Protocol.Connection).DisconnectAsync(cancellationToken).ConfigureAwait(false);
        }
        public bool SupportsIndependentChannelSampleRates { get { return false; } }
        /// <summary>
        /// All input channels share one rate, so the helper applies the requested rate to every
        /// input through this device.
        /// </summary>
        public void SetSampleRateOnChannels(double sampleRate)
        {
            ClosestMatchSampleRate1.SetSampleRateOnInputChannels(this, sampleRate);
        }
        public IReadOnlyDictionary<Type, IReadOnlyRange<int>> SupportedChannels { get; protected set; }
        /// <summary>
        /// Returns an existing channel when one with the same number and exact type is already in
        /// Channels; otherwise it creates one, appends it to Channels and returns it. Validation
        /// uses the exact type as the SupportedChannels key, and it refuses while acquiring because
        /// the scan layout is fixed then.
        /// </summary>
        public IChannel ChannelFactory(Type type, int channelNumber)
        {
            if (type == null) { throw new ArgumentNullException(nameof(type)); }
            if (!SupportedChannels.ContainsKey(type)) { throw new ArgumentException("unsupported channel type", nameof(type)); }
            if (!SupportedChannels[type].ContainsValue(channelNumber)) { throw new ArgumentOutOfRangeException(nameof(channelNumber)); }
            if (IsAcquiring) { throw new InvalidOperationException("Invalid device state."); }

            var typeInfo = type.GetTypeInfo();
            IChannel channel = null;
            // Linear search; on a match the existing object is returned, so repeated calls never
            // add duplicates through this path.
            for (int i = 0; i < Channels.Count; ++i)
            {
                channel = Channels[i];
                if (channel.Number == channelNumber && channel.GetType() == type) { return channel; }
            }
            // Picks the concrete channel class whose type is assignable from the requested type,
            // checked in this order.
            if (typeof(AnalogVoltageIn).GetTypeInfo().IsAssignableFrom(typeInfo)) { channel = new AnalogVoltageIn(channelNumber); }
            else if (typeof(DigitalIn).GetTypeInfo().IsAssignableFrom(typeInfo)) { channel = new DigitalIn(channelNumber); }
            else if (typeof(DigitalOut).GetTypeInfo().IsAssignableFrom(typeInfo)) { channel = new DigitalOut(channelNumber); }
            else if (typeof(FrequencyIn).GetTypeInfo().IsAssignableFrom(typeInfo)) { channel = new FrequencyIn(channelNumber); }
            else if (typeof(CounterIn).GetTypeInfo().IsAssignableFrom(typeInfo)) { channel = new CounterIn(channelNumber); }
            else { throw new ArgumentOutOfRangeException(nameof(type)); }
            Channels.Add(channel);
            return channel;
        }
        public IList<IChannel> Channels { get; private set; }
        /// <summary>
        /// Validates the channel set and programs the whole scan configuration; it must run before
        /// streaming or single scans, and the start and single-scan methods call it when their
        /// initialize flag is set.
        /// </summary>
        public async Task InitializeAsync()
        {
            await InitializeAsync(CancellationToken.None).ConfigureAwait(false);
        }
        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Protocol == null) { throw new MemberAccessException("Missing Protocol."); }

            if (Channels.Count == 0) { throw new InvalidOperationException("No channels enabled."); }
            if (IsAcquiring) { throw new InvalidOperationException("Invalid device state."); }
            // A zero revision means QueryDeviceAsync has not run yet, so identity is checked once
            // before any configuration is sent.
            if (FirmwareRevision == 0) { await QueryDeviceAsync(cancellationToken); }
            // Uses ClockDivisors[0] as set, even if it lies outside the narrower dynamic range;
            // only the static range is enforced here.
            if (!SupportedClockDivisorsRange[0].ContainsValue(ClockDivisors[0])) { throw new NotSupportedException("Invalid device clock divisor."); }
            mChannelsIn.Clear();
            mChannelsOut.Clear();
            // Rebuilds both lists on each call, so channels added since the last call are picked
            // up; a channel that is neither input nor output aborts.
            for (int i = 0; i < Channels.Count; ++i)
            {
                if (Channels[i] is ChannelIn) { mChannelsIn.Add((ChannelIn)Channels[i]); }
                else if (Channels[i] is ChannelOut) { mChannelsOut.Add((ChannelOut)Channels[i]); }
                else { throw new NotSupportedException("Unsupported channel type."); }
            }
            bool hasDigital = false;
            bool hasRate = false;
            bool hasCounter = false;
            // Decimation factor sent to the unit; stays 1 when there are no inputs.
            int aqmSamples = 1;
            _CachedChannelsInScan = 0;
            if (mChannelsIn.Count > 0)
            {
                foreach (var ch in mChannelsIn)
                {
                    if (!ch.AcquisitionMode.SupportedSamplesRange.ContainsValue(ch.AcquisitionMode.Samples))
                    {
                        throw new NotSupportedException("Invalid acquisition mode samples.");
                    }
                }
                // The first input sets the common rate; every other input must report the same
                // rate or initialization fails.
                var chSampleRate = mChannelsIn[0].GetSampleRate(this);
                if (!((Dynamic.IReadOnlyChannelSampleRate)mChannelsIn[0]).GetSupportedSampleRateRange(this).ContainsValue(chSampleRate))
                {
                    throw new NotSupportedException("Unsupported channel sample rate.");
                }
                // Only the first input's sample count becomes the unit's decimation factor,
                // although each input's count was range-checked above.
                aqmSamples = mChannelsIn[0].AcquisitionMode.Samples;
                for (int i = 0; i < mChannelsIn.Count; ++i)
                {
                    if (chSampleRate != mChannelsIn[i].GetSampleRate(this))
                    {
                        throw new NotSupportedException("Independent sample rates not supported.");
                    }
                    // Duplicate check compares every later input against this one; the same number
                    // with a different type, such as analog 1 and digital 1, is allowed.
                    for (int c = i + 1; c < mChannelsIn.Count; ++c)
                    {
                        if (mChannelsIn[i].Number == mChannelsIn[c].Number && mChannelsIn[i].GetType() == mChannelsIn[c].GetType())
                        {
                            throw new NotSupportedException("Duplicate channels.");
                        }
                    }
                    // Only the first FrequencyIn is validated: once hasRate is set this block is
                    // skipped for later ones.
                    if (mChannelsIn[i] is FrequencyIn)
                    {
                        if (!hasRate)
                        {
                            var ch = (FrequencyIn)mChannelsIn[i];
                            // The averaging factor must lie between the first and last entries of
                            // the supported list, so that list is taken as sorted ascending.
                            if (ch.AveragingFactor < ch.SupportedAveragingFactors[0]
                                || ch.AveragingFactor > ch.SupportedAveragingFactors[checked(ch.SupportedAveragingFactors.Count - 1)])
                            {
                                throw new NotSupportedException("Invalid averaging factor.");
                            }
                            // The requested frequency range must equal one of the supported ranges
                            // exactly, as judged by CompareTo returning 0.
                            for (int r = 0, rct = ch.SupportedFrequencyRanges.Count; r < rct; ++r)
                            {
                                if (ch.SupportedFrequencyRanges[r].CompareTo(ch.FrequencyRange) == 0)
                                {
                                    hasRate = true; break;
                                }
                            }
                            if (!hasRate) { throw new NotSupportedException("Unsupported frequency range."); }
                        }
                    }
                    else if (mChannelsIn[i] is CounterIn)
                    {
                        hasCounter = true;
                    }
                    else if (mChannelsIn[i] is AnalogVoltageIn)
                    {
                        bool checkRange = false;
                        var channel = (AnalogVoltageIn)mChannelsIn[i];
                        for (int r = 0, rct = channel.SupportedHardwareRanges.Count; r < rct; ++r)
                        {
                            if (channel.SupportedHardwareRanges[r].CompareTo(channel.HardwareRange) == 0)
                            {
                                checkRange = true;
                                break;
                            }
                        }
                        if (!checkRange)
                        {
                            throw new NotSupportedException("Unsupported hardware range.");
                        }
                    }
                    else if (mChannelsIn[i] is DigitalIn)
                    {
                        // All digital inputs travel in one scan word, so only the first one adds
                        // to the scan width; later ones skip the increment.
                        if (hasDigital) { continue; }
                        hasDigital = true;
                    }
                    ++_CachedChannelsInScan;
                }
            }
            for (int i = 0; i < mChannelsOut.Count; ++i)
            {
                if ((mChannelsOut[i].Number == 6 && UseExternalClock)
                    || (mChannelsOut[i].Number == 2 && hasRate)
                    || (mChannelsOut[i].Number == 3 && hasCounter))
                {
                    throw new NotSupportedException("Channel input/output conflict.");
                }
                for (int c = i + 1; c < mChannelsOut.Count; ++c)
                {
                    if (mChannelsOut[i].Number == mChannelsOut[c].Number && mChannelsOut[i].GetType() == mChannelsOut[c].GetType())
                    {
                        throw new NotSupportedException("Duplicate channels.");
                    }
                }
            }
            // The flags are reused below with a new meaning, namely whether that channel kind has
            // already been appended to the scan list.
            hasRate = false;
            hasCounter = false;
            hasDigital = false;
            if (_ReadDataBuffer == null)
            {
                // Sized once to half of the largest packet size, so with a maximum of 2048 it
                // would hold 1024 samples; later calls keep the same buffer.
                _ReadDataBuffer = new short[Protocol.PacketSizeRange.Maximum / 2];
            }
            _ScanListOffsets = new int[mChannelsIn.Count];
            // The scan list is rebuilt from scratch in mChannelsIn order; j is the next free slot
            // and dig remembers the shared digital slot.
            Protocol.ScanListReset();
            // Example: inputs [analog 1, digital 0, analog 2, digital 1] give offsets [0, 1, 2, 1]
            // and j ends at 3, matching the scan width counted above.
            for (int i = 0, j = 0, dig = 0; i < mChannelsIn.Count; i = checked(i + 1))
            {
                if (mChannelsIn[i] is AnalogVoltageIn)
                {
                    // Analog numbers are 1-based in this class, so 1 is subtracted for the
                    // protocol's channel index.
                    Protocol.ScanListAppendChannel(ChannelType2.Analog, mChannelsIn[i].Number - 1);
                    _ScanListOffsets[i] = j;
                    j = checked(j + 1);
                    // The filter follows the channel's acquisition mode interface; a mode matching
                    // none of these four sends no filter command.
                    if (mChannelsIn[i].AcquisitionMode is ILastSample)
                    {
                        await Protocol.SetFilterAsync(mChannelsIn[i].Number - 1, FilterMode1.LastPoint, cancellationToken).ConfigureAwait(false);
                    }
                    else if (mChannelsIn[i].AcquisitionMode is ICascadedIntegratorCombFilter)
                    {
                        await Protocol.SetFilterAsync(mChannelsIn[i].Number - 1, FilterMode1.CicFilter, cancellationToken).ConfigureAwait(false);
                    }
                    else if (mChannelsIn[i].AcquisitionMode is IMaximumSample)
                    {
                        await Protocol.SetFilterAsync(mChannelsIn[i].Number - 1, FilterMode1.Maximum, cancellationToken).ConfigureAwait(false);
                    }
                    else if (mChannelsIn[i].AcquisitionMode is IMinimumSample)
                    {
                        await Protocol.SetFilterAsync(mChannelsIn[i].Number - 1, FilterMode1.Minimum, cancellationToken).ConfigureAwait(false);
                    }
                }
                else if (mChannelsIn[i] is DigitalIn)
                {
                    // The first digital input appends the digital word; later ones point at the
                    // same slot through dig.
                    if (!hasDigital)
                    {
                        Protocol.ScanListAppendChannel(ChannelType2.Digital);
                        hasDigital = true;
                        _ScanListOffsets[i] = dig = j;
                        ++j;
                    }
                    else
                    {
                        _ScanListOffsets[i] = dig;
                    }
                }
                else if (!hasRate && mChannelsIn[i] is FrequencyIn)
                {
                    // Picks the smallest range code whose limit is at least
                    // FrequencyRange.Maximum; for example a maximum of 750 falls through to
                    // Rate1000, and anything above 50e3 keeps the starting Rate50000.
                    var rangeCode = RateRange1.Rate50000;
                    var channel = (FrequencyIn)mChannelsIn[i];
                    if (channel.FrequencyRange.Maximum <= 10) { rangeCode = RateRange1.Rate10; }
                    else if (channel.FrequencyRange.Maximum <= 20) { rangeCode = RateRange1.Rate20; }
                    else if (channel.FrequencyRange.Maximum <= 50) { rangeCode = RateRange1.Rate50; }
                    else if (channel.FrequencyRange.Maximum <= 100) { rangeCode = RateRange1.Rate100; }
                    else if (channel.FrequencyRange.Maximum <= 200) { rangeCode = RateRange1.Rate200; }
                    else if (channel.FrequencyRange.Maximum <= 500) { rangeCode = RateRange1.Rate500; }
                    else if (channel.FrequencyRange.Maximum <= 1e3) { rangeCode = RateRange1.Rate1000; }
                    else if (channel.FrequencyRange.Maximum <= 2e3) { rangeCode = RateRange1.Rate2000; }
                    else if (channel.FrequencyRange.Maximum <= 5e3) { rangeCode = RateRange1.Rate5000; }
                    else if (channel.FrequencyRange.Maximum <= 10e3) { rangeCode = RateRange1.Rate10000; }
                    else if (channel.FrequencyRange.Maximum <= 20e3) { rangeCode = RateRange1.Rate20000; }
                    else if (channel.FrequencyRange.Maximum <= 50e3) { rangeCode = RateRange1.Rate50000; }
                    Protocol.ScanListAppendChannel(ChannelType2.Rate, rangeCode);
                    hasRate = true;
                    _ScanListOffsets[i] = j;
                    j = checked(j + 1);
                    // The averaging factor is sent once, from the rate channel that was appended.
                    await Protocol.SetRateChannelMovingAverageAsync(((IMovingAverage)mChannelsIn[i]).AveragingFactor, cancellationToken);
                }
                else if (!hasCounter && mChannelsIn[i] is CounterIn)
                {
                    Protocol.ScanListAppendChannel(ChannelType2.Counter);
                    hasCounter = true;
                    _ScanListOffsets[i] = j;
                    j = checked(j + 1);
                }
            }
            // One flag per digital line; true marks the line as an output, and every other line
            // stays an input.
            var digitalStates = new bool[Protocol.DigitalChannelsRange.Maximum + 1];
            for (int i = 0; i < digitalStates.Length; ++i) { digitalStates[i] = false; }
            for (int i = 0; i < mChannelsOut.Count; ++i)
            {
                digitalStates[mChannelsOut[i].Number] = true;
            }
            // The scan list is sent only when there are inputs; direction, scan rate and
            // decimation are sent in every case.
            if (mChannelsIn.Count > 0)
            {
                await Protocol.SendScanListAsync(cancellationToken).ConfigureAwait(false);
            }
            await Protocol.SetDioStatesAsync(digitalStates, cancellationToken).ConfigureAwait(false);
            // The divisor was rounded to a whole number by its setter, and the checked cast throws
            // if it does not fit in an int.
            await Protocol.SetScanRateAsync(checked((int)ClockDivisors[0]), cancellationToken).ConfigureAwait(false);

            await Protocol.SetDecimationFactorAsync(aqmSamples, cancellationToken).ConfigureAwait(false);
            ((IStreamRead)Protocol.Connection).ReadTimeout = 8000;
            // Estimate derived from the scan rate, BaseClock / divisor / samples, divided by 10
            // and doubled. For example, a scan rate of 1000 gives 200.
            var maxScanRateForPacketSize = (BaseClock / ClockDivisors[0] / aqmSamples / 10) * 2.0;
            // Walks packet sizes upward by doubling from the minimum and picks the first size i
            // for which the estimate is below 2i. With an estimate of 200 and a minimum of 16,
            // sizes 16, 32 and 64 fail and 128 is chosen; the maximum size itself is never tried
            // in the loop.
            for (int i = Protocol.PacketSizeRange.Minimum; i < Protocol.PacketSizeRange.Maximum; i <<= 1)
            {
                if (maxScanRateForPacketSize < (i << 1))
                {
                    await Protocol.SetPacketSizeAsync(i, cancellationToken).ConfigureAwait(false);
                    // Time in milliseconds for one packet at the chosen size, i / (BaseClock /
                    // divisor * 2) seconds times 8. It replaces the 8000 ms default only when
                    // longer; with 128 and a rate of 1000 it is 512 ms, so 8000 stays.
                    maxScanRateForPacketSize = i / (BaseClock / ClockDivisors[0] * 2.0) * 8.0 * 1000.0;
                    if (maxScanRateForPacketSize > 8000)
                    {
                        ((IStreamRead)Protocol.Connection).ReadTimeout = (int)maxScanRateForPacketSize;
                    }
                    // Zero marks that a size was chosen, so the fallback below is skipped.
                    maxScanRateForPacketSize = 0;
                    break;
                }
            }
            // When no smaller size fit, the largest packet size is used and the read timeout stays
            // at 8000 ms.
            if (maxScanRateForPacketSize != 0) { await Protocol.SetPacketSizeAsync(Protocol.PacketSizeRange.Maximum, cancellationToken).ConfigureAwait(false); }
        }
        public string Manufacturer { get; protected set; }
        public string Model { get; protected set; }
        public string Serial { get; protected set; }
        public async Task QueryDeviceAsync()
        {
            await QueryDeviceAsync(CancellationToken.None).ConfigureAwait(false);
        }
        /// <summary>
        /// Confirms the unit identifies with the expected manufacturer and model strings, then
        /// stores its serial and firmware revision; any mismatch throws before Serial or
        /// FirmwareRevision change.
        /// </summary>
        public async Task QueryDeviceAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Protocol == null) { throw new MemberAccessException("Missing Protocol."); }

            if (IsAcquiring) { throw new InvalidOperationException("Invalid device state."); }
            {
                var deviceManufacturer = await Protocol.QueryDeviceManufacturerAsync(cancellationToken).ConfigureAwait(false);
                if (deviceManufacturer != "PRIBERO") { throw new NotSupportedException("Unsupported device."); }
            }
            {
                var deviceName = await Protocol.QueryDeviceNameAsync(cancellationToken).ConfigureAwait(false);
                if (deviceName != "2108") { throw new NotSupportedException("Unsupported device."); }
            }
            {
                // Keeps only the first eight characters; a reply shorter than eight characters
                // makes Substring throw.
                var serial = (await Protocol.QuerySerialAsync(cancellationToken).ConfigureAwait(false)).Substring(0, 8);
                Serial = serial;
            }
            var firmwareRevision = await Protocol.QueryFirmwareRevisionAsync(cancellationToken).ConfigureAwait(false);
            // A nonzero value here lets InitializeAsync skip the identity query on later calls.
            FirmwareRevision = firmwareRevision;
        }
        public IReadOnlyIndexerProperty<double> SupportedBaseClocks { get; protected set; }
        /// <summary>
        /// Always entry 0, the single clock set in the constructor.
        /// </summary>
        public double BaseClock { get { return SupportedBaseClocks[0]; } }
        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedClockDivisorsRange { get; protected set; }
        public IndexerProperty<double> ClockDivisors { get; protected set; }


        /// <summary>
        /// The overloads without an initialize argument always reinitialize before starting.
        /// </summary>
        public async Task AcquisitionStartAsync()
        {
            await AcquisitionStartAsync(true, CancellationToken.None).ConfigureAwait(false);
        }
        public async Task AcquisitionStartAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await AcquisitionStartAsync(true, cancellationToken).ConfigureAwait(false);
        }
        public async Task AcquisitionStartAsync(bool initialize)
        {
            await AcquisitionStartAsync(initialize, CancellationToken.None).ConfigureAwait(false);
        }
        
        //this is where the initialize is happening
        public async Task AcquisitionStartAsync(bool initialize, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Protocol == null) { throw new MemberAccessException("Missing Protocol."); }

            if (IsAcquiring) { return; }
            if (initialize) { await InitializeAsync(cancellationToken).ConfigureAwait(false); }
            // Checked after initialization because the input list is only rebuilt there; without
            // initialize it reflects the last InitializeAsync.
            if (mChannelsIn.Count == 0) { throw new InvalidOperationException("No input channels."); }
            if (UseExternalClock)
            {
                await Protocol.AcquisitionStartAsync(AcquisitionStartMode2.External, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await Protocol.AcquisitionStartAsync(AcquisitionStartMode2.Normal, cancellationToken).ConfigureAwait(false);
            }
        }
        public async Task AcquisitionStopAsync()
        {
            await AcquisitionStopAsync(CancellationToken.None).ConfigureAwait(false);
        }
        public async Task AcquisitionStopAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Protocol == null) { throw new MemberAccessException("Missing Protocol."); }

            // Sent whether or not an acquisition is running; only a missing Protocol is checked
            // here.
            await Protocol.AcquisitionStopAsync(cancellationToken).ConfigureAwait(false);
        }
        public bool IsAcquiring
        {
            get
            {
                // Every method that checks acquisition state goes through here, so after Dispose
                // they all fail with MemberAccessException.
                if (Protocol == null) { throw new MemberAccessException("Missing Protocol."); }
                return Protocol.IsAcquiring;
            }
        }



        public async Task ReadDataAsync()
        {
            await ReadDataAsync(CancellationToken.None).ConfigureAwait(false);
        }
        /// <summary>
        /// Reads as many whole scans as fit in the buffer and spreads each scan's slots into the
        /// input channels' DataIn lists. It relies on the scan width and offsets from the last
        /// InitializeAsync, so it only makes sense after initializing with at least one input.
        /// </summary>
        public async Task ReadDataAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Protocol == null) { throw new MemberAccessException("Missing Protocol."); }

            if (!IsAcquiring) { throw new InvalidOperationException("Invalid device state."); }
            if (mChannelsIn.Count == 0) { throw new InvalidOperationException("No input channels to read."); }
            // The request is in scans, not samples: buffer length divided by the scan width. The
            // returned count is taken as the number of scans actually read.
            var count = await Protocol.ReadDataAsync(_ReadDataBuffer, 0, _ReadDataBuffer.Length / _CachedChannelsInScan, cancellationToken).ConfigureAwait(false);
            // i steps scan by scan through the flat buffer. With a width of 3 and two scans read,
            // i is 0 then 3, and a channel with offset 1 reads elements 1 and 4.
            for (int i = 0, iar = checked(count * _CachedChannelsInScan); i < iar; i += _CachedChannelsInScan)
            {
                for (int c = 0; c < mChannelsIn.Count; ++c)
                {
                    var channel = mChannelsIn[c];
                    // Channels that share the digital slot read the same raw word, and each one's
                    // ConvertFromRawData turns it into its own value.
                    channel.DataIn.Add(channel.ConvertFromRawData(_ReadDataBuffer[checked(i + _ScanListOffsets[c])]));
                }
            }
        }



        public IReadOnlyIndexerProperty<Type> SupportedSingleScanInChannelTypes { get; protected set; }

        /// <summary>
        /// Initializes only when not acquiring; while acquiring, the call below throws anyway.
        /// </summary>
        public async Task SingleScanInAsync()
        {
          
            await SingleScanInAsync(!IsAcquiring, CancellationToken.None).ConfigureAwait(false);
        }
        public async Task SingleScanInAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await SingleScanInAsync(!IsAcquiring, cancellationToken).ConfigureAwait(false);
        }
        public async Task SingleScanInAsync(bool initialize)
        {
            await SingleScanInAsync(initialize, CancellationToken.None).ConfigureAwait(false);
        }
        /// <summary>
        /// Reads the current level of every digital line once and appends 1 or 0 to each input's
        /// DataIn. Every input must be exactly DigitalIn and no streaming acquisition may be
        /// running.
        /// </summary>
        public async Task SingleScanInAsync(bool initialize, CancellationToken cancellationToken)
        {
            
            cancellationToken.ThrowIfCancellationRequested();
            if (Protocol == null) { throw new MemberAccessException("Missing Protocol."); }

            if (IsAcquiring) { throw new InvalidOperationException("Invalid device state."); }
            if (initialize) { await InitializeAsync(cancellationToken).ConfigureAwait(false); }
            if (mChannelsIn.Count == 0) { throw new InvalidOperationException("No input channels."); }
            for (int i = 0; i < mChannelsIn.Count; ++i)
            {
                if (!SupportedSingleScanInChannelTypes.Contains(mChannelsIn[i].GetType()))
                {
                    throw new InvalidOperationException("Unsupported input channel type.");
                }
            }
            bool[] state = await Protocol.QueryDioValuesAsync(cancellationToken).ConfigureAwait(false);
            for (int i = 0; i < mChannelsIn.Count; ++i)
            {
                // The state array is indexed by channel number, so digital numbers are taken as
                // 0-based line indexes here, unlike the shifted analog numbers.
                mChannelsIn[i].DataIn.Add(state[mChannelsIn[i].Number] ? 1 : 0);
            }
        }
        public IReadOnlyIndexerProperty<Type> SupportedSingleScanOutChannelTypes { get; protected set; }
        public async Task SingleScanOutAsync()
        {
            await SingleScanOutAsync(!IsAcquiring, CancellationToken.None).ConfigureAwait(false);
        }
        public async Task SingleScanOutAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await SingleScanOutAsync(!IsAcquiring, cancellationToken).ConfigureAwait(false);
        }
        public async Task SingleScanOutAsync(bool initialize)
        {
            await SingleScanOutAsync(initialize, CancellationToken.None).ConfigureAwait(false);
        }
        /// <summary>
        /// Drives each output line from the first value queued in its DataOut, then removes that
        /// value, so each call consumes one queued value per output; every output must hold at
        /// least one value.
        /// </summary>
        public async Task SingleScanOutAsync(bool initialize, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Protocol == null) { throw new MemberAccessException("Missing Protocol."); }

            // Unlike single-scan input, this runs while acquiring too, skipping initialization in
            // that case and using the output list from the last InitializeAsync.
            if (initialize && !IsAcquiring)
            {
                await InitializeAsync(cancellationToken).ConfigureAwait(false);
            }
            if (mChannelsOut.Count == 0) { throw new InvalidOperationException("No output channels."); }
            for (int i = 0; i < mChannelsOut.Count; ++i)
            {
                if (!SupportedSingleScanOutChannelTypes.Contains(mChannelsOut[i].GetType()))
                {
                    throw new InvalidOperationException("Unsupported output channel type.");
                }
            }
            // Lines without an output channel are sent as false.
            var states = new bool[Protocol.DigitalChannelsRange.Maximum + 1];
            for (int i = 0; i < states.Length; ++i) { states[i] = false; }
            foreach (var channel in mChannelsOut)
            {
                // The first queued value is cast to byte and any nonzero result drives the line
                // high.
                states[channel.Number] = ((byte)channel.DataOut[0] != 0);
            }
            await Protocol.SetDioOutputValuesAsync(states, cancellationToken).ConfigureAwait(false);
            // Values are removed only after the write returns, so a failed write leaves the queues
            // unchanged.
            foreach (var ch in mChannelsOut) { ch.DataOut.RemoveAt(0); }
        }

        public bool UseExternalClock { get; set; }

        #region Dynamic Interface Implementations
        /// <summary>
        /// Each explicit Dynamic member forwards to a protected Dynamic* property below, so a
        /// subclass can change what the Dynamic view reports through those properties.
        /// </summary>
        bool Dynamic.IDevice.SupportsIndependentChannelSampleRates { get { return DynamicSupportsIndependentChannelSampleRates; } }
        IReadOnlyDictionary<Type, IReadOnlyRange<int>> Dynamic.IDevice.SupportedChannels { get { return DynamicSupportedChannels; } }
        IReadOnlyIndexerProperty<double> Dynamic.IReadOnlyDeviceBaseClock.SupportedBaseClocks { get { return DynamicSupportedBaseClocks; } }
        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Dynamic.IClockDivisors.SupportedClockDivisorsRange { get { return DynamicSupportedClockDivisorsRange; } }
        IReadOnlyIndexerProperty<Type> Dynamic.ISingleScanIn.SupportedSingleScanInChannelTypes { get { return DynamicSupportedSingleScanInChannelTypes; } }
        IReadOnlyIndexerProperty<Type> Dynamic.ISingleScanOut.SupportedSingleScanOutChannelTypes { get { return DynamicSupportedSingleScanOutChannelTypes; } }
        #endregion

        #region IDisposable Support
        private bool _disposed = false;
        /// <summary>
        /// Standard dispose pattern: releases the protocol once and stops the finalizer from
        /// running again.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Runs Dispose(false), which only sets the disposed flag and leaves Protocol alone.
        /// </summary>
        ~Device() { Dispose(false); }
        #endregion

        /// <summary>
        /// Public setter, so Protocol can be replaced or cleared from outside; every hardware
        /// method checks it for null first.
        /// </summary>
        public Protocol Protocol { get; set; }
        public int FirmwareRevision { get; protected set; }
        /// <summary>
        /// Counts scan slots from Channels rather than mChannelsIn, so it works before
        /// InitializeAsync. All DigitalIn channels count as one slot, and the result is never below
        /// 1: [analog 1, digital 0, digital 1] gives 2, and no inputs gives 1.
        /// </summary>
        public int CountScanChannelsIn()
        {
            int cnt = 0;
            bool hasDigital = false;
            for (int i = 0; i < Channels.Count; ++i)
            {
                if (Channels[i] is ChannelIn)
                {
                    if (Channels[i] is DigitalIn)
                    {
                        if (hasDigital) { continue; }
                        hasDigital = true;
                    }
                    ++cnt;
                }
            }
            if (cnt == 0) { cnt = 1; }
            return cnt;
        }
        /// <summary>
        /// Counts AnalogVoltageIn channels in Channels, returning at least 1, so zero and one
        /// analog channel give the same result.
        /// </summary>
        public int CountAnalogChannelsIn()
        {
            int cnt = 0;
            for (int i = 0; i < Channels.Count; ++i)
            { if (Channels[i] is AnalogVoltageIn) { ++cnt; } }
            if (cnt == 0) { cnt = 1; }
            return cnt;
        }

        #region Class Methods - Dynamic Interface Members
        protected bool DynamicSupportsIndependentChannelSampleRates { get { return SupportsIndependentChannelSampleRates; } }
        protected IReadOnlyDictionary<Type, IReadOnlyRange<int>> DynamicSupportedChannels { get { return SupportedChannels; } }
        protected IReadOnlyIndexerProperty<double> DynamicSupportedBaseClocks { get { return SupportedBaseClocks; } }
        /// <summary>
        /// Raises the lowest allowed divisor in proportion to the analog input count while the
        /// maximum stays fixed. For example, with a static minimum of 100 and four analog inputs
        /// the minimum becomes 400; with zero or one it stays 100.
        /// </summary>
        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedClockDivisorsRange
        {
            get
            {
                int analogCount = CountAnalogChannelsIn();
                var minScanRate = analogCount == 1 ? SupportedClockDivisorsRange[0].Minimum : SupportedClockDivisorsRange[0].Minimum * analogCount;
                // The cached range is replaced only when the minimum changes, so repeated reads
                // with the same channel set return the same range object.
                if (_DynamicSupportedClockDivisorsRange[0].Minimum != minScanRate)
                {
                    _DynamicSupportedClockDivisorsRange[0] = new ReadOnlyRange<double>(minScanRate, SupportedClockDivisorsRange[0].Maximum);
                }
                return _DynamicSupportedClockDivisorsRange;
            }
        }
        protected IReadOnlyIndexerProperty<Type> DynamicSupportedSingleScanInChannelTypes { get { return SupportedSingleScanInChannelTypes; } }
        protected IReadOnlyIndexerProperty<Type> DynamicSupportedSingleScanOutChannelTypes { get { return SupportedSingleScanOutChannelTypes; } }
        #endregion
        #region Methods
        /// <summary>
        /// Shared cache behind DynamicSupportedClockDivisorsRange, seeded by the constructor with
        /// the static range.
        /// </summary>
        IndexerProperty<IReadOnlyRange<double>> _DynamicSupportedClockDivisorsRange;
        /// <summary>
        /// When disposing is true, disposes Protocol and sets it to null. Repeated calls do nothing
        /// once _disposed is set; a finalizer call only sets the flag.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) { return; }
            if (disposing)
            {
                if (Protocol != null)
                {
                    Protocol.Dispose();
                    Protocol = null;
                }
            }
            _disposed = true;
        }
        #endregion
    }
}
