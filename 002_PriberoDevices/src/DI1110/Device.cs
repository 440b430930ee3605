/*
 * Drives a DI-1110 acquisition device through its Protocol object. It connects, checks the device
 * identity, builds channels, configures and runs streaming acquisition, and does single-scan
 * digital input and output. Channels are created through ChannelFactory into Channels.
 * InitializeAsync must run before streaming or single scans, either directly or through the
 * initialize flag. It splits Channels into input and output lists, validates them, and sends the
 * scan list, DIO states, scan rate and packet size to the device. It also fills the scan width and
 * offset fields that ReadDataAsync uses to split the raw stream into per-channel values. The
 * Dynamic interfaces are implemented explicitly and forward to the Dynamic properties in the other
 * part of the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Pribero.Collections;
using Pribero.Protocols.DI1110;
using Pribero.Protocols.Enums;

namespace Pribero.Devices.DI1110
{
    public partial class Device : IConnection, IReadOnlyDeviceBaseClock, IDevice, IClockDivisors, IStreamingAcquisition, ISingleScanIn, ISingleScanOut,
        Dynamic.IReadOnlyDeviceBaseClock, Dynamic.IDevice, Dynamic.IClockDivisors, Dynamic.ISingleScanIn, Dynamic.ISingleScanOut
    {
        /// <summary>
        /// Rebuilt from Channels on every InitializeAsync call, keeping Channels order. The
        /// streaming and single-scan methods work only from these lists, so channel changes made
        /// after InitializeAsync take effect only on the next initialization.
        /// </summary>
        protected IList<ChannelIn> mChannelsIn;
        protected IList<ChannelOut> mChannelsOut;

        /// <summary>
        /// Fills in the fixed capabilities: one base clock, channel number ranges per channel type,
        /// and one clock divisor range. The default divisor is the maximum of
        /// Protocol.ScanRateRange.
        /// </summary>
        protected Device()
        {
            SupportedBaseClocks = new ReadOnlyIndexerProperty<double>(new List<double> { Protocol.BaseClock });
            Manufacturer = "Pribero Instruments, Inc.";
            Model = "DI-1110";
            Serial = "";

            Channels = new List<IChannel>();
            mChannelsIn = new List<ChannelIn>();
            mChannelsOut = new List<ChannelOut>();

            // Analog channel numbers are shifted up by one from the protocol's analog range, so
            // protocol index k appears as channel k + 1. InitializeAsync subtracts the one again
            // when it builds the scan list.
            SupportedChannels = new Dictionary<Type, IReadOnlyRange<int>>
            {
                { typeof(AnalogVoltageIn), new ReadOnlyRange<int>(Protocol.AnalogChannelsRange.Minimum + 1, Protocol.AnalogChannelsRange.Maximum + 1) },
                { typeof(DigitalIn), new ReadOnlyRange<int>(Protocol.DigitalChannelsRange) },
                { typeof(DigitalOut), new ReadOnlyRange<int>(Protocol.DigitalChannelsRange) },
                { typeof(FrequencyIn), new ReadOnlyRange<int>(Protocol.RateChannelsRange) },
                { typeof(CounterIn), new ReadOnlyRange<int>(Protocol.CounterChannelsRange) }
            };

            SupportedClockDivisorsRange = new ReadOnlyIndexerProperty<IReadOnlyRange<double>>(new List<IReadOnlyRange<double>>
            {
                new ReadOnlyRange<double>(Protocol.ScanRateRange.Minimum, Protocol.ScanRateRange.Maximum)
            });
            // The setter rounds values half away from zero, so 2.5 is stored as 3. This keeps the
            // (int) cast in InitializeAsync from silently dropping a fraction.
            ClockDivisors = new IndexerProperty<double>(new List<double> { Protocol.ScanRateRange.Maximum },
                null,
                (IList<double> source, int index, double value) =>
                {
                    source[index] = Math.Round(value, MidpointRounding.AwayFromZero);
                },
                null
            );

            SupportedSingleScanInChannelTypes = new ReadOnlyIndexerProperty<Type>(new List<Type> { typeof(DigitalIn) });
            SupportedSingleScanOutChannelTypes = new ReadOnlyIndexerProperty<Type>(new List<Type> { typeof(DigitalOut) });

            FirmwareRevision = 0;

            _CachedChannelsInScan = 0;
            // Starts as a copy of the static range. The DynamicSupportedClockDivisorsRange getter
            // rescales its minimum on demand.
            _DynamicSupportedClockDivisorsRange = new IndexerProperty<IReadOnlyRange<double>>(
                    new List<IReadOnlyRange<double>>(SupportedClockDivisorsRange)
                );
        }

        /// <summary>
        /// If the connection implements IPassiveSerial, the serial is read without talking to the
        /// device protocol. NotSupportedException is swallowed, which leaves Serial empty until
        /// QueryDeviceAsync sets it.
        /// </summary>
        public Device(Protocol protocol)
            : this()
        {
            if (protocol == null)
            {
                throw new ArgumentNullException("protocol");
            }

            Protocol = protocol;
            if (Protocol.Connection is IPassiveSerial device)
            {
                try
                {
                    Serial = device.GetSerial();
                }
                catch (NotSupportedException)
                {
                }
            }
        }

        #region IConnection

        public bool IsConnected
        {
            get { return Protocol.Connection.IsConnected; }
        }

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

        #endregion //IConnection

        #region IDevice

        public bool SupportsIndependentChannelSampleRates
        {
            get { return false; }
        }

        public void SetSampleRateOnChannels(double sampleRate)
        {
            ClosestMatchSampleRate1.SetSampleRateOnInputChannels(this, sampleRate);
        }

        public IReadOnlyDictionary<Type, IReadOnlyRange<int>> SupportedChannels { get; protected set; }

        /// <summary>
        /// Checks run in this order: the type must be an exact key in SupportedChannels, the number
        /// must lie in that type's range, and the device must not be acquiring. The method then
        /// returns an existing channel or creates and registers a new one.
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
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            TypeInfo typeInfo = type.GetTypeInfo();
            IChannel channel = null;

            // A channel with the same number and exact runtime type is returned as is. Repeated
            // calls therefore never add duplicates to Channels.
            for (int i = 0; i < Channels.Count; i++)
            {
                channel = Channels[i];
                if (channel.Number == channelNumber && channel.GetType() == type)
                {
                    return channel;
                }
            }
            if (typeof(AnalogVoltageIn).GetTypeInfo().IsAssignableFrom(typeInfo))
            {
                channel = new AnalogVoltageIn(channelNumber);
            }
            else if (typeof(DigitalIn).GetTypeInfo().IsAssignableFrom(typeInfo))
            {
                channel = new DigitalIn(channelNumber);
            }
            else if (typeof(DigitalOut).GetTypeInfo().IsAssignableFrom(typeInfo))
            {
                channel = new DigitalOut(channelNumber);
            }
            else if (typeof(FrequencyIn).GetTypeInfo().IsAssignableFrom(typeInfo))
            {
                channel = new FrequencyIn(channelNumber);
            }
            else if (typeof(CounterIn).GetTypeInfo().IsAssignableFrom(typeInfo))
            {
                channel = new CounterIn(channelNumber);
            }
            else
            {
                throw new ArgumentOutOfRangeException("type");
            }
            // New channels are appended, so Channels order decides the order of mChannelsIn and of
            // the scan list.
            Channels.Add(channel);

            return channel;
        }

        public IList<IChannel> Channels { get; private set; }

        public async Task InitializeAsync()
        {
            await InitializeAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Preconditions: Protocol is set, at least one channel exists, and the device is not
        /// acquiring. Each call revalidates everything and resends the whole configuration.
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

            // A FirmwareRevision of 0 means the device has not been queried yet. If the device
            // itself reports 0, the query repeats on every call.
            if (FirmwareRevision == 0)
            {
                await QueryDeviceAsync(cancellationToken);
            }

            // The divisor is checked against the static range, not the analog-scaled range exposed
            // through the Dynamic interface.
            if (!SupportedClockDivisorsRange[0].ContainsValue(ClockDivisors[0]))
            {
                throw new NotSupportedException("Invalid device clock divisor.");
            }

            mChannelsIn.Clear();
            mChannelsOut.Clear();

            for (int i = 0; i < Channels.Count; i++)
            {
                if (Channels[i] is ChannelIn)
                {
                    mChannelsIn.Add((ChannelIn)Channels[i]);
                }
                else if (Channels[i] is ChannelOut)
                {
                    mChannelsOut.Add((ChannelOut)Channels[i]);
                }
                else
                {
                    // Every channel must be either a ChannelIn or a ChannelOut; anything else
                    // aborts before any device command is sent.
                    throw new NotSupportedException("Unsupported channel type.");
                }
            }

            bool hasDigital = false;
            bool hasRate = false;
            bool hasCounter = false;

            // Counted in the loop below: each input adds one, except DigitalIn channels after the
            // first.
            _CachedChannelsInScan = 0;

            if (mChannelsIn.Count > 0)
            {
                // Only the first input's rate is checked against its supported range. Every other
                // input must match that rate exactly, and any rate above 160000 is rejected.
                double firstSampleRate = mChannelsIn[0].GetSampleRate(this);
                if (!((Dynamic.IReadOnlyChannelSampleRate)mChannelsIn[0]).GetSupportedSampleRateRange(this).ContainsValue(firstSampleRate))
                {
                    throw new NotSupportedException("Unsupported channel sample rate.");
                }

                for (int i = 0; i < mChannelsIn.Count; i++)
                {
                    // check sample rate
                    if (mChannelsIn[i].GetSampleRate(this) > 160000)
                    {
                        throw new NotSupportedException("Unsupported channel sample rate.");
                    }
                    if (firstSampleRate != mChannelsIn[i].GetSampleRate(this))
                    {
                        throw new NotSupportedException("Independent sample rates not supported.");
                    }
                    // check for duplicates
                    for (int j = i + 1; j < mChannelsIn.Count; j++)
                    {
                        if (mChannelsIn[i].Number == mChannelsIn[j].Number && mChannelsIn[i].GetType() == mChannelsIn[j].GetType())
                        {
                            throw new NotSupportedException("Duplicate channels.");
                        }
                    }

                    // The averaging factor and frequency range are validated only for the first
                    // FrequencyIn, since hasRate stays true after it.
                    if (mChannelsIn[i] is FrequencyIn)
                    {
                        if (!hasRate)
                        {
                            FrequencyIn frequencyInChannel = (FrequencyIn)mChannelsIn[i];
                            // Only the bounds are checked: the value must not be below the first
                            // entry or above the last. A value between them passes even if it is
                            // not in the list.
                            if (frequencyInChannel.AveragingFactor < frequencyInChannel.SupportedAveragingFactors[0]
                                || frequencyInChannel.AveragingFactor > frequencyInChannel.SupportedAveragingFactors[frequencyInChannel.SupportedAveragingFactors.Count - 1])
                            {
                                throw new NotSupportedException("Invalid averaging factor.");
                            }
                            for (int j = 0, count = frequencyInChannel.SupportedFrequencyRanges.Count; j < count; j++)
                            {
                                if (frequencyInChannel.SupportedFrequencyRanges[j].CompareTo(frequencyInChannel.FrequencyRange) == 0)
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
                    else if (mChannelsIn[i] is CounterIn)
                    {
                        hasCounter = true;
                    }
                    else if (mChannelsIn[i] is AnalogVoltageIn)
                    {
                        // The channel's hardware range must compare equal to one of its supported
                        // ranges.
                        bool found = false;
                        AnalogVoltageIn analogInChannel = (AnalogVoltageIn)mChannelsIn[i];
                        for (int j = 0, count = analogInChannel.SupportedHardwareRanges.Count; j < count; j++)
                        {
                            if (analogInChannel.SupportedHardwareRanges[j].CompareTo(analogInChannel.HardwareRange) == 0)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            throw new NotSupportedException("Unsupported hardware range.");
                        }
                    }
                    else if (mChannelsIn[i] is DigitalIn)
                    {
                        if (hasDigital)
                        {
                            continue;
                        }
                        hasDigital = true;
                    }
                    _CachedChannelsInScan++;
                }
            }
            for (int i = 0; i < mChannelsOut.Count; i++)
            {
                // Output 2 cannot be used together with a frequency input, and output 3 cannot be
                // used together with a counter input.
                if ((mChannelsOut[i].Number == 2 && hasRate) || (mChannelsOut[i].Number == 3 && hasCounter))
                {
                    throw new NotSupportedException("Channel input/output conflict.");
                }
                for (int j = i + 1; j < mChannelsOut.Count; j++)
                {
                    // check for duplicates
                    if (mChannelsOut[i].Number == mChannelsOut[j].Number && mChannelsOut[i].GetType() == mChannelsOut[j].GetType())
                    {
                        throw new NotSupportedException("Duplicate channels.");
                    }
                }
            }
            // The flags are cleared so the scan-list loop below can reuse them to emit each shared
            // slot only once.
            hasRate = false;
            hasCounter = false;
            hasDigital = false;

            // Allocated only once, so later initializations keep the same buffer.
            if (_ReadDataBuffer == null)
            {
                _ReadDataBuffer = new short[Protocol.PacketSizeRange.Maximum / sizeof(short)];
            }

            _ScanListOffsets = new int[mChannelsIn.Count];

            // j is the next free slot in a scan record, and dig remembers the slot shared by
            // digital inputs. Example: inputs Analog 1, Digital 0, Analog 2, Digital 3 produce the
            // scan list Analog(0), Digital, Analog(1) with offsets [0, 1, 2, 1].
            Protocol.ScanListReset();
            for (int i = 0, j = 0, dig = 0; i < mChannelsIn.Count; i++)
            {
                if (mChannelsIn[i] is AnalogVoltageIn)
                {
                    // Converts the user-facing channel number back to the protocol's analog index.
                    Protocol.ScanListAppendChannel(ChannelType2.Analog, mChannelsIn[i].Number - 1);
                    _ScanListOffsets[i] = j++;
                }
                else if (mChannelsIn[i] is DigitalIn)
                {
                    if (!hasDigital)
                    {
                        Protocol.ScanListAppendChannel(ChannelType2.Digital);
                        hasDigital = true;
                        _ScanListOffsets[i] = dig = j++;
                    }
                    else
                    {
                        _ScanListOffsets[i] = dig;
                    }
                }
                else if (!hasRate && mChannelsIn[i] is FrequencyIn)
                {
                    RateRange1 range = 0;
                    FrequencyIn frequencyInChannel = (FrequencyIn)mChannelsIn[i];
                    // determine expedient rate range in which to read the input

#pragma warning disable 0618
                    if (frequencyInChannel.FrequencyRange.Maximum <= 10)
                    {
                        range = RateRange1.Rate10;
                    }
                    else if (frequencyInChannel.FrequencyRange.Maximum <= 20)
                    {
                        range = RateRange1.Rate20;
                    }
                    else if (frequencyInChannel.FrequencyRange.Maximum <= 50)
                    {
                        range = RateRange1.Rate50;
                    }
                    else if (frequencyInChannel.FrequencyRange.Maximum <= 100)
                    {
                        range = RateRange1.Rate100;
                    }
                    else if (frequencyInChannel.FrequencyRange.Maximum <= 200)
                    {
                        range = RateRange1.Rate200;
                    }
                    else if (frequencyInChannel.FrequencyRange.Maximum <= 500)
                    {
                        range = RateRange1.Rate500;
                    }
                    else if (frequencyInChannel.FrequencyRange.Maximum <= 1000)
                    {
                        range = RateRange1.Rate1000;
                    }
                    else if (frequencyInChannel.FrequencyRange.Maximum <= 2000)
                    {
                        range = RateRange1.Rate2000;
                    }
                    else if (frequencyInChannel.FrequencyRange.Maximum <= 5000)
                    {
                        range = RateRange1.Rate5000;
                    }
                    else if (frequencyInChannel.FrequencyRange.Maximum <= 10000)
                    {
                        range = RateRange1.Rate10000;
                    }
                    else if (frequencyInChannel.FrequencyRange.Maximum <= 20000)
                    {
                        range = RateRange1.Rate20000;
                    }
                    else if (frequencyInChannel.FrequencyRange.Maximum <= 50000)
                    {
                        range = RateRange1.Rate50000;
                    }
#pragma warning restore 0618

                    Protocol.ScanListAppendChannel(ChannelType2.Rate, range);
                    hasRate = true;
                    _ScanListOffsets[i] = j++;
                    // The averaging factor goes to the device together with the rate slot, before
                    // the scan list is sent.
                    await Protocol.SetRateChannelMovingAverageAsync(((IMovingAverage)mChannelsIn[i]).AveragingFactor, cancellationToken);
                }
                else if (!hasCounter && mChannelsIn[i] is CounterIn)
                {
                    Protocol.ScanListAppendChannel(ChannelType2.Counter);
                    hasCounter = true;
                    _ScanListOffsets[i] = j++;
                }
            }

            // True at each output channel's number and false elsewhere. Indexing by Number relies
            // on output numbers staying within DigitalChannelsRange, which ChannelFactory
            // enforces.
            bool[] digitalStates = new bool[Protocol.DigitalChannelsRange.Maximum + 1];
            for (int i = 0; i < digitalStates.Length; i++)
            {
                digitalStates[i] = false;
            }
            for (int i = 0; i < mChannelsOut.Count; i++)
            {
                digitalStates[mChannelsOut[i].Number] = true;
            }

            // send scan list and dio channel states
            if (mChannelsIn.Count > 0)
            {
                // The scan list is sent only when inputs exist. DIO states and scan rate are
                // always sent.
                await Protocol.SendScanListAsync(cancellationToken).ConfigureAwait(false);
            }

            await Protocol.SetDioStatesAsync(digitalStates, cancellationToken).ConfigureAwait(false);

            // set sample rate
            await Protocol.SetScanRateAsync((int)ClockDivisors[0], cancellationToken).ConfigureAwait(false);

            // maximum time to wait for 8000 milliseconds
            Protocol.Connection.ReadTimeout = 8000;

            // Estimates throughput as BaseClock / divisor / 10 * 2, then picks the first doubled
            // packet size i with estimate < 2i. Example: a ratio of 1000 gives 200, so the
            // smallest size in the doubling sequence above 100 is chosen.
            double samplesPerSecond = BaseClock / ClockDivisors[0] / 10 * 2;
            for (int i = Protocol.PacketSizeRange.Minimum; i < Protocol.PacketSizeRange.Maximum; i *= 2)
            {
                if (samplesPerSecond < i * 2)
                {
                    await Protocol.SetPacketSizeAsync(i, cancellationToken).ConfigureAwait(false);
                    // calculate millisecond read timeout with samples * bits / bits per second * 1000
                    samplesPerSecond = (double)i / (BaseClock / ClockDivisors[0] * 2) * 8 * 1000;
                    if (samplesPerSecond > 8000)
                    {
                        Protocol.Connection.ReadTimeout = (int)samplesPerSecond;
                    }
                    // Zero marks that a size was chosen, which skips the fallback below.
                    samplesPerSecond = 0;
                    break;
                }
            }
            // If no size below the maximum fit, the maximum packet size is used and the timeout
            // stays at 8000 ms.
            if (samplesPerSecond != 0)
            {
                await Protocol.SetPacketSizeAsync(Protocol.PacketSizeRange.Maximum, cancellationToken).ConfigureAwait(false);
            }
        }

        public string Manufacturer { get; protected set; }
        public string Model { get; protected set; }
        public string Serial { get; protected set; }

        public async Task QueryDeviceAsync()
        {
            await QueryDeviceAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// The manufacturer and name replies must match exactly. The serial is cut to its first 8
        /// characters, so a shorter reply makes Substring throw. Storing a nonzero FirmwareRevision
        /// stops InitializeAsync from querying again.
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

            if (await Protocol.QueryDeviceManufacturerAsync(cancellationToken).ConfigureAwait(false) != "PRIBERO")
            {
                throw new NotSupportedException("Unsupported device.");
            }
            if (await Protocol.QueryDeviceNameAsync(cancellationToken).ConfigureAwait(false) != "1110")
            {
                throw new NotSupportedException("Unsupported device.");
            }
            var serial = (await Protocol.QuerySerialAsync(cancellationToken).ConfigureAwait(false)).Substring(0, 8);
            Serial = serial;

            var firmwareRevision = await Protocol.QueryFirmwareRevisionAsync(cancellationToken).ConfigureAwait(false);
            FirmwareRevision = firmwareRevision;
        }

        #endregion //IDevice

        #region IReadOnlyDeviceBaseClock

        public IReadOnlyIndexerProperty<double> SupportedBaseClocks { get; protected set; }

        /// <summary>
        /// The device exposes exactly one base clock, so this is always the single entry.
        /// </summary>
        public double BaseClock
        {
            get { return SupportedBaseClocks[0]; }
        }

        #endregion //IReadOnlyDeviceBaseClock

        #region IClockDivisors

        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedClockDivisorsRange { get; protected set; }

        public IndexerProperty<double> ClockDivisors { get; protected set; }

        #endregion //IClockDivisors

        #region IAcquisition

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
        /// Returns silently if the device is already acquiring. The overloads without a flag always
        /// initialize. Passing false reuses the channel lists from the last InitializeAsync and
        /// assumes the device still holds that configuration.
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
            // Checked after initialization because mChannelsIn is only rebuilt there. An
            // output-only setup passes InitializeAsync but cannot stream.
            if (mChannelsIn.Count == 0)
            {
                throw new InvalidOperationException("No input channels.");
            }
            await Protocol.AcquisitionStartAsync(AcquisitionStartMode1.Normal, cancellationToken).ConfigureAwait(false);
        }

        public async Task AcquisitionStopAsync()
        {
            await AcquisitionStopAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Forwards to the protocol without checking IsAcquiring first.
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
        /// Throws instead of returning false when Protocol is null. Any method that checks
        /// acquisition state therefore fails after Dispose.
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

        #endregion //IAcquisition

        #region IStreamingAcquisition

        public async Task ReadDataAsync()
        {
            await ReadDataAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Asks for at most as many whole scan records as fit in the buffer; readSet is the number
        /// of records returned. Records are packed back to back, each _CachedChannelsInScan values
        /// wide, and every input channel takes the raw value at its offset in each record.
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

            int readSet = await Protocol.ReadDataAsync(_ReadDataBuffer, 0, _ReadDataBuffer.Length / _CachedChannelsInScan, cancellationToken).ConfigureAwait(false);

            for (int i = 0, count = readSet * _CachedChannelsInScan; i < count; i += _CachedChannelsInScan)
            {
                for (int j = 0; j < mChannelsIn.Count; j++)
                {
                    ChannelIn channel = mChannelsIn[j];
                    // Example: with width 3, the second record starts at index 3, so a channel
                    // with offset 1 reads index 4. Digital inputs sharing a slot each convert the
                    // same raw value themselves.
                    channel.DataIn.Add(channel.ConvertFromRawData(_ReadDataBuffer[i + _ScanListOffsets[j]]));
                }
            }
        }

        #endregion //IStreamingAcquisition

        #region ISingleScanInput

        public IReadOnlyIndexerProperty<Type> SupportedSingleScanInChannelTypes { get; protected set; }

        /// <summary>
        /// Initializes only when not acquiring. The core overload rejects a running acquisition
        /// anyway, so calling this while acquiring throws.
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

            // Each input's exact type must appear in SupportedSingleScanInChannelTypes, which
            // holds only DigitalIn, so any analog, frequency or counter input aborts the scan.
            for (int i = 0; i < mChannelsIn.Count; i++)
            {
                if (!SupportedSingleScanInChannelTypes.Contains(mChannelsIn[i].GetType()))
                {
                    throw new InvalidOperationException("Unsupported input channel type.");
                }
            }

            // One query returns every DIO line. Each channel then appends 1.0 or 0.0 from the
            // entry at its own number.
            bool[] digitalStates = await Protocol.QueryDioValuesAsync(cancellationToken).ConfigureAwait(false);

            for (int i = 0; i < mChannelsIn.Count; i++)
            {
                // convert from bool for DigitalIn (single bit) as double to limit boxing under dynamic
                mChannelsIn[i].DataIn.Add((double)(digitalStates[mChannelsIn[i].Number] ? 1 : 0));
            }
        }

        #endregion //ISingleScanInput

        #region ISingleScanOut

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
        /// Unlike single-scan input, this also runs during acquisition; it just skips
        /// initialization then.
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

            for (int i = 0; i < mChannelsOut.Count; i++)
            {
                if (!SupportedSingleScanOutChannelTypes.Contains(mChannelsOut[i].GetType()))
                {
                    throw new InvalidOperationException("Unsupported output channel type.");
                }
            }

            // Lines without an output channel are sent as false.
            bool[] digitalStates = new bool[Protocol.DigitalChannelsRange.Maximum + 1];
            for (int i = 0; i < digitalStates.Length; i++)
            {
                digitalStates[i] = false;
            }
            foreach (ChannelOut channel in mChannelsOut)
            {
                // Takes the first queued value of each output, which must contain at least one
                // value. The value is cast to byte, and any nonzero result drives the line high;
                // 0.5 truncates to 0 and drives it low.
                digitalStates[channel.Number] = (byte)channel.DataOut[0] != 0;
            }
            await Protocol.SetDioOutputValuesAsync(digitalStates, cancellationToken).ConfigureAwait(false);
            // Queued values are removed only after the send succeeds, so a failed send leaves them
            // in place. Each successful call consumes one value per output.
            foreach (ChannelOut channel in mChannelsOut)
            {
                channel.DataOut.RemoveAt(0);
            }
        }

        #endregion //ISingleScanOut

        #region IDevice

        /// <summary>
        /// These explicit Dynamic implementations forward to the protected Dynamic properties. Only
        /// the clock divisor range differs from the static values, because its minimum is scaled by
        /// the analog input count.
        /// </summary>
        bool Dynamic.IDevice.SupportsIndependentChannelSampleRates
        {
            get { return DynamicSupportsIndependentChannelSampleRates; }
        }

        IReadOnlyDictionary<Type, IReadOnlyRange<int>> Dynamic.IDevice.SupportedChannels
        {
            get { return DynamicSupportedChannels; }
        }

        #endregion //IDevice

        #region IReadOnlyDeviceBaseClock

        IReadOnlyIndexerProperty<double> Dynamic.IReadOnlyDeviceBaseClock.SupportedBaseClocks
        {
            get { return DynamicSupportedBaseClocks; }
        }

        #endregion //IReadOnlyDeviceBaseClock

        #region IClockDivisors

        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Dynamic.IClockDivisors.SupportedClockDivisorsRange
        {
            get { return DynamicSupportedClockDivisorsRange; }
        }

        #endregion //IClockDivisors

        IReadOnlyIndexerProperty<Type> Dynamic.ISingleScanIn.SupportedSingleScanInChannelTypes
        {
            get { return DynamicSupportedSingleScanInChannelTypes; }
        }

        IReadOnlyIndexerProperty<Type> Dynamic.ISingleScanOut.SupportedSingleScanOutChannelTypes
        {
            get { return DynamicSupportedSingleScanOutChannelTypes; }
        }

        #region IDisposable

        /// <summary>
        /// The Dispose(true) path also disposes Protocol. Suppressing finalization stops the
        /// finalizer from running a second, redundant dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only when Dispose was never called. It takes the path that leaves Protocol
        /// untouched.
        /// </summary>
        ~Device()
        {
            Dispose(false);
        }

        #endregion //IDisposable
    }
}
