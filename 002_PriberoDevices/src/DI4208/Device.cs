/*
 * Drives one data acquisition device through a Protocol object. It creates and validates channel
 * objects, programs the device with a scan list, filters, digital line states, scan rate,
 * decimation and packet size, and then starts, reads and stops streamed acquisition or performs
 * one-off digital reads and writes. The expected order is: construct with a Protocol, connect, add
 * channels through ChannelFactory, then call InitializeAsync (directly or through the initialize
 * flag of the acquisition and single-scan methods), and call ReadDataAsync only while acquiring.
 * InitializeAsync rebuilds the per-direction channel lists, the scan stride, the scan offsets and
 * the read buffer, and ReadDataAsync depends on all of them. The Devices.Dynamic interfaces are
 * implemented explicitly and forward to protected properties; the one for clock divisors raises
 * its minimum with the analog channel count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Pribero.Collections;
using Pribero.Protocols.DI4208;
using Pribero.Protocols.Enums;

namespace Pribero.Devices.DI4208
{
    /// <summary>
    /// Each Devices.Dynamic interface is implemented explicitly in the IExternalClock region, so
    /// callers using those interfaces get the protected Dynamic* values rather than the public
    /// properties of the same names.
    /// </summary>
    public class Device :
        IConnection, IReadOnlyDeviceBaseClock, IDevice, IClockDivisors, IStreamingAcquisition,
        ISingleScanIn, ISingleScanOut, IExternalClock,
        Devices.Dynamic.IReadOnlyDeviceBaseClock, Devices.Dynamic.IDevice, Devices.Dynamic.IClockDivisors,
        Devices.Dynamic.ISingleScanIn, Devices.Dynamic.ISingleScanOut, IDisposable
    {
        #region channel members

        /// <summary>
        /// Rebuilt from Channels on every InitializeAsync, keeping the order of Channels; indices
        /// here line up with _ScanListOffsets and decide which element of each scan record a
        /// channel reads.
        /// </summary>
        protected IList<ChannelIn> mChannelsIn;
        protected IList<ChannelOut> mChannelsOut;

        #endregion

        #region cache and other members
        /// <summary>
        /// Number of Int16 values in one scan record, with all DigitalIn channels counted as a
        /// single entry; ReadDataAsync uses it as the stride through _ReadDataBuffer and to size
        /// its read request.
        /// </summary>
        private int _CachedChannelsInScan;
        /// <summary>
        /// For each index of mChannelsIn, the position of that channel's value inside one scan
        /// record; every DigitalIn channel gets the position of the single digital entry.
        /// </summary>
        private int[] _ScanListOffsets;
        /// <summary>
        /// Allocated once, on the first InitializeAsync, at half of PacketSizeRange.Maximum because
        /// each sample takes two bytes; it stays null until then, so ReadDataAsync needs a prior
        /// initialization.
        /// </summary>
        private Int16[] _ReadDataBuffer;
        private bool _disposed;
        /// <summary>
        /// Separate list copied from SupportedClockDivisorsRange, so
        /// DynamicSupportedClockDivisorsRange can swap in a new range without changing the static
        /// one.
        /// </summary>
        private IndexerProperty<IReadOnlyRange<double>> _DynamicSupportedClockDivisorsRange;
        #endregion

        #region main

        /// <summary>
        /// Sets fixed capabilities and defaults only; no Protocol is attached here, which is why
        /// the public constructor chains to this one and the other members check Protocol for null.
        /// </summary>
        protected Device() : base()
        {
            // Only one base clock is offered, and BaseClock always reads index 0 of this list.
            SupportedBaseClocks = new ReadOnlyIndexerProperty<double>(
                new List<double>
                {
                    Pribero.Protocols.DI4208.Protocol.BaseClock
                });
            Manufacturer = "Pribero Instruments, Inc.";
            Model = "DI-4208";
            Serial = "";

            Channels = new List<IChannel>();
            mChannelsIn = new List<ChannelIn>();
            mChannelsOut = new List<ChannelOut>();

            // Lookups in this dictionary use the exact channel type as key. Analog numbers are
            // exposed one higher than the protocol range and converted back with Number - 1 when
            // the scan list and filters are set. Digital, rate and counter numbers use the
            // protocol numbering unchanged, so digital numbers index the bool arrays sent to the
            // device directly.
            SupportedChannels = new Dictionary<Type, IReadOnlyRange<int>>
            {
                { typeof(AnalogVoltageIn), new ReadOnlyRange<int>(
                    Protocols.DI4208.Protocol.AnalogChannelsRange.Minimum + 1,  /* channel numbers are 1 based */
                    Protocols.DI4208.Protocol.AnalogChannelsRange.Maximum + 1 ) },  /* channel numbers are 1 based */
                { typeof(DigitalIn), new ReadOnlyRange<int>(Protocols.DI4208.Protocol.DigitalChannelsRange) },
                { typeof(DigitalOut), new ReadOnlyRange<int>(Protocols.DI4208.Protocol.DigitalChannelsRange) },
                { typeof(FrequencyIn), new ReadOnlyRange<int>(Protocols.DI4208.Protocol.RateChannelsRange) },
                { typeof(CounterIn), new ReadOnlyRange<int>(Protocols.DI4208.Protocol.CounterChannelsRange) }
            };

            // The accepted divisor range is the protocol's scan rate range, and the divisor value
            // is later sent as the scan rate.
            SupportedClockDivisorsRange = new ReadOnlyIndexerProperty<IReadOnlyRange<double>>(
                new List<IReadOnlyRange<double>>
                {
                    new ReadOnlyRange<double>(Protocols.DI4208.Protocol.ScanRateRange.Minimum,
                        Protocols.DI4208.Protocol.ScanRateRange.Maximum)
                });

            // The default is the top of the scan rate range. The setter rounds to a whole number
            // with midpoints away from zero, for example 2.5 becomes 3 and 2.4 becomes 2, so the
            // int cast in InitializeAsync does not truncate anything.
            ClockDivisors = new IndexerProperty<double>(
                new List<double> { Protocols.DI4208.Protocol.ScanRateRange.Maximum },
                null,
                (IList<double> source, int index, double value) => source[index] = Math.Round(value, MidpointRounding.AwayFromZero),
                null);

            SupportedSingleScanInChannelTypes = new ReadOnlyIndexerProperty<Type>(
                new List<Type>
                {
                    typeof(DigitalIn)
                });

            SupportedSingleScanOutChannelTypes = new ReadOnlyIndexerProperty<Type>(
                new List<Type>
                {
                    typeof(DigitalOut)
                });

            // Zero means not yet queried; InitializeAsync uses that value to decide whether to
            // call QueryDeviceAsync.
            FirmwareRevision = 0;
            _CachedChannelsInScan = 0;
            // The copy gives the dynamic range its own backing list, which is replaced lazily by
            // DynamicSupportedClockDivisorsRange.
            _DynamicSupportedClockDivisorsRange = new IndexerProperty<IReadOnlyRange<double>>(
                new List<IReadOnlyRange<double>>(SupportedClockDivisorsRange));
        }

        /// <summary>
        /// A null protocol throws ArgumentNullException before any other setup.
        /// </summary>
        public Device(Protocol protocol) : this()
        {
            Protocol = (protocol != null) ?
                protocol : throw new ArgumentNullException("protocol");
            // The serial number is read here only when the connection implements IPassiveSerial.
            // Only NotSupportedException is swallowed, which leaves Serial empty; any other
            // exception still ends construction. QueryDeviceAsync later overwrites Serial.
            if (Protocol.Connection is IPassiveSerial connection)
            {
                // continue gracefully if the serial number query fails
                try
                {
                    Serial = connection.GetSerial();
                }
                catch (NotSupportedException)
                {
                }
            }
        }

        #endregion

        #region IConnection implementation

        /// <summary>
        /// Reads the state straight from the protocol's connection; the device keeps no connection
        /// state of its own.
        /// </summary>
        public bool IsConnected => Protocol.Connection.IsConnected;

        /// <summary>
        /// Each overload without a token forwards CancellationToken.None to its token-taking
        /// counterpart.
        /// </summary>
        public async Task ConnectAsync()
        {
            await ConnectAsync(CancellationToken.None).ConfigureAwait(false);
        }

        public async Task ConnectAsync(CancellationToken cancellationToken)
        {
            await Protocol.Connection.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task DisconnectAsync()
        {
            await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        }

        public async Task DisconnectAsync(CancellationToken cancellationToken)
        {
            await Protocol.Connection.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        }

        #endregion

        #region IDevice implementation

        /// <summary>
        /// All input channels share one sample rate; InitializeAsync rejects any channel whose rate
        /// differs from the first input channel's.
        /// </summary>
        public bool SupportsIndependentChannelSampleRates => false;

        public void SetSampleRateOnChannels(double sampleRate)
        {
            ClosestMatchSampleRate1.SetSampleRateOnInputChannels(this, sampleRate);
        }

        public IReadOnlyDictionary<Type, IReadOnlyRange<int>> SupportedChannels { get; protected set; }

        /// <summary>
        /// Checks run in order: null type, unknown type, number outside that type's range, then
        /// acquisition in progress. Because SupportedChannels matches exact types, a subclass of a
        /// supported channel type is rejected with ArgumentException.
        /// </summary>
        public IChannel ChannelFactory(Type type, int channelNumber)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            if (!SupportedChannels.ContainsKey(type))
            {
                throw new ArgumentException("unsupported channel type", "type");
            }
            if (!SupportedChannels[type].ContainsValue(channelNumber))
            {
                throw new ArgumentOutOfRangeException("channelNumber");
            }
            // IsAcquiring itself throws MemberAccessException when no Protocol is set, so the
            // factory cannot be used on a disposed device.
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            // If the channel already exists, then reuse it.
            TypeInfo t = type.GetTypeInfo();
            IChannel channel = null;
            // Calling the factory twice with, for example, DigitalIn and 3 returns the same
            // object, so the factory never adds a second channel with the same type and number to
            // Channels.
            for (int idx = 0; idx < Channels.Count; idx++)
            {
                channel = Channels[idx];
                if (channel.Number == channelNumber && channel.GetType() == type)
                {
                    return channel;
                }
            }

            // Create a new channel.
            if (typeof(AnalogVoltageIn).GetTypeInfo().IsAssignableFrom(t))
            {
                channel = new AnalogVoltageIn(channelNumber);
            }
            else if (typeof(DigitalIn).GetTypeInfo().IsAssignableFrom(t))
            {
                channel = new DigitalIn(channelNumber);
            }
            else if (typeof(DigitalOut).GetTypeInfo().IsAssignableFrom(t))
            {
                channel = new DigitalOut(channelNumber);
            }
            else if (typeof(FrequencyIn).GetTypeInfo().IsAssignableFrom(t))
            {
                channel = new FrequencyIn(channelNumber);
            }
            else if (typeof(CounterIn).GetTypeInfo().IsAssignableFrom(t))
            {
                channel = new CounterIn(channelNumber);
            }
            else
            {
                throw new ArgumentOutOfRangeException("type");
            }
            // Only newly created channels are appended; their order in Channels becomes their
            // order in the scan list.
            Channels.Add(channel);
            return channel;
        }

        public IList<IChannel> Channels { get; private set; }

        public async Task InitializeAsync()
        {
            await InitializeAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Validates the configuration and then programs the device. Every check that throws runs
        /// before the scan list is sent, except that an unsupported-channel error can leave the
        /// input and output lists partly rebuilt. The order of device commands is: filters and the
        /// rate moving average while the scan list is built, then the scan list, DIO states, scan
        /// rate, decimation and packet size.
        /// </summary>
        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (Protocol == null)
            {
                throw new MemberAccessException("Missing Protocol.");
            }
            if (Channels.Count == 0)
            {
                throw new InvalidOperationException("No channels enabled.");
            }
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            // Runs only while FirmwareRevision still holds the constructor's 0. QueryDeviceAsync
            // also checks the manufacturer and model strings and throws NotSupportedException on a
            // mismatch.
            if (FirmwareRevision == 0)
            {
                await QueryDeviceAsync(cancellationToken); // query likely required for command differences across firmware revisions
            }
            // The divisor is checked against the static range, not the analog-count-dependent
            // dynamic range.
            if (!SupportedClockDivisorsRange[0].ContainsValue(ClockDivisors[0]))
            {
                throw new NotSupportedException("Invalid device clock divisor.");
            }

            // Both lists are cleared first, so channels removed from Channels since the last call
            // drop out. Any channel that is neither ChannelIn nor ChannelOut aborts with
            // NotSupportedException.
            mChannelsIn.Clear();
            mChannelsOut.Clear();
            for (int idx = 0; idx < Channels.Count; idx++)
            {
                if (Channels[idx] is ChannelIn)
                {
                    mChannelsIn.Add((ChannelIn)Channels[idx]);
                    continue;
                }
                if (Channels[idx] is ChannelOut)
                {
                    mChannelsOut.Add((ChannelOut)Channels[idx]);
                    continue;
                }
                throw new NotSupportedException("Unsupported channel type.");
            }

            // Channel validation.
            bool hasDigital = false, hasRate = false, hasCounter = false;
            // Stays 1 when there are no input channels; it is later sent as the decimation factor
            // and divides totalBytes.
            int aqmSamples = 1;
            _CachedChannelsInScan = 0;
            if (mChannelsIn.Count > 0)
            {
                // The cast selects the dynamic interface, whose GetSupportedSampleRateRange takes
                // the device as an IDevice argument.
                Devices.Dynamic.IReadOnlyChannelSampleRate ch0 = mChannelsIn[0];

                // Check channel specs.
                foreach (ChannelIn channel in mChannelsIn)
                {
                    if (!channel.AcquisitionMode.SupportedSamplesRange.ContainsValue(channel.AcquisitionMode.Samples))
                    {
                        throw new NotSupportedException("Invalid acquisition mode samples.");
                    }
                }

                // The first input channel's rate is the reference. Every other input channel must
                // return exactly the same double, otherwise independent rates are reported.
                double chSampleRate = mChannelsIn[0].GetSampleRate(this);
                if (!ch0.GetSupportedSampleRateRange((IDevice)this).ContainsValue(chSampleRate))
                {
                    throw new NotSupportedException("Unsupported channel sample rate.");
                }
                // Only the first channel's sample count is used, and it becomes the device-wide
                // decimation factor.
                aqmSamples = mChannelsIn[0].AcquisitionMode.Samples;

                for (int idx = 0; idx < mChannelsIn.Count; idx++)
                {
                    if (chSampleRate != mChannelsIn[idx].GetSampleRate(this))
                    {
                        throw new NotSupportedException("Independent sample rates not supported.");
                    }
                    // The pairwise check rejects two inputs with the same number and the same
                    // exact type. Channels of different types may share a number.
                    for (int idx2 = idx + 1; idx2 < mChannelsIn.Count; idx2++)
                    {
                        if (mChannelsIn[idx].Number == mChannelsIn[idx2].Number &&
                            mChannelsIn[idx].GetType() == mChannelsIn[idx2].GetType())
                        {
                            throw new NotSupportedException("Duplicate channels.");
                        }
                    }
                    // Only the first FrequencyIn has its averaging factor and frequency range
                    // checked. Once hasRate is true, later FrequencyIn channels skip this block.
                    if (mChannelsIn[idx] is FrequencyIn)
                    {
                        if (!hasRate)
                        {
                            FrequencyIn channel = (FrequencyIn)mChannelsIn[idx];
                            // The averaging factor must lie between the first and last entries of
                            // SupportedAveragingFactors, so the code relies on that list being in
                            // ascending order.
                            if (channel.AveragingFactor < channel.SupportedAveragingFactors[0] ||
                                channel.AveragingFactor > channel.SupportedAveragingFactors[channel.SupportedAveragingFactors.Count - 1])
                            {
                                throw new NotSupportedException("Invalid averaging factor.");
                            }
                            // Verify compliance with available frequency ranges.
                            for (int rci = 0, rcc = channel.SupportedFrequencyRanges.Count; rci < rcc; rci++)
                            {
                                // The configured range must compare equal (CompareTo of 0) to one
                                // of the supported ranges. A range that merely fits inside one is
                                // rejected.
                                if (channel.SupportedFrequencyRanges[rci].CompareTo(channel.FrequencyRange) == 0)
                                {
                                    hasRate = true;
                                    break;
                                }
                            }
                            if (!hasRate)
                            {
                                throw new NotSupportedException("Unsupported frequency range.");
                            }
                        }
                    }
                    else if (mChannelsIn[idx] is CounterIn)
                    {
                        hasCounter = true;
                    }
                    else if (mChannelsIn[idx] is AnalogVoltageIn)
                    {
                        // Verify compliance with available hardware ranges.
                        bool inHRange = false;
                        AnalogVoltageIn channel = (AnalogVoltageIn)mChannelsIn[idx];
                        for (int hrci = 0, hrcc = channel.SupportedHardwareRanges.Count; hrci < hrcc; hrci++)
                        {
                            if (channel.SupportedHardwareRanges[hrci].CompareTo(channel.HardwareRange) == 0)
                            {
                                inHRange = true;
                                break;
                            }
                        }
                        if (!inHRange)
                        {
                            throw new NotSupportedException("Unsupported hardware range.");
                        }
                    }
                    else if (mChannelsIn[idx] is DigitalIn)
                    {
                        // For example, two analog inputs plus three DigitalIn channels give a
                        // stride of 3, because only the first DigitalIn increments
                        // _CachedChannelsInScan.
                        if (hasDigital)
                        {
                            continue;
                        }
                        hasDigital = true;
                    }
                    _CachedChannelsInScan++;
                }
            }
            // Outputs are rejected in three cases: digital output 6 while UseExternalClock is set,
            // output 2 alongside a frequency input, and output 3 alongside a counter input.
            // Duplicate outputs of the same type and number are rejected as well.
            for (int idx = 0; idx < mChannelsOut.Count; idx++)
            {
                if ((mChannelsOut[idx].Number == 6 && UseExternalClock) ||
                    (mChannelsOut[idx].Number == 2 && hasRate) ||
                    (mChannelsOut[idx].Number == 3 && hasCounter))
                {
                    throw new NotSupportedException("Channel input/output conflict.");
                }
                for (int idx2 = idx + 1; idx2 < mChannelsOut.Count; idx2++)
                {
                    if (mChannelsOut[idx].Number == mChannelsOut[idx2].Number &&
                        mChannelsOut[idx].GetType() == mChannelsOut[idx2].GetType())
                    {
                        throw new NotSupportedException("Duplicate channels.");
                    }
                }
            }
            // The flags are reused by the scan-list loop below to append at most one digital, one
            // rate and one counter entry.
            hasRate = hasCounter = hasDigital = false; // reset for scan list recreation

            // The buffer is reused across initializations, so it is sized for the largest packet
            // regardless of the packet size chosen below.
            if (_ReadDataBuffer == null)
            {
                // Ensure maximum buffer size memory (full scan queue size).
                _ReadDataBuffer = new Int16[Protocols.DI4208.Protocol.PacketSizeRange.Maximum / 2];
            }

            // A fresh array on each initialization keeps the offsets matched to the current
            // mChannelsIn order and count.
            _ScanListOffsets = new int[mChannelsIn.Count];

            // Prepare scan list.
            Protocol.ScanListReset();
            // offset counts the entries appended so far, and dioffset remembers where the one
            // digital entry went. For inputs [Analog 1, DigitalIn 0, Analog 2, DigitalIn 1], the
            // offsets become [0, 1, 2, 1] and the scan holds three entries.
            for (int idx = 0, offset = 0, dioffset = 0; idx < mChannelsIn.Count; idx++)
            {
                if (mChannelsIn[idx] is AnalogVoltageIn)
                {
                    // The range is chosen by exact match on HardwareRange.Maximum. A maximum not
                    // in this list leaves default(AnalogRange2).
                    AnalogRange2 range = default(AnalogRange2);
                    AnalogVoltageIn channel = (AnalogVoltageIn)mChannelsIn[idx];

                    // Set channel range.
                    if (channel.HardwareRange.Maximum == 50)
                    {
                        range = AnalogRange2.Bipolar50000;
                    }
                    else if (channel.HardwareRange.Maximum == 20)
                    {
                        range = AnalogRange2.Bipolar20000;
                    }
                    else if (channel.HardwareRange.Maximum == 10)
                    {
                        range = AnalogRange2.Bipolar10000;
                    }
                    else if (channel.HardwareRange.Maximum == 5)
                    {
                        range = AnalogRange2.Bipolar5000;
                    }
                    else if (channel.HardwareRange.Maximum == 2)
                    {
                        range = AnalogRange2.Bipolar2000;
                    }

                    // Set channel mode, channel
                    Protocol.ScanListAppendChannel(ChannelType2.Analog, mChannelsIn[idx].Number - 1, range);
                    // Track the number of samples in a scan.
                    _ScanListOffsets[idx] = offset++;

                    // Set filter.
                    if (mChannelsIn[idx].AcquisitionMode is ILastSample)
                    {
                        await Protocol.SetFilterAsync(mChannelsIn[idx].Number - 1, FilterMode1.LastPoint, cancellationToken).ConfigureAwait(false);
                    }
                    else if (mChannelsIn[idx].AcquisitionMode is ICascadedIntegratorCombFilter)
                    {
                        await Protocol.SetFilterAsync(mChannelsIn[idx].Number - 1, FilterMode1.CicFilter, cancellationToken).ConfigureAwait(false);
                    }
                    else if (mChannelsIn[idx].AcquisitionMode is IMaximumSample)
                    {
                        await Protocol.SetFilterAsync(mChannelsIn[idx].Number - 1, FilterMode1.Maximum, cancellationToken).ConfigureAwait(false);
                    }
                    else if (mChannelsIn[idx].AcquisitionMode is IMinimumSample)
                    {
                        await Protocol.SetFilterAsync(mChannelsIn[idx].Number - 1, FilterMode1.Minimum, cancellationToken).ConfigureAwait(false);
                    }
                }
                else if (mChannelsIn[idx] is DigitalIn)
                {
                    // Only the first DigitalIn adds a digital entry to the scan list. Later ones
                    // share its offset through dioffset and append nothing.
                    if (!hasDigital)
                    {
                        Protocol.ScanListAppendChannel(ChannelType2.Digital);
                        hasDigital = true;
                        // Track the number of samples in a scan.
                        _ScanListOffsets[idx] = dioffset = offset++;
                        continue;
                    }
                    _ScanListOffsets[idx] = dioffset;
                }
                else if (!hasRate && mChannelsIn[idx] is FrequencyIn)
                {
                    // The smallest listed range whose bound is at least the channel's maximum is
                    // chosen, for example 750 gives Rate1000. A maximum above 50000 keeps the
                    // Rate50000 default.
                    RateRange1 range = RateRange1.Rate50000;
                    FrequencyIn channel = (FrequencyIn)mChannelsIn[idx];

                    // Set channel range.
                    if (channel.FrequencyRange.Maximum <= 10)
                    {
                        range = RateRange1.Rate10;
                    }
                    else if (channel.FrequencyRange.Maximum <= 20)
                    {
                        range = RateRange1.Rate20;
                    }
                    else if (channel.FrequencyRange.Maximum <= 50)
                    {
                        range = RateRange1.Rate50;
                    }
                    else if (channel.FrequencyRange.Maximum <= 100)
                    {
                        range = RateRange1.Rate100;
                    }
                    else if (channel.FrequencyRange.Maximum <= 200)
                    {
                        range = RateRange1.Rate200;
                    }
                    else if (channel.FrequencyRange.Maximum <= 500)
                    {
                        range = RateRange1.Rate500;
                    }
                    else if (channel.FrequencyRange.Maximum <= 1000)
                    {
                        range = RateRange1.Rate1000;
                    }
                    else if (channel.FrequencyRange.Maximum <= 2000)
                    {
                        range = RateRange1.Rate2000;
                    }
                    else if (channel.FrequencyRange.Maximum <= 5000)
                    {
                        range = RateRange1.Rate5000;
                    }
                    else if (channel.FrequencyRange.Maximum <= 10000)
                    {
                        range = RateRange1.Rate10000;
                    }
                    else if (channel.FrequencyRange.Maximum <= 20000)
                    {
                        range = RateRange1.Rate20000;
                    }
                    else if (channel.FrequencyRange.Maximum <= 50000)
                    {
                        range = RateRange1.Rate50000;
                    }

                    // Set channel range, and averaging factor.
                    Protocol.ScanListAppendChannel(ChannelType2.Rate, range);
                    hasRate = true;
                    // Track the number of samples in a scan.
                    _ScanListOffsets[idx] = offset++;
                    // The averaging factor is read through IMovingAverage and sent for the single
                    // rate entry.
                    await Protocol.SetRateChannelMovingAverageAsync(
                        ((IMovingAverage)mChannelsIn[idx]).AveragingFactor, cancellationToken);
                }
                else if (!hasCounter && mChannelsIn[idx] is CounterIn)
                {
                    // Set channel.
                    Protocol.ScanListAppendChannel(ChannelType2.Counter);
                    hasCounter = true;
                    // Track the number of samples in a scan.
                    _ScanListOffsets[idx] = offset++;
                }
            }

            // Set Digital OUT channel states (if enabled).
            bool[] digitalStates = new bool[Protocols.DI4208.Protocol.DigitalChannelsRange.Maximum + 1];
            for (int idx = 0; idx < digitalStates.Length; idx++)
            {
                digitalStates[idx] = false;
            }
            for (int idx = 0; idx < mChannelsOut.Count; idx++)
            {
                digitalStates[mChannelsOut[idx].Number] = true;
            }

            // With no input channels the scan list is not sent, but DIO states, scan rate,
            // decimation and packet size are still programmed. This lets an output-only setup
            // initialize.
            if (mChannelsIn.Count > 0)
            {
                await Protocol.SendScanListAsync(cancellationToken).ConfigureAwait(false);
            }

            await Protocol.SetDioStatesAsync(digitalStates, cancellationToken).ConfigureAwait(false);

            // Set clock dividers.
            await Protocol.SetScanRateAsync((int)ClockDivisors[0], cancellationToken).ConfigureAwait(false);
            await Protocol.SetDecimationFactorAsync(aqmSamples, cancellationToken).ConfigureAwait(false);

            // Set read timeout.
            Protocol.Connection.ReadTimeout = 8000;

            // totalBytes scales the rate BaseClock / divisor / samples by 2/10. For example, if
            // that rate is 1000, totalBytes is 200, and the loop picks the first pow2 with 200 <
            // pow2 * 2, that is the first size above 100.
            double totalBytes = BaseClock / ClockDivisors[0] / aqmSamples / 10 * 2;
            // Lookup a good packet size for the scan's transfer rate.
            for (int pow2 = Protocols.DI4208.Protocol.PacketSizeRange.Minimum;
                pow2 < Protocols.DI4208.Protocol.PacketSizeRange.Maximum; pow2 *= 2)
            {
                if (totalBytes < pow2 * 2) // half a second's data
                {
                    await Protocol.SetPacketSizeAsync(pow2, cancellationToken).ConfigureAwait(false);
                    // extending ReadTimeout only if it takes more than 8 seconds to transfer all data
                    totalBytes = pow2 / (BaseClock / ClockDivisors[0] * 2) * 8 * 1000;
                    if (totalBytes > 8000)
                    {
                        Protocol.Connection.ReadTimeout = (int)totalBytes;
                    }
                    // Zero marks that a packet size was sent, so the fallback below is skipped.
                    totalBytes = 0;
                    break;
                }
            }
            // This branch runs only when no tried size satisfied the test, so the largest packet
            // size is used and the read timeout stays at 8000 ms.
            if (totalBytes != 0) // data transfer rate is higher than the largest packet size can fit
            {
                await Protocol.SetPacketSizeAsync(Protocols.DI4208.Protocol.PacketSizeRange.Maximum, cancellationToken).ConfigureAwait(false);
            }
        }

        public string Manufacturer { get; protected set; }
        public string Model { get; protected set; }
        public string Serial { get; protected set; }

        #endregion

        #region IClockDivisors implementation

        public async Task QueryDeviceAsync()
        {
            await QueryDeviceAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Refuses to run without a Protocol or while acquiring. The manufacturer and device name
        /// replies must match the expected strings exactly. Substring(0, 8) throws
        /// ArgumentOutOfRangeException if the serial reply is shorter than eight characters, and in
        /// that case Serial and FirmwareRevision stay unchanged.
        /// </summary>
        public async Task QueryDeviceAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (Protocol == null)
            {
                throw new MemberAccessException("Missing Protocol.");
            }
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            string manufacturer = await Protocol.QueryDeviceManufacturerAsync(cancellationToken).ConfigureAwait(false);
            if (manufacturer != "PRIBERO")
            {
                throw new NotSupportedException("Unsupported device.");
            }
            string devName = await Protocol.QueryDeviceNameAsync(cancellationToken).ConfigureAwait(false);
            if (devName != "4208")
            {
                throw new NotSupportedException("Unsupported device.");
            }
            string serial = (await Protocol.QuerySerialAsync(cancellationToken).ConfigureAwait(false)).Substring(0, 8);
            Serial = serial;
            int firmware = await Protocol.QueryFirmwareRevisionAsync(cancellationToken).ConfigureAwait(false);
            // A nonzero revision stops InitializeAsync from querying again on later calls.
            FirmwareRevision = firmware;
        }

        #endregion

        #region IReadOnlyClockDivisors implementation

        public IReadOnlyIndexerProperty<double> SupportedBaseClocks { get; protected set; }

        /// <summary>
        /// Always the single entry set in the constructor; InitializeAsync divides it by
        /// ClockDivisors[0] to size packets.
        /// </summary>
        public double BaseClock => SupportedBaseClocks[0];

        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedClockDivisorsRange
        {
            get;
            protected set;
        }

        public IndexerProperty<double> ClockDivisors { get; protected set; }

        #endregion

        #region ISingleScanIn implementation

        /// <summary>
        /// The parameterless and token-only overloads always initialize before starting.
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

        /// <summary>
        /// Returns quietly if acquisition is already running, without initializing again.
        /// Initialization runs before the input check, so an output-only configuration is still
        /// programmed and then rejected with InvalidOperationException. The start mode follows
        /// UseExternalClock.
        /// </summary>
        public async Task AcquisitionStartAsync(bool initialize, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (Protocol == null)
            {
                throw new MemberAccessException("Missing Protocol.");
            }
            if (IsAcquiring)
            {
                return;
            }

            if (initialize)
            {
                await InitializeAsync(cancellationToken).ConfigureAwait(false);
            }
            if (mChannelsIn.Count == 0)
            {
                throw new InvalidOperationException("No input channels.");
            }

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

        /// <summary>
        /// Sends the stop command whether or not acquisition is running; only a missing Protocol is
        /// rejected.
        /// </summary>
        public async Task AcquisitionStopAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (Protocol == null)
            {
                throw new MemberAccessException("Missing Protocol.");
            }
            await Protocol.AcquisitionStopAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Reports the protocol's flag. Without a Protocol it throws instead of returning false, so
        /// every caller that checks it also fails after Dispose.
        /// </summary>
        public bool IsAcquiring
        {
            get
            {
                if (Protocol == null)
                {
                    throw new MemberAccessException("Missing Protocol.");
                }
                return Protocol.IsAcquiring;
            }
        }

        public async Task ReadDataAsync()
        {
            await ReadDataAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Requires a running acquisition and a prior InitializeAsync, which allocates the buffer
        /// and fills the offsets and stride. It asks for as many whole scans as the buffer holds
        /// and treats the return value as a count of scans.
        /// </summary>
        public async Task ReadDataAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (Protocol == null)
            {
                throw new MemberAccessException("Missing Protocol.");
            }
            if (!IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            if (mChannelsIn.Count == 0)
            {
                throw new InvalidOperationException("No input channels to read.");
            }

            int count = await Protocol.ReadDataAsync(_ReadDataBuffer, 0,
                _ReadDataBuffer.Length / _CachedChannelsInScan, cancellationToken).ConfigureAwait(false);
            // For a stride of 3 and a returned count of 10, i steps through 0, 3, ... 27 over 30
            // values, and a channel with offset 1 reads buffer[i + 1] from each scan.
            for (int i = 0, bufCount = count * _CachedChannelsInScan; i < bufCount; i += _CachedChannelsInScan)
            {
                for (int idx = 0; idx < mChannelsIn.Count; idx++)
                {
                    ChannelIn channel = mChannelsIn[idx];
                    // Every DigitalIn channel reads the same shared digital value, so any per-line
                    // separation has to happen in the channel's ConvertFromRawData.
                    channel.DataIn.Add(channel.ConvertFromRawData(_ReadDataBuffer[i + _ScanListOffsets[idx]]));
                }
            }
        }

        public IReadOnlyIndexerProperty<Type> SupportedSingleScanInChannelTypes { get; protected set; }

        /// <summary>
        /// When called without a flag, initialization is requested only when not acquiring, but the
        /// full overload throws during acquisition anyway.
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
        /// Throws while acquiring rather than returning. Initialization, when requested, runs
        /// before the input-channel and type checks.
        /// </summary>
        public async Task SingleScanInAsync(bool initialize, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (Protocol == null)
            {
                throw new MemberAccessException("Missing Protocol.");
            }
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            if (initialize)
            {
                await InitializeAsync(cancellationToken).ConfigureAwait(false);
            }
            if (mChannelsIn.Count == 0)
            {
                throw new InvalidOperationException("No input channels.");
            }

            for (int idx = 0; idx < mChannelsIn.Count; idx++)
            {
                // Only exact DigitalIn types pass, so a mix of analog and digital inputs is
                // rejected here after the device has already been initialized.
                if (!SupportedSingleScanInChannelTypes.Contains(mChannelsIn[idx].GetType()))
                {
                    throw new InvalidOperationException("Unsupported input channel type.");
                }
            }

            // The returned array is indexed by digital channel number. Each input channel gets 1.0
            // for a set line and 0.0 otherwise, appended to its DataIn.
            bool[] ch = await Protocol.QueryDioValuesAsync(cancellationToken).ConfigureAwait(false);
            for (int idx = 0; idx < mChannelsIn.Count; idx++)
            {
                mChannelsIn[idx].DataIn.Add(ch[mChannelsIn[idx].Number] ? 1.0 : 0.0);
            }
        }

        #endregion

        #region ISingleScanOut implementation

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
        /// Unlike SingleScanInAsync, this works during acquisition; it just skips initialization
        /// then, even when initialize is true.
        /// </summary>
        public async Task SingleScanOutAsync(bool initialize, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (Protocol == null)
            {
                throw new MemberAccessException("Missing Protocol.");
            }
            if (initialize && !IsAcquiring)
            {
                await InitializeAsync(cancellationToken).ConfigureAwait(false);
            }
            if (mChannelsOut.Count == 0)
            {
                throw new InvalidOperationException("No output channels.");
            }

            for (int idx = 0; idx < mChannelsOut.Count; idx++)
            {
                if (!SupportedSingleScanOutChannelTypes.Contains(mChannelsOut[idx].GetType()))
                {
                    throw new InvalidOperationException("Unsupported output channel type.");
                }
            }

            // Lines with no output channel are sent as false, so each call writes every digital
            // line.
            bool[] channels = new bool[Protocols.DI4208.Protocol.DigitalChannelsRange.Maximum + 1];
            for (int idx = 0; idx < channels.Length; idx++)
            {
                channels[idx] = false;
            }
            foreach (ChannelOut channel in mChannelsOut)
            {
                // The first queued value is cast to byte and any nonzero result drives the line
                // high. For example, 1.0 becomes true, while 0.4 casts to 0 and becomes false.
                channels[channel.Number] = (byte)channel.DataOut[0] != 0;
            }

            await Protocol.SetDioOutputValuesAsync(channels, cancellationToken).ConfigureAwait(false);
            // Values are removed only after the write succeeds, so each call consumes one queued
            // value per output channel. A failed write leaves the queues unchanged.
            foreach (ChannelOut channel in mChannelsOut)
            {
                channel.DataOut.RemoveAt(0);
            }
        }

        #endregion

        #region IExternalClock implementation

        /// <summary>
        /// Read by InitializeAsync to reject digital output 6 and by AcquisitionStartAsync to pick
        /// the external start mode. Changing it only takes effect at those calls.
        /// </summary>
        public bool UseExternalClock { get; set; }

        /// <summary>
        /// These explicit implementations forward to the protected Dynamic* members; all of them
        /// pass the static value through except the clock divisor range.
        /// </summary>
        bool Devices.Dynamic.IDevice.SupportsIndependentChannelSampleRates => DynamicSupportsIndependentChannelSampleRates;
        IReadOnlyDictionary<Type, IReadOnlyRange<int>> Devices.Dynamic.IDevice.SupportedChannels => DynamicSupportedChannels;
        IReadOnlyIndexerProperty<double> Devices.Dynamic.IReadOnlyDeviceBaseClock.SupportedBaseClocks => DynamicSupportedBaseClocks;
        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Devices.Dynamic.IClockDivisors.SupportedClockDivisorsRange => DynamicSupportedClockDivisorsRange;
        IReadOnlyIndexerProperty<Type> Devices.Dynamic.ISingleScanIn.SupportedSingleScanInChannelTypes => DynamicSupportedSingleScanInChannelTypes;
        IReadOnlyIndexerProperty<Type> Devices.Dynamic.ISingleScanOut.SupportedSingleScanOutChannelTypes => DynamicSupportedSingleScanOutChannelTypes;

        #endregion

        #region IDisposable implementation

        /// <summary>
        /// Standard dispose pattern: managed cleanup runs here, and the finalizer is suppressed
        /// since nothing remains for it to do.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, so it does not touch the Protocol, which may already have
        /// been finalized.
        /// </summary>
        ~Device()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }

        #endregion

        #region supporting members

        /// <summary>
        /// Publicly settable, so a protocol can be attached or swapped after construction. Every
        /// operation reads the current value at call time.
        /// </summary>
        public Protocol Protocol { get; set; }

        /// <summary>
        /// Zero until QueryDeviceAsync succeeds; InitializeAsync treats zero as not yet queried.
        /// </summary>
        public int FirmwareRevision { get; protected set; }

        /// <summary>
        /// Counts from Channels rather than mChannelsIn, so it works before InitializeAsync, and it
        /// counts all DigitalIn channels as one. For example, two analog inputs, three DigitalIn
        /// and one DigitalOut give 3. It never returns less than 1.
        /// </summary>
        public int CountScanChannelsIn()
        {
            int count = 0;
            bool incdi = false;
            for (int idx = 0; idx < Channels.Count; idx++)
            {
                if (Channels[idx] is ChannelIn)
                {
                    if (Channels[idx] is DigitalIn)
                    {
                        if (incdi)
                        {
                            // Prevent double-scan digital port counting.
                            continue;
                        }
                        incdi = true;
                    }
                    count++;
                }
            }
            if (count == 0)
            {
                count = 1; // at least one scan
            }
            return count;
        }

        /// <summary>
        /// Counts only AnalogVoltageIn channels in Channels and returns at least 1, so callers can
        /// divide by the result.
        /// </summary>
        public int CountAnalogChannelsIn()
        {
            int count = 0;
            for (int idx = 0; idx < Channels.Count; idx++)
            {
                if (Channels[idx] is AnalogVoltageIn)
                {
                    count++;
                }
            }
            if (count == 0)
            {
                count = 1; // at least one (this is used for the rate of aggregate analog channels)
            }
            return count;
        }

        protected bool DynamicSupportsIndependentChannelSampleRates => SupportsIndependentChannelSampleRates;

        protected IReadOnlyDictionary<Type, IReadOnlyRange<int>> DynamicSupportedChannels => SupportedChannels;

        protected IReadOnlyIndexerProperty<double> DynamicSupportedBaseClocks => SupportedBaseClocks;

        /// <summary>
        /// The minimum divisor is multiplied by the analog channel count while the maximum is kept.
        /// For example, a base minimum M with three analog channels gives a range from 3M to the
        /// maximum. The stored entry is replaced only when the minimum changes, so repeated reads
        /// return the same range object.
        /// </summary>
        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedClockDivisorsRange
        {
            get
            {
                int count = CountAnalogChannelsIn();
                double minimum = (count == 1 ?
                    SupportedClockDivisorsRange[0].Minimum :
                    SupportedClockDivisorsRange[0].Minimum * count);
                if (_DynamicSupportedClockDivisorsRange[0].Minimum != minimum)
                {
                    _DynamicSupportedClockDivisorsRange[0] = new ReadOnlyRange<double>(minimum,
                        SupportedClockDivisorsRange[0].Maximum);
                }
                return _DynamicSupportedClockDivisorsRange;
            }
        }

        protected IReadOnlyIndexerProperty<Type> DynamicSupportedSingleScanInChannelTypes => SupportedSingleScanInChannelTypes;

        protected IReadOnlyIndexerProperty<Type> DynamicSupportedSingleScanOutChannelTypes => SupportedSingleScanOutChannelTypes;

        /// <summary>
        /// _disposed makes later calls no-ops. Only the disposing path releases and clears the
        /// Protocol; after that, members that check Protocol throw MemberAccessException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Dispose managed memory.
                if (Protocol != null)
                {
                    // Make sure contained subclasses are disposed as well.
                    Protocol.Dispose();
                    Protocol = null;
                }
            }

            _disposed = true;
        }

        #endregion
    }
}
