/*
 * Drives one data-acquisition unit through a Protocol object. It creates and tracks channel
 * objects, validates them, and programs the unit's scan list, filters, digital lines, sample rate
 * and packet size. It then streams or single-scans readings into the channels. Callers add
 * channels with ChannelFactory, and InitializeAsync (called directly or through the start and
 * single-scan methods) splits Channels into mChannelsIn and mChannelsOut. InitializeAsync also
 * works out the scan layout in _CachedChannelsInScan and _ScanListOffsets, which ReadDataAsync
 * depends on afterwards. Disposing releases and clears Protocol, after which calls that check
 * Protocol throw MemberAccessException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Pribero.Collections;
using Pribero.Protocols.DI2108P;
using Pribero.Protocols.Enums;
using Pribero.Devices.Dynamic;

namespace Pribero.Devices.DI2108P
{
    public class Device : IConnection, IReadOnlyDeviceBaseClock, IDevice, IClockDivisors, IStreamingAcquisition, ISingleScanIn, ISingleScanOut,
        Dynamic.IReadOnlyDeviceBaseClock, Dynamic.IDevice, Dynamic.IClockDivisors, Dynamic.ISingleScanIn, Dynamic.ISingleScanOut, IDisposable
    {
        /// <summary>
        /// Builds the fixed capability tables and defaults but leaves Protocol null, so only the
        /// public constructor, a derived class or a later Protocol assignment yields a usable
        /// device.
        /// </summary>
        protected Device()
        {
            // A single base clock is exposed, and BaseClock below always reads entry 0 of this
            // list.
            SupportedBaseClocks = new ReadOnlyIndexerProperty<double>(new List<double> { Protocol.BaseClock });
            Manufacturer = "Pribero Instruments, Inc.";
            Model = "DI-2108-P";
            Serial = "";
            Channels = new List<IChannel>();
            mChannelsIn = new List<ChannelIn>();
            mChannelsOut = new List<ChannelOut>();
            // Analog numbers are shifted up by one, so they are one-based for callers, and
            // InitializeAsync subtracts one before talking to the protocol. For example, analog
            // channel 1 becomes protocol channel 0. Digital, rate and counter numbers keep the
            // protocol's own range.
            SupportedChannels = new Dictionary<Type, IReadOnlyRange<int>>
            {
                { typeof(AnalogVoltageIn), new ReadOnlyRange<int>(Protocol.AnalogChannelsRange.Minimum + 1, Protocol.AnalogChannelsRange.Maximum + 1) },
                { typeof(DigitalIn), new ReadOnlyRange<int>(Protocol.DigitalChannelsRange) },
                { typeof(DigitalOut), new ReadOnlyRange<int>(Protocol.DigitalChannelsRange) },
                { typeof(FrequencyIn), new ReadOnlyRange<int>(Protocol.RateChannelsRange) },
                { typeof(CounterIn), new ReadOnlyRange<int>(Protocol.CounterChannelsRange) }
            };
            // The divisor range is the protocol's sample-rate range, and InitializeAsync rejects
            // any ClockDivisors[0] outside it.
            SupportedClockDivisorsRange = new ReadOnlyIndexerProperty<IReadOnlyRange<double>>(new List<IReadOnlyRange<double>>
            {
                new ReadOnlyRange<double>(Protocol.SampleRateRange.Minimum, Protocol.SampleRateRange.Maximum)
            });
            // The divisor starts at the top of the range, and every write is rounded to a whole
            // number with midpoints going up in magnitude. For example, 2.5 is stored as 3 and
            // -2.5 as -3. InitializeAsync later sends it cast to int.
            ClockDivisors = new IndexerProperty<double>(new List<double> { Protocol.SampleRateRange.Maximum }, null,
                (source, index, value) =>
                {
                    source[index] = Math.Round(value, MidpointRounding.AwayFromZero); // round
                }, null);
            SupportedSingleScanInChannelTypes = new ReadOnlyIndexerProperty<Type>(new List<Type> { typeof(DigitalIn) });
            SupportedSingleScanOutChannelTypes = new ReadOnlyIndexerProperty<Type>(new List<Type> { typeof(DigitalOut) });
            FirmwareRevision = 0;
            _CachedChannelsInScan = 0;
        }

        public Device(Protocol protocol) : this()
        {
            // Rejects null here, and the protected constructor has already run, so every
            // collection exists before the serial lookup.
            Protocol = protocol ?? throw new ArgumentNullException(nameof(protocol));

            // A serial is read up front only from connections that offer IPassiveSerial. Otherwise
            // Serial stays empty until QueryDeviceAsync fills it.
            if (!(Protocol.Connection is IPassiveSerial connection)) return;
            try
            {
                Serial = connection.GetSerial();
            }
            catch (NotSupportedException)
            {
                // not supported (optional), ignore
            }
        }
        #region Connection
        /// <summary>
        /// The explicit cast throws InvalidCastException if the connection does not implement
        /// IConnection. The same holds for the connect and disconnect calls below.
        /// </summary>
        public bool IsConnected => ((IConnection)Protocol.Connection).IsConnected;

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
        #endregion // Connection

        #region Sample Rate
        public bool SupportsIndependentChannelSampleRates => false; // all channels share one clock

        /// <summary>
        /// Because every input shares one clock, one call sets the rate for all input channels
        /// through the helper.
        /// </summary>
        public void SetSampleRateOnChannels(double sampleRate)
        {
            ClosestMatchSampleRate2.SetSampleRateOnInputChannels(this, sampleRate);
        }
        #endregion // Sample Rate

        #region Channels
        public IReadOnlyDictionary<Type, IReadOnlyRange<int>> SupportedChannels { get; protected set; }

        /// <summary>
        /// Gets the specified channel.
        /// </summary>
        /// <param name="type">Type of channel to query.</param>
        /// <param name="channelNumber">Channel number to query.</param>
        /// <returns>The specified channel.</returns>
        /// <exception cref="ArgumentException" />
        /// <exception cref="ArgumentNullException" />
        /// <exception cref="ArgumentOutOfRangeException" />
        /// <exception cref="InvalidOperationException" />
        public IChannel ChannelFactory(Type type, int channelNumber)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (!SupportedChannels.ContainsKey(type)) throw new ArgumentException("unsupported channel type", nameof(type));
            if (!SupportedChannels[type].ContainsValue(channelNumber)) throw new ArgumentOutOfRangeException(nameof(channelNumber));
            // IsAcquiring reads Protocol, so this throws MemberAccessException on a device without
            // a Protocol.
            if (IsAcquiring) throw new InvalidOperationException("Invalid device state.");

            var Type = type.GetTypeInfo();
            IChannel ch = null;

            for (var i = 0; i < Channels.Count; i++)
            {
                ch = Channels[i];
                if (ch.Number != channelNumber || ch.GetType() != type) continue;
                return ch;
            }

            if (typeof(AnalogVoltageIn).GetTypeInfo().IsAssignableFrom(Type))
            {
                ch = new AnalogVoltageIn(channelNumber);
            }
            else if (typeof(DigitalIn).GetTypeInfo().IsAssignableFrom(Type))
            {
                ch = new DigitalIn(channelNumber);
            }
            else if (typeof(DigitalOut).GetTypeInfo().IsAssignableFrom(Type))
            {
                ch = new DigitalOut(channelNumber);
            }
            else if (typeof(FrequencyIn).GetTypeInfo().IsAssignableFrom(Type))
            {
                ch = new FrequencyIn(channelNumber);
            }
            else if (typeof(CounterIn).GetTypeInfo().IsAssignableFrom(Type))
            {
                ch = new CounterIn(channelNumber);
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(type));
            }

            Channels.Add(ch);
            return ch;
        }

        /// <summary>
        /// This is the caller-facing registry. InitializeAsync only reads it, so channels added
        /// after initialization take effect on the next initialization.
        /// </summary>
        public IList<IChannel> Channels { get; private set; }
        #endregion // Channels

        public async Task InitializeAsync()
        {
            await InitializeAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Validates the whole channel setup before sending anything, then programs the unit in a
        /// fixed order. That order is scan list, filters and rate averaging, digital line flags,
        /// sample divisor, decimation, read timeout and packet size. Any validation failure throws
        /// before the first configuration command is sent.
        /// </summary>
        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // validate device state
            if (Protocol == null) { throw new MemberAccessException("Missing Protocol."); }
            if (Channels.Count == 0) { throw new InvalidOperationException("No channels enabled."); }
            if (IsAcquiring) { throw new InvalidOperationException("Invalid device state."); }
            // A revision of 0 means the unit has not been queried yet. Querying also checks its
            // identity and loads Serial.
            if (FirmwareRevision == 0) { await QueryDeviceAsync(cancellationToken); }
            if (!SupportedClockDivisorsRange[0].ContainsValue(ClockDivisors[0])) { throw new NotSupportedException("Invalid device clock divisor."); }

            // class channels
            mChannelsIn.Clear();
            mChannelsOut.Clear();

            for (var i = 0; i < Channels.Count; i++)
            {
                if (Channels[i] is ChannelIn ain)
                {
                    mChannelsIn.Add((ChannelIn)Channels[i]);
                }
                else if (Channels[i] is ChannelOut aout)
                {
                    mChannelsOut.Add((ChannelOut)Channels[i]);
                }
                else
                {
                    // Only ChannelIn and ChannelOut subclasses can be configured. Anything else
                    // stops initialization here.
                    throw new NotSupportedException("Unsupported channel type.");
                }
            }


            // input channels
            bool hasDigital = false, hasRate = false, hasCounter = false;
            // Stays 1 when there are no inputs, so the decimation and timing arithmetic below
            // never divides by zero.
            int aqmSamples = 1;

            // This counts the words in one scan. It is incremented once per input, except that
            // every DigitalIn after the first is skipped.
            _CachedChannelsInScan = 0;

            if (mChannelsIn.Count > 0)
            {
                // validate input configuration

                // aqm
                foreach (var channel in mChannelsIn)
                {
                    // Each channel's sample count is checked only against its own supported range.
                    // The decimation sent later uses the first input channel's value.
                    if (!channel.AcquisitionMode.SupportedSamplesRange.ContainsValue(channel.AcquisitionMode.Samples))
                    {
                        throw new NotSupportedException("Invalid acquisition mode samples.");
                    }
                }

                // sample rate
                double br = mChannelsIn[0].GetSampleRate(this);
                // The first input's rate is the reference. It must lie in that channel's supported
                // range, and every other input must match it exactly, because the device reports
                // no independent rates.
                if (!((Dynamic.IReadOnlyChannelSampleRate)mChannelsIn[0]).GetSupportedSampleRateRange((IDevice)this).ContainsValue(br))
                { throw new NotSupportedException("Unsupported channel sample rate."); }

                aqmSamples = mChannelsIn[0].AcquisitionMode.Samples;

                for (var i = 0; i < mChannelsIn.Count; i++)
                {
                    if (br != mChannelsIn[i].GetSampleRate(this))
                    { throw new NotSupportedException("Independent sample rates not supported."); }

                    // Pairs are compared once each, so two entries with the same number and the
                    // same runtime type are rejected as duplicates.
                    for (var j = i + 1; j < mChannelsIn.Count; j++)
                    {
                        if (mChannelsIn[i].Number == mChannelsIn[j].Number &&
                            mChannelsIn[i].GetType() == mChannelsIn[j].GetType())
                        { throw new NotSupportedException("Duplicate channels."); }
                    }


                    if (mChannelsIn[i] is FrequencyIn)
                    {
                        // Only the first FrequencyIn is validated. hasRate becomes true only once
                        // its FrequencyRange matches a supported entry, so a mismatch throws.
                        if (!hasRate)
                        {
                            var item = (FrequencyIn)mChannelsIn[i];
                            // The first and last entries of SupportedAveragingFactors serve as the
                            // inclusive bounds.
                            if (item.AveragingFactor < item.SupportedAveragingFactors[0] ||
                                item.AveragingFactor > item.SupportedAveragingFactors[item.SupportedAveragingFactors.Count - 1])
                            {
                                throw new NotSupportedException("Invalid averaging factor.");
                            }
                            var obj = item.FrequencyRange;
                            for (int j = 0, jCount = item.SupportedFrequencyRanges.Count; j < jCount; j++)
                            {
                                if (item.SupportedFrequencyRanges[j].CompareTo(obj) == 0)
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
                        // The hardware range must equal one of the channel's supported ranges by
                        // CompareTo. This guarantees the range mapping further down starts from a
                        // supported value.
                        bool is_supported = false;
                        var item = (AnalogVoltageIn)mChannelsIn[i];
                        var obj = item.HardwareRange;
                        for (int j = 0, jCount = item.SupportedHardwareRanges.Count; j < jCount; j++)
                        {
                            if (item.SupportedHardwareRanges[j].CompareTo(obj) == 0)
                            {
                                is_supported = true;
                                break;
                            }
                        }
                        if (!is_supported)
                        {
                            throw new NotSupportedException("Unsupported hardware range.");
                        }
                    }
                    else if (mChannelsIn[i] is DigitalIn)
                    {
                        // All digital inputs are read from one shared word, so only the first
                        // DigitalIn adds a slot to the scan count.
                        if (hasDigital)
                        {
                            continue;
                        }
                        hasDigital = true;
                    }

                    _CachedChannelsInScan++;
                }
            }


            // output channels
            for (var i = 0; i < mChannelsOut.Count; i++)
            {
                // input and output share the same digital port
                if ((mChannelsOut[i].Number == 2 && hasRate) || (mChannelsOut[i].Number == 3 && hasCounter))
                { throw new NotSupportedException("Channel input/output conflict."); }

                for (var j = i + 1; j < mChannelsOut.Count; j++)
                {
                    if (mChannelsOut[i].Number == mChannelsOut[j].Number &&
                        mChannelsOut[i].GetType() == mChannelsOut[j].GetType())
                    { throw new NotSupportedException("Duplicate channels."); }
                }
            }


            // initialize
            hasRate = hasCounter = hasDigital = false;

            if (_ReadDataBuffer == null)
            {
                // Allocated once at the largest packet size, measured in 16-bit words, and reused
                // by every later ReadDataAsync call.
                _ReadDataBuffer = new short[Pribero.Protocols.DI2108P.Protocol.PacketSizeRange.Maximum / sizeof(short)];
            }
            // Holds one slot index per input channel, in the order of mChannelsIn. ReadDataAsync
            // adds it to each scan's start to find that channel's word.
            _ScanListOffsets = new int[mChannelsIn.Count];

            // scan list
            Protocol.ScanListReset();

            {
                // ii walks the inputs, j is the next free scan-list slot, and dig remembers the
                // slot of the shared digital word.
                int ii = 0, j = 0, dig = 0;
                var obj = mChannelsIn;

                while (ii < obj.Count)
                {
                    if (obj[ii] is AnalogVoltageIn)
                    {
                        // Maps the validated hardware range to a protocol range, starting from a
                        // default of bipolar 10. A minimum of 0 selects unipolar 10 or 5. Any
                        // other minimum selects bipolar 10, 5 or 2.5 by its maximum. For example,
                        // -5 to 5 gives Bipolar5000.
                        var range = AnalogRange3.Bipolar10000;
                        var item = (AnalogVoltageIn)obj[ii];
                        if (0.0 == item.HardwareRange.Minimum)
                        {
                            if (10.0 == item.HardwareRange.Maximum) { range = AnalogRange3.Unipolar10000; }
                            else if (5.0 == item.HardwareRange.Maximum) { range = AnalogRange3.Unipolar5000; }
                        }
                        else
                        {
                            if (10.0 == item.HardwareRange.Maximum) { range = AnalogRange3.Bipolar10000; }
                            else if (5.0 == item.HardwareRange.Maximum) { range = AnalogRange3.Bipolar5000; }
                            else if (2.5 == item.HardwareRange.Maximum) { range = AnalogRange3.Bipolar2500; }
                        }

                        // The protocol numbers analog channels from zero, so the one-based channel
                        // number is reduced by one.
                        Protocol.ScanListAppendChannel(ChannelType2.Analog, obj[ii].Number - 1, range);

                        _ScanListOffsets[ii] = j++;

                        // Sets the per-channel filter from the acquisition mode's interface. A
                        // mode matching none of the four sends no filter command.
                        if (obj[ii].AcquisitionMode is ILastSample)
                        {
                            await Protocol.SetFilterAsync(obj[ii].Number - 1, FilterMode2.LastPoint, cancellationToken).ConfigureAwait(false);
                        }
                        else if (obj[ii].AcquisitionMode is IAverageSample)
                        {
                            await Protocol.SetFilterAsync(obj[ii].Number - 1, FilterMode2.Average, cancellationToken).ConfigureAwait(false);
                        }
                        else if (obj[ii].AcquisitionMode is IMaximumSample)
                        {
                            await Protocol.SetFilterAsync(obj[ii].Number - 1, FilterMode2.Maximum, cancellationToken).ConfigureAwait(false);
                        }
                        else if (obj[ii].AcquisitionMode is IMinimumSample)
                        {
                            await Protocol.SetFilterAsync(obj[ii].Number - 1, FilterMode2.Minimum, cancellationToken).ConfigureAwait(false);
                        }
                    }
                    else if (obj[ii] is DigitalIn)
                    {
                        // The first DigitalIn appends the digital word and claims a slot, and
                        // later DigitalIn channels point to that same slot. For example, analog 1,
                        // digital 0, digital 1 and a counter get offsets 0, 1, 1 and 2.
                        if (!hasDigital)
                        {
                            Protocol.ScanListAppendChannel(ChannelType2.Digital);
                            hasDigital = true;

                            _ScanListOffsets[ii] = dig = j++;
                        }
                        else
                        {
                            _ScanListOffsets[ii] = dig;
                        }
                    }
                    else if (!hasRate && obj[ii] is FrequencyIn)
                    {
                        // Picks the smallest rate range whose top is at or above the channel's
                        // maximum frequency. For example, a maximum of 150 gives Rate200, and
                        // anything above 50000 keeps the Rate50000 default.
                        var range = RateRange1.Rate50000;
                        var item = (FrequencyIn)obj[ii];
                        if (10.0 >= item.FrequencyRange.Maximum) { range = RateRange1.Rate10; }
                        else if (20.0 >= item.FrequencyRange.Maximum) { range = RateRange1.Rate20; }
                        else if (50.0 >= item.FrequencyRange.Maximum) { range = RateRange1.Rate50; }
                        else if (100.0 >= item.FrequencyRange.Maximum) { range = RateRange1.Rate100; }
                        else if (200.0 >= item.FrequencyRange.Maximum) { range = RateRange1.Rate200; }
                        else if (500.0 >= item.FrequencyRange.Maximum) { range = RateRange1.Rate500; }
                        else if (1000.0 >= item.FrequencyRange.Maximum) { range = RateRange1.Rate1000; }
                        else if (2000.0 >= item.FrequencyRange.Maximum) { range = RateRange1.Rate2000; }
                        else if (5000.0 >= item.FrequencyRange.Maximum) { range = RateRange1.Rate5000; }
                        else if (10000.0 >= item.FrequencyRange.Maximum) { range = RateRange1.Rate10000; }
                        else if (20000.0 >= item.FrequencyRange.Maximum) { range = RateRange1.Rate20000; }
                        else if (50000.0 >= item.FrequencyRange.Maximum) { range = RateRange1.Rate50000; }

                        Protocol.ScanListAppendChannel(ChannelType2.Rate, range);

                        hasRate = true;

                        _ScanListOffsets[ii] = j++;

                        // Sends the averaging factor that was range-checked during validation.
                        // This happens only for the first rate channel, because hasRate is now
                        // true.
                        await Protocol.SetRateChannelMovingAverageAsync(((IMovingAverage)obj[ii]).AveragingFactor, cancellationToken);
                    }
                    else if (!hasCounter && obj[ii] is CounterIn)
                    {
                        Protocol.ScanListAppendChannel(ChannelType2.Counter);

                        hasCounter = true;

                        _ScanListOffsets[ii] = j++;
                    }

                    ii = ii + 1;
                }
            }


            // digital outputs
            bool[] digitalStates = new bool[Protocol.DigitalChannelsRange.Maximum + 1];

            for (int ii = 0; ii < digitalStates.Length; ii++) { digitalStates[ii] = false; }

            for (var i = 0; i < mChannelsOut.Count; i++)
            {
                digitalStates[mChannelsOut[i].Number] = true;
            }


            // send scan list if there are input channels and then digital outputs
            if (mChannelsIn.Count > 0)
            {
                await Protocol.SendScanListAsync(cancellationToken).ConfigureAwait(false);
            }

            await Protocol.SetDioStatesAsync(digitalStates, cancellationToken).ConfigureAwait(false);


            // sample rate
            await Protocol.SetSampleRateAsync((int)ClockDivisors[0], cancellationToken).ConfigureAwait(false);

            // The decimation factor comes from the first input's acquisition-mode sample count, or
            // 1 when there are no inputs.
            await Protocol.SetDecimationFactorAsync(aqmSamples, cancellationToken).ConfigureAwait(false);

            // equal channel rates so one multiply only needed
            ((IStreamRead)Protocol.Connection).ReadTimeout = 8000;

            // Estimates a data amount from the clock ratio, the words per scan and the decimation.
            // Scaling by 2/10 then gives the figure the packet-size search compares against.
            double min_time = (BaseClock / ClockDivisors[0] * _CachedChannelsInScan) / aqmSamples;

            // interunit delay
            min_time = min_time / 10.0 * 2.0;

            // packet size
            for (int j = Protocol.PacketSizeRange.Minimum; j < Protocol.PacketSizeRange.Maximum; j *= 2)
            {
                if (min_time < (j * 2))
                {
                    await Protocol.SetPacketSizeAsync(j, cancellationToken).ConfigureAwait(false);

                    // read timeout
                    min_time = j / ((BaseClock / ClockDivisors[0]) * sizeof(short)) * 8 * 1000;
                    if (min_time > 8000)
                    {
                        ((IStreamRead)Protocol.Connection).ReadTimeout = (int)min_time;
                    }

                    min_time = 0;
                    break;
                }
            }

            // If no size below the maximum fitted, the maximum packet size is used and the timeout
            // stays at its default.
            if (0 != min_time)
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
        /// Verifies the unit by comparing the reported manufacturer and device name with fixed
        /// strings, and throws NotSupportedException on any mismatch. It then stores the serial and
        /// firmware revision. A nonzero revision stops InitializeAsync from querying again.
        /// </summary>
        public async Task QueryDeviceAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Protocol == null) { throw new MemberAccessException("Missing Protocol."); }

            if (IsAcquiring) { throw new InvalidOperationException("Invalid device state."); }

            string value = await Protocol.QueryDeviceManufacturerAsync(cancellationToken).ConfigureAwait(false);
            if ("PRIBERO" != value) { throw new NotSupportedException("Unsupported device."); }

            value = await Protocol.QueryDeviceNameAsync(cancellationToken).ConfigureAwait(false);
            if ("2109" != value) { throw new NotSupportedException("Unsupported device."); }

            // Substring(0, 8) keeps the first eight characters and throws
            // ArgumentOutOfRangeException if the reply is shorter.
            value = (await Protocol.QuerySerialAsync(cancellationToken).ConfigureAwait(false)).Substring(0, 8);
            Serial = value;

            int val = await Protocol.QueryFirmwareRevisionAsync(cancellationToken).ConfigureAwait(false);
            FirmwareRevision = val;
        }
        #region IDeviceClock

        public IReadOnlyIndexerProperty<double> SupportedBaseClocks { get; protected set; }
        public double BaseClock => SupportedBaseClocks[0];

        #endregion // IDeviceClock

        #region IClockDivisors

        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedClockDivisorsRange { get; protected set; }

        public IndexerProperty<double> ClockDivisors { get; protected set; }
        #endregion // IClockDivisors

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
        /// Returns quietly if acquisition is already running. With initialize true, the whole
        /// configuration is sent first. The input check comes after initialization, so an
        /// output-only setup is configured and then refused.
        /// </summary>
        public async Task AcquisitionStartAsync(bool initialize, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (Protocol == null) { throw new MemberAccessException("Missing Protocol."); }

            if (IsAcquiring) { return; }

            if (initialize)
            {
                await InitializeAsync(cancellationToken).ConfigureAwait(false);
            }
            if (0 == mChannelsIn.Count) { throw new InvalidOperationException("No input channels."); }

            await Protocol.AcquisitionStartAsync(cancellationToken).ConfigureAwait(false);
        }

        public async Task AcquisitionStopAsync()
        {
            await AcquisitionStopAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Stops unconditionally, without checking IsAcquiring, and leaves the channel lists and
        /// scan layout in place for a later start.
        /// </summary>
        public async Task AcquisitionStopAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (Protocol == null) { throw new MemberAccessException("Missing Protocol."); }

            await Protocol.AcquisitionStopAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Reports the protocol's own acquiring flag, so it reflects the unit's state rather than
        /// anything tracked by this class.
        /// </summary>
        public bool IsAcquiring
        {
            get
            {
                if (Protocol == null) { throw new MemberAccessException("Missing Protocol."); }

                return Protocol.IsAcquiring;
            }
        }
        #endregion // IAcquisition

        #region IStreamingAcquisition

        public async Task ReadDataAsync()
        {
            await ReadDataAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Requests as many whole scans as fit in the buffer and splits each scan into the input
        /// channels. Scan i starts at i times _CachedChannelsInScan, and each channel's word sits
        /// at that start plus its offset. For example, with three words per scan and offsets 0, 1,
        /// 1, 2, the second scan reads words 3, 4, 4 and 5. Every value passes through the
        /// channel's ConvertFromRawData before being added to DataIn.
        /// </summary>
        public async Task ReadDataAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (Protocol == null) { throw new MemberAccessException("Missing Protocol."); }

            if (!IsAcquiring) { throw new InvalidOperationException("Invalid device state."); }

            if (0 == mChannelsIn.Count) { throw new InvalidOperationException("No input channels to read."); }

            // The scan count requested is the buffer length divided by words per scan, so a scan
            // never runs past the buffer end.
            int scans = await Protocol.ReadDataAsync(_ReadDataBuffer, 0, _ReadDataBuffer.Length / _CachedChannelsInScan, cancellationToken).ConfigureAwait(false);
            for (var i = 0; i < scans * _CachedChannelsInScan; i += _CachedChannelsInScan)
            {
                for (var j = 0; j < mChannelsIn.Count; j++)
                {
                    var item = mChannelsIn[j];
                    item.DataIn.Add(item.ConvertFromRawData(_ReadDataBuffer[i + _ScanListOffsets[j]]));
                }
            }
        }
        #endregion // IStreamingAcquisition

        #region ISingleScanIn

        public IReadOnlyIndexerProperty<Type> SupportedSingleScanInChannelTypes { get; protected set; }

        /// <summary>
        /// initialize defaults to true while idle. While acquiring, the overload below throws
        /// regardless.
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
        /// Reads all digital lines once and appends 1 or 0 to each input's DataIn, indexed by
        /// channel number. It refuses any input channel type that is not listed in
        /// SupportedSingleScanInChannelTypes.
        /// </summary>
        public async Task SingleScanInAsync(bool initialize, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (Protocol == null) { throw new MemberAccessException("Missing Protocol."); }

            // Single-scan input is refused during acquisition, and every input must be DigitalIn.
            if (IsAcquiring) { throw new InvalidOperationException("Invalid device state."); }

            if (initialize)
            {
                await InitializeAsync(cancellationToken).ConfigureAwait(false);
            }
            if (0 == mChannelsIn.Count) { throw new InvalidOperationException("No input channels."); }

            for (var i = 0; i < mChannelsIn.Count; i++)
            {
                if (!SupportedSingleScanInChannelTypes.Contains(mChannelsIn[i].GetType()))
                {
                    throw new InvalidOperationException("Unsupported input channel type.");
                }
            }

            bool[] inputs = await Protocol.QueryDioValuesAsync(cancellationToken).ConfigureAwait(false);
            for (var i = 0; i < mChannelsIn.Count; i++)
            {
                mChannelsIn[i].DataIn.Add(inputs[mChannelsIn[i].Number] ? 1 : 0);
            }
        }
        #endregion // ISingleScanIn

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
        /// Sends the first queued DataOut value of every output channel in one write. A value that
        /// is nonzero after the byte cast sets the line true. The values are removed only after the
        /// write returns, so a failed write leaves them queued. Initialization is skipped while
        /// acquiring, even when requested.
        /// </summary>
        public async Task SingleScanOutAsync(bool initialize, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (Protocol == null) { throw new MemberAccessException("Missing Protocol."); }

            if (initialize)
            {
                if (!IsAcquiring)
                { await InitializeAsync(cancellationToken).ConfigureAwait(false); }
            }
            if (0 == mChannelsOut.Count) { throw new InvalidOperationException("No output channels."); }

            for (var i = 0; i < mChannelsOut.Count; i++)
            {
                if (!SupportedSingleScanOutChannelTypes.Contains(mChannelsOut[i].GetType()))
                {
                    throw new InvalidOperationException("Unsupported output channel type.");
                }
            }

            // Lines that are not configured as outputs are sent as false.
            bool[] digitalStates = new bool[Protocol.DigitalChannelsRange.Maximum + 1];
            for (int ii = 0; ii < digitalStates.Length; ii++) { digitalStates[ii] = false; }

            foreach (var ch in mChannelsOut)
            {
                digitalStates[ch.Number] = (byte)ch.DataOut[0] != 0;
            }

            await Protocol.SetDioOutputValuesAsync(digitalStates, cancellationToken).ConfigureAwait(false);

            foreach (var ch in mChannelsOut)
            {
                ch.DataOut.RemoveAt(0);
            }
        }
        #endregion // ISingleScanOut

        #region IDevice Members

        /// <summary>
        /// The Dynamic interface members route through protected Dynamic properties to the same
        /// values the public members return.
        /// </summary>
        bool Dynamic.IDevice.SupportsIndependentChannelSampleRates => DynamicSupportsIndependentChannelSampleRates;

        IReadOnlyDictionary<Type, IReadOnlyRange<int>> Dynamic.IDevice.SupportedChannels => DynamicSupportedChannels;
        #endregion // IDevice Members

        #region IReadOnlyDeviceBaseClock Members

        IReadOnlyIndexerProperty<double> Dynamic.IReadOnlyDeviceBaseClock.SupportedBaseClocks => DynamicSupportedBaseClocks;
        #endregion // IReadOnlyDeviceClock Members

        #region IClockDivisors Members

        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Dynamic.IClockDivisors.SupportedClockDivisorsRange => DynamicSupportedClockDivisorsRange;
        #endregion // IClockDivisors Members

        #region ISingleScanIn Members

        IReadOnlyIndexerProperty<Type> Dynamic.ISingleScanIn.SupportedSingleScanInChannelTypes => DynamicSupportedSingleScanInChannelTypes;
        #endregion // ISingleScanIn Members

        #region ISingleScanOut Members

        IReadOnlyIndexerProperty<Type> Dynamic.ISingleScanOut.SupportedSingleScanOutChannelTypes => DynamicSupportedSingleScanOutChannelTypes;
        #endregion // ISingleScanOut Members
        #region IDispose

        /// <summary>
        /// True if object has been disposed, false otherwise.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Finalizes an instance of the object.
        /// </summary>
        ~Device() { Dispose(false); }

        /// <summary>
        /// Disposes an object and its resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes an object and its resources.
        /// </summary>
        /// <param name="disposing">The disposing behavior switch.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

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
        #endregion // IDisposable

        /// <summary>
        /// Both lists are filled by InitializeAsync from Channels, and the acquisition and scan
        /// methods read only these lists.
        /// </summary>
        protected IList<ChannelIn> mChannelsIn;
        protected IList<ChannelOut> mChannelsOut;

        /// <summary>
        /// The number of 16-bit words per scan, set by InitializeAsync and used as the stride in
        /// ReadDataAsync.
        /// </summary>
        private int _CachedChannelsInScan;
        private int[] _ScanListOffsets;
        private short[] _ReadDataBuffer;

        public Protocol Protocol { get; set; }

        /// <summary>
        /// Holds 0 until QueryDeviceAsync succeeds, and InitializeAsync uses that 0 to decide
        /// whether to query.
        /// </summary>
        public int FirmwareRevision { get; protected set; }

        /// <summary>
        /// Counts the scan channels input.
        /// </summary>
        /// <returns>The scan channels input.</returns>
        public int CountScanChannelsIn()
        {
            var rtn = 0;
            var digital = false;

            for (var i = 0; i < Channels.Count; i++)
            {
                if (Channels[i] is ChannelIn)
                {
                    if (Channels[i] is DigitalIn)
                    {
                        if (digital) { continue; }

                        digital = true;
                    }

                    rtn++;
                }
            }

            if (0 == rtn) { rtn = 1; }

            return rtn;
        }

        /// <summary>
        /// Counts the analog channels input.
        /// </summary>
        /// <returns>The analog channels input.</returns>
        public int CountAnalogChannelsIn()
        {
            var rtn = 0;
            for (var i = 0; i < Channels.Count; i++)
            {
                if (Channels[i] is AnalogVoltageIn) { rtn++; }
            }

            if (0 == rtn) { rtn = 1; }

            return rtn;
        }


        #region IDevice Members

        protected bool DynamicSupportsIndependentChannelSampleRates => SupportsIndependentChannelSampleRates;

        protected IReadOnlyDictionary<Type, IReadOnlyRange<int>> DynamicSupportedChannels => SupportedChannels;
        #endregion // IDevice Members

        #region IReadOnlyDeviceBaseClock Members

        protected IReadOnlyIndexerProperty<double> DynamicSupportedBaseClocks => SupportedBaseClocks;
        #endregion // IReadOnlyDeviceClock Members

        #region IClockDivisors Members

        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedClockDivisorsRange => SupportedClockDivisorsRange;
        #endregion // IClockDivisors Members

        #region ISingleScanIn Members

        protected IReadOnlyIndexerProperty<Type> DynamicSupportedSingleScanInChannelTypes => SupportedSingleScanInChannelTypes;
        #endregion // ISingleScanIn Members

        #region ISingleScanOut Members

        protected IReadOnlyIndexerProperty<Type> DynamicSupportedSingleScanOutChannelTypes => SupportedSingleScanOutChannelTypes;
        #endregion // ISingleScanOut Members
    }
}
