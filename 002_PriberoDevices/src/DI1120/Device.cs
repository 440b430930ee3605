/*
 * Drives a data-acquisition unit through a Protocol object. It creates channel objects, validates
 * a channel set, and programs the unit's scan list, filters, digital directions, scan rate,
 * decimation and packet size. It then starts, reads and stops streamed acquisition, and performs
 * one-shot digital reads and writes. ChannelFactory adds channels to Channels, and InitializeAsync
 * splits them into input and output lists and builds the per-scan slot table (_ScanListOffsets,
 * _CachedChannelsInScan) that ReadDataAsync uses to unpack interleaved samples.
 * AcquisitionStartAsync and the single-scan methods call InitializeAsync unless told not to. The
 * Dynamic interfaces mostly forward to the ordinary properties, except the clock divisor range,
 * whose minimum grows with the number of scan slots.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Reflection;
using Pribero.Collections;
using Pribero.Devices.Dynamic;
using Pribero.Protocols.Enums;

namespace Pribero.Devices.DI1120
{
    /// <summary>
    /// Implements both the plain and the Dynamic variants of the device interfaces; the Dynamic
    /// ones are explicit and routed through the protected Dynamic* properties further down.
    /// </summary>
    public class Device : IConnection, IReadOnlyDeviceBaseClock, IDevice, IClockDivisors, IStreamingAcquisition,
        ISingleScanIn, ISingleScanOut, IExternalClock, Dynamic.IReadOnlyDeviceBaseClock, Dynamic.IDevice,
        Dynamic.IClockDivisors, Dynamic.ISingleScanIn, Dynamic.ISingleScanOut, IDisposable
    {
        /// <summary>
        /// Number of sample slots in one scan as counted by InitializeAsync: each analog, frequency
        /// and counter input counts once, and all digital inputs together count once; ReadDataAsync
        /// uses it as the stride between scans.
        /// </summary>
        private int _CachedChannelsInScan;
        /// <summary>
        /// For each entry of mChannelsIn, the index of that channel's sample within one scan; all
        /// digital inputs share the single digital slot.
        /// </summary>
        private int[] _ScanListOffsets;
        /// <summary>
        /// Receive buffer of 16-bit samples, allocated by the first InitializeAsync at half of
        /// PacketSizeRange.Maximum elements and reused by later calls.
        /// </summary>
        private short[] _ReadDataBuffer;
        private bool _disposed;

        /// <summary>
        /// Sets the fixed capabilities; being protected, it is reached from outside only through
        /// the constructor that takes a Protocol.
        /// </summary>
        protected Device()
        {
            SupportedBaseClocks = new ReadOnlyIndexerProperty<double>( new List<double> { Protocols.DI1120.Protocol.BaseClock } );
            Manufacturer = "Pribero Instruments, Inc.";
            Model = "DI-1120";
            Serial = "";
            Channels = new List<IChannel>();
            mChannelsIn = new List<ChannelIn>();
            mChannelsOut = new List<ChannelOut>();
            // Analog inputs are offered one higher than the protocol range, which makes analog
            // channel numbers 1-based; InitializeAsync subtracts 1 again when talking to the
            // protocol. Digital, frequency and counter numbers use the protocol ranges unchanged.
            SupportedChannels = new Dictionary<Type, IReadOnlyRange<int>>
            {
                {
                    typeof( AnalogVoltageIn ),
                    new ReadOnlyRange<int>(
                        Protocols.DI1120.Protocol.AnalogChannelsRange.Minimum + 1,
                        Protocols.DI1120.Protocol.AnalogChannelsRange.Maximum + 1 )
                },
                {
                    typeof( DigitalIn ),
                    new ReadOnlyRange<int>( Protocols.DI1120.Protocol.DigitalChannelsRange )
                },
                {
                    typeof( DigitalOut ),
                    new ReadOnlyRange<int>( Protocols.DI1120.Protocol.DigitalChannelsRange )
                },
                {
                    typeof( FrequencyIn ),
                    new ReadOnlyRange<int>( Protocols.DI1120.Protocol.RateChannelsRange )
                },
                {
                    typeof( CounterIn ),
                    new ReadOnlyRange<int>( Protocols.DI1120.Protocol.CounterChannelsRange )
                },
            };
            // The clock divisor range is the protocol's scan rate range, and ClockDivisors[0] is
            // later sent to the unit as the scan rate.
            SupportedClockDivisorsRange =
                new ReadOnlyIndexerProperty<IReadOnlyRange<double>>( new List<IReadOnlyRange<double>>
                    {
                        new ReadOnlyRange<double>(
                            Protocols.DI1120.Protocol.ScanRateRange.Minimum,
                            Protocols.DI1120.Protocol.ScanRateRange.Maximum )
                    } );
            // Starts at the highest scan rate value; the setter rounds to a whole number with
            // midpoints away from zero (12.5 becomes 13, 12.4 becomes 12), so the int cast in
            // InitializeAsync drops no fraction.
            ClockDivisors = new IndexerProperty<double>( new List<double> { Protocols.DI1120.Protocol.ScanRateRange.Maximum }, null,
                ( source, index, value ) => source[index] = Math.Round( value, MidpointRounding.AwayFromZero ), null );
            // Only digital lines take part in one-shot reads and writes.
            SupportedSingleScanInChannelTypes = new ReadOnlyIndexerProperty<Type>( new List<Type> { typeof( DigitalIn ) } );
            SupportedSingleScanOutChannelTypes = new ReadOnlyIndexerProperty<Type>( new List<Type> { typeof( DigitalOut ) } );
            FirmwareRevision = 0;
            _CachedChannelsInScan = 0;

            // Copies the static range so the Dynamic view can replace its entry without changing
            // SupportedClockDivisorsRange; it must come after that property is assigned above.
            _DynamicSupportedClockDivisorsRange =
                new IndexerProperty<IReadOnlyRange<double>>(
                    new List<IReadOnlyRange<double>>( SupportedClockDivisorsRange ) );
        }

        public Device( Protocols.DI1120.Protocol protocol ) : this()
        {
            Protocol = protocol ?? throw new ArgumentNullException( nameof( protocol ) );

            // Reads the serial early when the connection can supply it without a device query; a
            // NotSupportedException leaves Serial as the parameterless constructor set it, and
            // QueryDeviceAsync may overwrite it later.
            if (  Protocol.Connection is IPassiveSerial  passive )
            {
                try
                {
                    Serial = passive.GetSerial();
                }
                catch (  NotSupportedException )
                {
                }
            }
        }

        #region IConnection Interface
        public bool IsConnected => Protocol.Connection.IsConnected;

        /// <summary>
        /// Overloads without a token pass CancellationToken.None to the token-taking version.
        /// </summary>
        public async Task ConnectAsync()
        {
            await ConnectAsync( CancellationToken.None ).ConfigureAwait( false );
        }

        public async Task ConnectAsync( CancellationToken cancellationToken )
        {
            await Protocol.Connection.ConnectAsync( cancellationToken ).ConfigureAwait( false );
        }

        public async Task DisconnectAsync()
        {
            await DisconnectAsync( CancellationToken.None ).ConfigureAwait( false );
        }

        public async Task DisconnectAsync( CancellationToken cancellationToken )
        {
            await Protocol.Connection.DisconnectAsync( cancellationToken ).ConfigureAwait( false );
        }
        #endregion IConnection Interface

        #region IDevice Interface
        public bool SupportsIndependentChannelSampleRates => false;

        /// <summary>
        /// Delegates the whole choice of rate to ClosestMatchSampleRate1, passing this device.
        /// </summary>
        public void SetSampleRateOnChannels( double sampleRate )
        {
            ClosestMatchSampleRate1.SetSampleRateOnInputChannels( this, sampleRate );
        }

        public IReadOnlyDictionary<Type, IReadOnlyRange<int>> SupportedChannels { get; protected set; }

        /// <summary>
        /// Returns the existing channel when one with the same number and exact type is already in
        /// Channels, so repeated calls add no duplicates; otherwise creates one and appends it.
        /// Checks run in order: null type, type not a key of SupportedChannels, number outside that
        /// type's range, acquisition running.
        /// </summary>
        public IChannel ChannelFactory( Type type, int channelNumber )
        {
            if ( type == null )
            {
                throw new ArgumentNullException( nameof( type ) );
            }

            // The key lookup needs the exact type, so only the five registered channel types get
            // past this check.
            if ( !SupportedChannels.ContainsKey( type ) )
            {
                throw new ArgumentException( "unsupported channel type", nameof( type ) );
            }

            if ( !SupportedChannels[type].ContainsValue( channelNumber ) )
            {
                throw new ArgumentOutOfRangeException( nameof( channelNumber ) );
            }

            if ( IsAcquiring )
            {
                throw new InvalidOperationException( "Invalid device state." );
            }

            var t = type.GetTypeInfo();
            IChannel channel = null;

            // Linear search with exact type comparison, so e.g. DigitalIn 3 and DigitalOut 3 are
            // kept as separate channels.
            for ( int ix = 0; ix < Channels.Count; ++ix )
            {
                channel = Channels[ix];
                if ( channel.Number == channelNumber && channel.GetType() == type )
                {
                    return channel;
                }
            }

            // The IsAssignableFrom chain maps the requested type to a concrete channel class; the
            // final else is reached only if SupportedChannels holds a type not handled here.
            if ( typeof( AnalogVoltageIn ).GetTypeInfo().IsAssignableFrom( t ) )
            {
                channel = new AnalogVoltageIn( channelNumber );
            }
            else if ( typeof( DigitalIn ).GetTypeInfo().IsAssignableFrom( t ) )
            {
                channel = new DigitalIn( channelNumber );
            }
            else if ( typeof( DigitalOut ).GetTypeInfo().IsAssignableFrom( t ) )
            {
                channel = new DigitalOut( channelNumber );
            }
            else if ( typeof( FrequencyIn ).GetTypeInfo().IsAssignableFrom( t ) )
            {
                channel = new FrequencyIn( channelNumber );
            }
            else if ( typeof( CounterIn ).GetTypeInfo().IsAssignableFrom( t ) )
            {
                channel = new CounterIn( channelNumber );
            }
            else
            {
                throw new ArgumentOutOfRangeException( nameof( type ) );
            }

            Channels.Add( channel );
            return channel;
        }

        /// <summary>
        /// Every channel created by ChannelFactory; InitializeAsync derives mChannelsIn and
        /// mChannelsOut from it, keeping the same order.
        /// </summary>
        public IList<IChannel> Channels { get; private set; }

        public async Task InitializeAsync()
        {
            await InitializeAsync( CancellationToken.None ).ConfigureAwait( false );
        }

        /// <summary>
        /// Validates the channel set and programs the unit: checks state, queries identity if not
        /// yet done, sorts channels into inputs and outputs, validates both, builds the scan list
        /// with per-channel offsets, then sends scan list, digital directions, scan rate,
        /// decimation and packet size. An exception part way through leaves the lists and fields as
        /// far as the completed steps set them.
        /// </summary>
        public async Task InitializeAsync( CancellationToken cancellationToken )
        {
            cancellationToken.ThrowIfCancellationRequested();

            if ( Protocol == null )
            {
                throw new MemberAccessException( "Missing Protocol." );
            }

            // At least one channel of any kind is required; an output-only set passes this check.
            if ( Channels.Count == 0 )
            {
                throw new InvalidOperationException( "No channels enabled." );
            }

            if ( IsAcquiring )
            {
                throw new InvalidOperationException( "Invalid device state." );
            }

            // FirmwareRevision stays 0 until QueryDeviceAsync succeeds, so identity is checked on
            // the first initialization and skipped afterwards.
            if ( FirmwareRevision == 0 )
            {
                await QueryDeviceAsync( cancellationToken );
            }

            // Uses the static range, not the Dynamic one whose minimum scales with the channel
            // count.
            if ( !SupportedClockDivisorsRange[0].ContainsValue( ClockDivisors[0] ) )
            {
                throw new NotSupportedException( "Invalid device clock divisor." );
            }

            // Rebuilt on every call so changes to Channels are picked up; a channel that is
            // neither ChannelIn nor ChannelOut aborts initialization.
            mChannelsIn.Clear();
            mChannelsOut.Clear();

            for ( int ix = 0; ix < Channels.Count; ++ix )
            {
                if ( Channels[ix] is ChannelIn channelIn )
                {
                    mChannelsIn.Add( channelIn );
                }
                else if ( Channels[ix] is ChannelOut channelOut )
                {
                    mChannelsOut.Add( channelOut );
                }
                else
                {
                    throw new NotSupportedException( "Unsupported channel type." );
                }
            }

            // These flags are used twice: first during validation below, then reset and reused
            // while building the scan list.
            bool hasDigital = false, hasRate = false, hasCounter = false;
            // Decimation factor sent to the unit; stays 1 when there are no inputs.
            int aqmSamples = 1;
            _CachedChannelsInScan = 0;

            if ( mChannelsIn.Count > 0 )
            {
                foreach ( ChannelIn channelIn in mChannelsIn )
                {
                    // Each input's Samples value must lie in its own acquisition mode's supported
                    // range.
                    if ( !channelIn.AcquisitionMode.SupportedSamplesRange.ContainsValue(
                        channelIn.AcquisitionMode.Samples ) )
                    {
                        throw new NotSupportedException( "Invalid acquisition mode samples." );
                    }
                }

                // The first input's sample rate is the reference: it must lie in that channel's
                // supported range, and every other input must report exactly the same value, since
                // SupportsIndependentChannelSampleRates is false.
                double inputSampleRate = mChannelsIn[0].GetSampleRate( this );
                if ( !( (Dynamic.IReadOnlyChannelSampleRate)mChannelsIn[0] ).GetSupportedSampleRateRange( this ).ContainsValue( inputSampleRate ) )
                {
                    throw new NotSupportedException( "Unsupported channel sample rate." );
                }

                // Only the first input's Samples value is sent as the decimation factor; the other
                // inputs' values are only range-checked above.
                aqmSamples = mChannelsIn[0].AcquisitionMode.Samples;
                for ( int ix = 0; ix < mChannelsIn.Count; ++ix )
                {
                    if ( inputSampleRate != mChannelsIn[ix].GetSampleRate( this ) )
                    {
                        throw new NotSupportedException( "Independent sample rates not supported." );
                    }

                    // Pairwise check against later entries: the same number with the same type is
                    // rejected, while the same number with a different type is allowed.
                    for ( int jx = ix + 1; jx < mChannelsIn.Count; ++jx )
                    {
                        if ( mChannelsIn[ix].Number == mChannelsIn[jx].Number
                            && mChannelsIn[ix].GetType() == mChannelsIn[jx].GetType() )
                        {
                            throw new NotSupportedException( "Duplicate channels." );
                        }
                    }

                    if ( mChannelsIn[ix] is FrequencyIn )
                    {
                        if ( !hasRate )
                        {
                            var channel = (FrequencyIn)mChannelsIn[ix];
                            // Uses the first and last entries of SupportedAveragingFactors as the
                            // lower and upper bounds.
                            if ( channel.AveragingFactor < channel.SupportedAveragingFactors[0]
                                || channel.AveragingFactor > channel.SupportedAveragingFactors[
                                    channel.SupportedAveragingFactors.Count - 1] )
                            {
                                throw new NotSupportedException( "Invalid averaging factor." );
                            }

                            for ( int ifrx = 0, fct = channel.SupportedFrequencyRanges.Count; ifrx < fct; ++ifrx )
                            {
                                // CompareTo returning 0 means the configured range equals one of
                                // the supported ranges.
                                if ( channel.SupportedFrequencyRanges[ifrx].CompareTo( channel.FrequencyRange ) == 0 )
                                {
                                    hasRate = true;
                                    break;
                                }
                            }

                            if ( !hasRate )
                            {
                                throw new NotSupportedException( "Unsupported frequency range." );
                            }
                        }
                    }
                    else if ( mChannelsIn[ix] is CounterIn )
                    {
                        hasCounter = true;
                    }
                    else if ( mChannelsIn[ix] is AnalogVoltageIn analogVoltageIn )
                    {
                        // The analog hardware range must equal one of the channel's supported
                        // hardware ranges.
                        bool found = false;

                        for ( int ifrx = 0, fct = analogVoltageIn.SupportedHardwareRanges.Count;
                            ifrx < fct;
                            ++ifrx )
                        {
                            if ( analogVoltageIn.SupportedHardwareRanges[ifrx]
                                .CompareTo( analogVoltageIn.HardwareRange ) == 0 )
                            {
                                found = true;
                                break;
                            }
                        }

                        if ( !found )
                        {
                            throw new NotSupportedException( "Unsupported hardware range." );
                        }
                    }
                    else if ( mChannelsIn[ix] is DigitalIn )
                    {
                        // Digital inputs after the first skip the increment below, so together
                        // they count as one scan slot.
                        if ( hasDigital )
                        {
                            continue;
                        }

                        hasDigital = true;
                    }

                    // E.g. two analog inputs plus digital inputs 0 and 1 give 3 slots.
                    ++_CachedChannelsInScan;
                }
            }

            for ( int ix = 0; ix < mChannelsOut.Count; ++ix )
            {
                if ( ( mChannelsOut[ix].Number == 6 && UseExternalClock )
                    || ( ( mChannelsOut[ix].Number == 2 & hasRate ) || ( mChannelsOut[ix].Number == 3 & hasCounter ) ) )
                {
                    throw new NotSupportedException( "Channel input/output conflict." );
                }

                for ( int jx = ix + 1; jx < mChannelsOut.Count; ++jx )
                {
                    if ( mChannelsOut[ix].Number == mChannelsOut[jx].Number
                        && mChannelsOut[ix].GetType() == mChannelsOut[jx].GetType() )
                    {
                        throw new NotSupportedException( "Duplicate channels." );
                    }
                }
            }

            // Reset so the scan-list loop below can detect the first digital, rate and counter
            // input again.
            hasRate = false;
            hasCounter = false;
            hasDigital = false;

            if ( _ReadDataBuffer == null )
            {
                // Allocated once; later initializations keep the same buffer.
                _ReadDataBuffer = new short[Protocols.DI1120.Protocol.PacketSizeRange.Maximum / 2];
            }

            // One offset per input, in mChannelsIn order; ScanListReset clears the protocol's
            // pending list before entries are appended.
            _ScanListOffsets = new int[mChannelsIn.Count];
            Protocol.ScanListReset();

            // j is the next free slot in a scan and dig holds the shared digital slot. E.g. inputs
            // [Analog 1, DigitalIn 0, Analog 2, DigitalIn 1] give offsets [0, 1, 2, 1] and a
            // three-slot scan.
            for ( int i = 0, j = 0, dig = 0; i < mChannelsIn.Count; ++i )
            {
                if ( mChannelsIn[i] is AnalogVoltageIn )
                {
                    // Maps the hardware range by exact comparison of its maximum; a maximum other
                    // than 50, 20, 10, 5 or 2 leaves the enum at 0.
                    AnalogRange2 range2 = 0;
                    var analogVoltageIn = (AnalogVoltageIn)mChannelsIn[i];
                    if ( analogVoltageIn.HardwareRange.Maximum == 50.0 )
                    {
                        range2 = AnalogRange2.Bipolar50000;
                    }
                    else if ( analogVoltageIn.HardwareRange.Maximum == 20.0 )
                    {
                        range2 = AnalogRange2.Bipolar20000;
                    }
                    else if ( analogVoltageIn.HardwareRange.Maximum == 10.0 )
                    {
                        range2 = AnalogRange2.Bipolar10000;
                    }
                    else if ( analogVoltageIn.HardwareRange.Maximum == 5.0 )
                    {
                        range2 = AnalogRange2.Bipolar5000;
                    }
                    else if ( analogVoltageIn.HardwareRange.Maximum == 2.0 )
                    {
                        range2 = AnalogRange2.Bipolar2000;
                    }

                    // Analog numbers are 1-based in this class, so the protocol gets Number - 1;
                    // the filter calls below use the same conversion.
                    Protocol.ScanListAppendChannel( ChannelType2.Analog, mChannelsIn[i].Number - 1, range2 );

                    _ScanListOffsets[i] = j++;

                    // The filter follows the acquisition mode: the first matching interface wins,
                    // and a mode matching none of them sends no filter command.
                    if ( mChannelsIn[i].AcquisitionMode is ILastSample )
                    {
                        await Protocol
                            .SetFilterAsync( mChannelsIn[i].Number - 1, FilterMode1.LastPoint, cancellationToken )
                            .ConfigureAwait( false );
                    }
                    else if ( mChannelsIn[i].AcquisitionMode is ICascadedIntegratorCombFilter )
                    {
                        await Protocol
                            .SetFilterAsync( mChannelsIn[i].Number - 1, FilterMode1.CicFilter, cancellationToken )
                            .ConfigureAwait( false );
                    }
                    else if ( mChannelsIn[i].AcquisitionMode is IMaximumSample )
                    {
                        await Protocol.SetFilterAsync( mChannelsIn[i].Number - 1, FilterMode1.Maximum, cancellationToken )
                            .ConfigureAwait( false );
                    }
                    else if ( mChannelsIn[i].AcquisitionMode is IMinimumSample )
                    {
                        await Protocol.SetFilterAsync( mChannelsIn[i].Number - 1, FilterMode1.Minimum, cancellationToken )
                            .ConfigureAwait( false );
                    }
                }
                else if ( mChannelsIn[i] is DigitalIn )
                {
                    // Only the first digital input adds a Digital entry; later ones reuse its slot
                    // through dig.
                    if ( !hasDigital )
                    {
                        Protocol.ScanListAppendChannel( ChannelType2.Digital );
                        hasDigital = true;
                        _ScanListOffsets[i] = dig = j;
                        ++j;
                    }
                    else
                    {
                        _ScanListOffsets[i] = dig;
                    }
                }
                else if ( !hasRate && mChannelsIn[i] is FrequencyIn )
                {
                    // Only the first FrequencyIn adds a Rate entry. The rate range is the smallest
                    // step whose bound is at least FrequencyRange.Maximum; e.g. a maximum of 150
                    // selects Rate200, and a maximum above 50000 leaves the enum at 0.
                    RateRange1 rateRange1 = 0;
                    var frequencyIn = (FrequencyIn)mChannelsIn[i];
                    if ( frequencyIn.FrequencyRange.Maximum <= 10.0 )
                    {
                        rateRange1 = RateRange1.Rate10;
                    }
                    else if ( frequencyIn.FrequencyRange.Maximum <= 20.0 )
                    {
                        rateRange1 = RateRange1.Rate20;
                    }
                    else if ( frequencyIn.FrequencyRange.Maximum <= 50.0 )
                    {
                        rateRange1 = RateRange1.Rate50;
                    }
                    else if ( frequencyIn.FrequencyRange.Maximum <= 100.0 )
                    {
                        rateRange1 = RateRange1.Rate100;
                    }
                    else if ( frequencyIn.FrequencyRange.Maximum <= 200.0 )
                    {
                        rateRange1 = RateRange1.Rate200;
                    }
                    else if ( frequencyIn.FrequencyRange.Maximum <= 500.0 )
                    {
                        rateRange1 = RateRange1.Rate500;
                    }
                    else if ( frequencyIn.FrequencyRange.Maximum <= 1000.0 )
                    {
                        rateRange1 = RateRange1.Rate1000;
                    }
                    else if ( frequencyIn.FrequencyRange.Maximum <= 2000.0 )
                    {
                        rateRange1 = RateRange1.Rate2000;
                    }
                    else if ( frequencyIn.FrequencyRange.Maximum <= 5000.0 )
                    {
                        rateRange1 = RateRange1.Rate5000;
                    }
                    else if ( frequencyIn.FrequencyRange.Maximum <= 10000.0 )
                    {
                        rateRange1 = RateRange1.Rate10000;
                    }
                    else if ( frequencyIn.FrequencyRange.Maximum <= 20000.0 )
                    {
                        rateRange1 = RateRange1.Rate20000;
                    }
                    else if ( frequencyIn.FrequencyRange.Maximum <= 50000.0 )
                    {
                        rateRange1 = RateRange1.Rate50000;
                    }

                    Protocol.ScanListAppendChannel( ChannelType2.Rate, rateRange1 );
                    hasRate = true;
                    _ScanListOffsets[i] = j++;
                    // Sends the averaging factor of this first frequency input to the unit.
                    await Protocol
                        .SetRateChannelMovingAverageAsync( ( (IMovingAverage)mChannelsIn[i] ).AveragingFactor,
                            cancellationToken );
                }
                else if ( !hasCounter && mChannelsIn[i] is CounterIn )
                {
                    // Only the first CounterIn adds a Counter entry.
                    Protocol.ScanListAppendChannel( ChannelType2.Counter );
                    hasCounter = true;
                    _ScanListOffsets[i] = j++;
                }
            }

            // Indexed by digital line number: true marks a line used by an output channel, and all
            // other lines are sent as false. Sized Maximum + 1 so that the highest line number is
            // a valid index.
            var digitalStates = new bool[Protocols.DI1120.Protocol.DigitalChannelsRange.Maximum + 1];
            for ( int ix = 0; ix < digitalStates.Length; ++ix )
            {
                digitalStates[ix] = false;
            }

            for ( int ix = 0; ix < mChannelsOut.Count; ++ix )
            {
                digitalStates[mChannelsOut[ix].Number] = true;
            }

            // The scan list is sent only when there are inputs; digital directions, scan rate,
            // decimation and packet size are sent in every case.
            if ( mChannelsIn.Count > 0 )
            {
                await Protocol.SendScanListAsync( cancellationToken ).ConfigureAwait( false );
            }

            await Protocol.SetDioStatesAsync( digitalStates, cancellationToken ).ConfigureAwait( false );

            // The rounding setter keeps ClockDivisors[0] whole, so the cast does not truncate a
            // fraction.
            await Protocol.SetScanRateAsync( (int)ClockDivisors[0], cancellationToken ).ConfigureAwait( false );

            await Protocol.SetDecimationFactorAsync( aqmSamples, cancellationToken ).ConfigureAwait( false );

            // Sets the default timeout before the packet size search, which can only raise it.
            Protocol.Connection.ReadTimeout = 8000;
            // eps is base clock divided by divisor and decimation factor, then divided by 10 and
            // doubled. The loop picks the first size, doubling from PacketSizeRange.Minimum, whose
            // double exceeds eps. E.g. with base clock / divisor = 1000, decimation 1 and a
            // minimum of 16, eps = 200: sizes 16, 32 and 64 fail, and 128 is chosen because 200 <
            // 256.
            var eps = ( BaseClock / ClockDivisors[0] / aqmSamples / 10.0 ) * 2.0;
            for ( int ips = Protocols.DI1120.Protocol.PacketSizeRange.Minimum;
                ips < Protocols.DI1120.Protocol.PacketSizeRange.Maximum;
                ips *= 2 )
            {
                if ( eps < ips * 2 )
                {
                    await Protocol.SetPacketSizeAsync( ips, cancellationToken ).ConfigureAwait( false );
                    // Recomputes eps from the chosen size as ips / (base clock / divisor * 2) * 8
                    // * 1000 and uses it as the read timeout only when it exceeds 8000; in the
                    // example above, 128 / 2000 * 8000 = 512, so the timeout stays at 8000.
                    eps = ( ips / ( BaseClock / ClockDivisors[0] * 2.0 ) ) * 8.0 * 1000.0;
                    if ( eps > 8000.0 )
                    {
                        Protocol.Connection.ReadTimeout = (int)eps;
                    }

                    // Zero tells the check below that a size was chosen.
                    eps = 0;
                    break;
                }
            }

            // No size below the maximum was large enough, so the maximum is used and the timeout
            // stays at 8000.
            if ( eps != 0 )
            {
                await Protocol.SetPacketSizeAsync( Protocols.DI1120.Protocol.PacketSizeRange.Maximum, cancellationToken )
                    .ConfigureAwait( false );
            }
        }

        public string Manufacturer { get; protected set; }
        public string Model { get; protected set; }
        public string Serial { get; protected set; }

        public async Task QueryDeviceAsync()
        {
            await QueryDeviceAsync( CancellationToken.None ).ConfigureAwait( false );
        }

        /// <summary>
        /// Verifies the manufacturer and model replies, then stores serial and firmware revision. A
        /// mismatch throws NotSupportedException before Serial and FirmwareRevision change, so
        /// InitializeAsync queries again on its next call.
        /// </summary>
        public async Task QueryDeviceAsync( CancellationToken cancellationToken )
        {
            cancellationToken.ThrowIfCancellationRequested();

            if ( Protocol == null )
            {
                throw new MemberAccessException( "Missing Protocol." );
            }

            if ( IsAcquiring )
            {
                throw new InvalidOperationException( "Invalid device state." );
            }

            var manufacturer = await Protocol.QueryDeviceManufacturerAsync( cancellationToken ).ConfigureAwait( false );

            if ( manufacturer != "PRIBERO" )
            {
                throw new NotSupportedException( "Unsupported device." );
            }

            var model = await Protocol.QueryDeviceNameAsync( cancellationToken ).ConfigureAwait( false );

            if ( model != "1120" )
            {
                throw new NotSupportedException( "Unsupported device." );
            }

            // Keeps the first 8 characters; Substring throws ArgumentOutOfRangeException when the
            // reply is shorter than that.
            var serial = ( await Protocol.QuerySerialAsync( cancellationToken ).ConfigureAwait( false ) ).Substring( 0, 8 );
            Serial = serial;

            var firmwareRevision = await Protocol.QueryFirmwareRevisionAsync( cancellationToken ).ConfigureAwait( false );
            FirmwareRevision = firmwareRevision;
        }

        public IReadOnlyIndexerProperty<double> SupportedBaseClocks { get; protected set; }

        /// <summary>
        /// Only one base clock is listed, so index 0 is the device clock.
        /// </summary>
        public double BaseClock => SupportedBaseClocks[0];

        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedClockDivisorsRange { get; protected set; }

        public IndexerProperty<double> ClockDivisors { get; protected set; }

        public async Task AcquisitionStartAsync()
        {
            // The parameterless and token-only overloads always initialize first.
            await AcquisitionStartAsync( true, CancellationToken.None ).ConfigureAwait( false );
        }

        public async Task AcquisitionStartAsync( CancellationToken cancellationToken )
        {
            cancellationToken.ThrowIfCancellationRequested();
            await AcquisitionStartAsync( true, cancellationToken ).ConfigureAwait( false );
        }

        public async Task AcquisitionStartAsync( bool initialize )
        {
            await AcquisitionStartAsync( initialize, CancellationToken.None ).ConfigureAwait( false );
        }

        /// <summary>
        /// With initialize false, the lists and scan table from the last InitializeAsync are used;
        /// if none has run, mChannelsIn is empty and the call throws. A running acquisition makes
        /// the call return without error.
        /// </summary>
        public async Task AcquisitionStartAsync( bool initialize, CancellationToken cancellationToken )
        {
            cancellationToken.ThrowIfCancellationRequested();

            if ( Protocol == null )
            {
                throw new MemberAccessException( "Missing Protocol." );
            }

            if ( IsAcquiring )
            {
                return;
            }

            if ( initialize )
            {
                await InitializeAsync( cancellationToken ).ConfigureAwait( false );
            }
            if ( mChannelsIn.Count == 0 )
            {
                throw new InvalidOperationException( "No input channels." );
            }

            if ( UseExternalClock )
            {
                await Protocol.AcquisitionStartAsync( AcquisitionStartMode2.External, cancellationToken )
                    .ConfigureAwait( false );
            }
            else
            {
                await Protocol.AcquisitionStartAsync( AcquisitionStartMode2.Normal, cancellationToken ).ConfigureAwait( false );
            }
        }

        public async Task AcquisitionStopAsync()
        {
            await AcquisitionStopAsync( CancellationToken.None ).ConfigureAwait( false );
        }

        public async Task AcquisitionStopAsync( CancellationToken cancellationToken )
        {
            cancellationToken.ThrowIfCancellationRequested();

            if ( Protocol == null )
            {
                throw new MemberAccessException( "Missing Protocol." );
            }

            await Protocol.AcquisitionStopAsync( cancellationToken ).ConfigureAwait( false );
        }

        /// <summary>
        /// Reports the protocol's state; throws MemberAccessException once Dispose has cleared
        /// Protocol.
        /// </summary>
        public bool IsAcquiring
        {
            get
            {
                if ( Protocol == null )
                {
                    throw new MemberAccessException( "Missing Protocol." );
                }

                return Protocol.IsAcquiring;
            }
        }

        public async Task ReadDataAsync()
        {
            await ReadDataAsync( CancellationToken.None ).ConfigureAwait( false );
        }

        /// <summary>
        /// Reads one batch of interleaved scans and appends each input's converted sample to its
        /// DataIn. The request is the number of whole scans that fit the buffer (e.g. 512 elements
        /// with 3 slots allow 170 scans), and the returned value is treated as a count of scans.
        /// </summary>
        public async Task ReadDataAsync( CancellationToken cancellationToken )
        {
            cancellationToken.ThrowIfCancellationRequested();

            if ( Protocol == null )
            {
                throw new MemberAccessException( "Missing Protocol." );
            }

            if ( !IsAcquiring )
            {
                throw new InvalidOperationException( "Invalid device state." );
            }

            if ( mChannelsIn.Count == 0 )
            {
                throw new InvalidOperationException( "No input channels to read." );
            }

            var read = await Protocol.ReadDataAsync( _ReadDataBuffer, 0, _ReadDataBuffer.Length / _CachedChannelsInScan,
                cancellationToken ).ConfigureAwait( false );

            // scan advances one whole scan at a time, and each input takes the element at its slot
            // offset. With offsets [0, 1, 2, 1], 3 slots and 2 scans read, the elements used are
            // 0, 1, 2, 1, then 3, 4, 5, 4.
            int scan = 0, top = read * _CachedChannelsInScan;
            while ( scan < top )
            {
                for ( int ix = 0; ix < mChannelsIn.Count; ++ix )
                {
                    ChannelIn channelIn = mChannelsIn[ix];
                    channelIn.DataIn.Add( channelIn.ConvertFromRawData( _ReadDataBuffer[scan + _ScanListOffsets[ix]] ) );
                }

                scan += _CachedChannelsInScan;
            }
        }

        public IReadOnlyIndexerProperty<Type> SupportedSingleScanInChannelTypes { get; protected set; }

        /// <summary>
        /// Defaults to initializing only when no acquisition runs; while one runs, the call reaches
        /// the IsAcquiring check and throws.
        /// </summary>
        public async Task SingleScanInAsync()
        {
            await SingleScanInAsync( !IsAcquiring, CancellationToken.None ).ConfigureAwait( false );
        }

        public async Task SingleScanInAsync( CancellationToken cancellationToken )
        {
            cancellationToken.ThrowIfCancellationRequested();
            await SingleScanInAsync( !IsAcquiring, cancellationToken ).ConfigureAwait( false );
        }

        public async Task SingleScanInAsync( bool initialize )
        {
            await SingleScanInAsync( initialize, CancellationToken.None ).ConfigureAwait( false );
        }

        /// <summary>
        /// Reads all digital line states once and appends 1.0 or 0.0 to each input's DataIn. Every
        /// enabled input must be a DigitalIn; otherwise the call throws before querying the unit.
        /// </summary>
        public async Task SingleScanInAsync( bool initialize, CancellationToken cancellationToken )
        {
            cancellationToken.ThrowIfCancellationRequested();

            if ( Protocol == null )
            {
                throw new MemberAccessException( "Missing Protocol." );
            }

            if ( IsAcquiring )
            {
                throw new InvalidOperationException( "Invalid device state." );
            }

            if ( initialize )
            {
                await InitializeAsync( cancellationToken ).ConfigureAwait( false );
            }
            if ( mChannelsIn.Count == 0 )
            {
                throw new InvalidOperationException( "No input channels." );
            }

            for ( int ix = 0; ix < mChannelsIn.Count; ++ix )
            {
                if ( !SupportedSingleScanInChannelTypes.Contains( mChannelsIn[ix].GetType() ) )
                {
                    throw new InvalidOperationException( "Unsupported input channel type." );
                }
            }

            bool[] states = await Protocol.QueryDioValuesAsync( cancellationToken ).ConfigureAwait( false );

            for ( int ix = 0; ix < mChannelsIn.Count; ++ix )
            {
                // states is indexed by digital line number.
                mChannelsIn[ix].DataIn.Add( states[mChannelsIn[ix].Number] ? 1.0 : 0.0 );
            }
        }

        public IReadOnlyIndexerProperty<Type> SupportedSingleScanOutChannelTypes { get; protected set; }

        public async Task SingleScanOutAsync()
        {
            await SingleScanOutAsync( !IsAcquiring, CancellationToken.None ).ConfigureAwait( false );
        }

        public async Task SingleScanOutAsync( CancellationToken cancellationToken )
        {
            cancellationToken.ThrowIfCancellationRequested();
            await SingleScanOutAsync( !IsAcquiring, cancellationToken ).ConfigureAwait( false );
        }

        public async Task SingleScanOutAsync( bool initialize )
        {
            await SingleScanOutAsync( initialize, CancellationToken.None ).ConfigureAwait( false );
        }

        /// <summary>
        /// Unlike SingleScanInAsync, this runs during acquisition: initialization is skipped while
        /// acquiring rather than refused.
        /// </summary>
        public async Task SingleScanOutAsync( bool initialize, CancellationToken cancellationToken )
        {
            cancellationToken.ThrowIfCancellationRequested();

            if ( Protocol == null )
            {
                throw new MemberAccessException( "Missing Protocol." );
            }

            if ( initialize && !IsAcquiring )
            {
                await InitializeAsync( cancellationToken ).ConfigureAwait( false );
            }
            if ( mChannelsOut.Count == 0 )
            {
                throw new InvalidOperationException( "No output channels." );
            }

            for ( int ifx = 0; ifx < mChannelsOut.Count; ++ifx )
            {
                if ( !SupportedSingleScanOutChannelTypes.Contains( mChannelsOut[ifx].GetType() ) )
                {
                    throw new InvalidOperationException( "Unsupported output channel type." );
                }
            }

            // Lines without an output channel are sent as false.
            var states = new bool[Protocols.DI1120.Protocol.DigitalChannelsRange.Maximum + 1];
            for ( int ix = 0; ix < states.Length; ++ix )
            {
                states[ix] = false;
            }

            foreach ( ChannelOut channelOut in mChannelsOut )
            {
                // Each output sends the first value queued in its DataOut, converted to byte; any
                // non-zero byte sets the line, so 1.0 sets it and 0.0 clears it.
                states[channelOut.Number] = ( (byte)channelOut.DataOut[0] != 0 );
            }

            await Protocol.SetDioOutputValuesAsync( states, cancellationToken ).ConfigureAwait( false );

            // The sent values are removed only after the write succeeds, so each call consumes one
            // value per output; if the write throws, the queues keep them.
            foreach ( ChannelOut channelOut in mChannelsOut )
            {
                channelOut.DataOut.RemoveAt( 0 );
            }
        }
        #endregion IDevice Interface

        #region IExternalClock Interface
        /// <summary>
        /// Read by InitializeAsync for the digital output 6 conflict and by AcquisitionStartAsync
        /// to choose the start mode.
        /// </summary>
        public bool UseExternalClock { get; set; }
        #endregion IExternalClock Interface

        #region IDynamicDevice Interface
        /// <summary>
        /// These explicit Dynamic members forward to the protected Dynamic* properties below.
        /// </summary>
        bool Dynamic.IDevice.SupportsIndependentChannelSampleRates => DynamicSupportsIndependentChannelSampleRates;

        IReadOnlyDictionary<Type, IReadOnlyRange<int>> Dynamic.IDevice.SupportedChannels => DynamicSupportedChannels;

        IReadOnlyIndexerProperty<double> Dynamic.IReadOnlyDeviceBaseClock.SupportedBaseClocks => DynamicSupportedBaseClocks;

        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Dynamic.IClockDivisors.SupportedClockDivisorsRange =>
            DynamicSupportedClockDivisorsRange;

        IReadOnlyIndexerProperty<Type> Dynamic.ISingleScanIn.SupportedSingleScanInChannelTypes =>
            DynamicSupportedSingleScanInChannelTypes;

        IReadOnlyIndexerProperty<Type> Dynamic.ISingleScanOut.SupportedSingleScanOutChannelTypes =>
            DynamicSupportedSingleScanOutChannelTypes;
        #endregion IDynamicDevice Interface

        #region IDispose Interface
        /// <summary>
        /// Dispose(true) releases the Protocol, and the finalizer is then suppressed.
        /// </summary>
        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// The finalizer passes false, so it does not touch the Protocol object.
        /// </summary>
        ~Device()
        {
            Dispose( false );
        }
        #endregion IDispose Interface

        /// <summary>
        /// Input and output views of Channels, rebuilt by each InitializeAsync; the order of
        /// mChannelsIn defines _ScanListOffsets.
        /// </summary>
        protected IList<ChannelIn> mChannelsIn;
        protected IList<ChannelOut> mChannelsOut;

        /// <summary>
        /// While this is null, InitializeAsync, QueryDeviceAsync, IsAcquiring and the acquisition
        /// and single-scan methods throw MemberAccessException.
        /// </summary>
        public Protocols.DI1120.Protocol Protocol { get; set; }
        /// <summary>
        /// 0 means not yet queried, and InitializeAsync uses that to decide whether to call
        /// QueryDeviceAsync.
        /// </summary>
        public int FirmwareRevision { get; protected set; }

        /// <summary>
        /// Counts scan slots from Channels with the same rule as InitializeAsync (all digital
        /// inputs count once) but without validation, so it works before initialization. The result
        /// is at least 1: no inputs give 1, and two analog plus three digital inputs give 3.
        /// </summary>
        public int CountScanChannelsIn()
        {
            int result = 0;
            bool hasDigital = false;

            for ( int ix = 0; ix < Channels.Count; ++ix )
            {
                if ( Channels[ix] is ChannelIn )
                {
                    if ( Channels[ix] is DigitalIn )
                    {
                        if ( hasDigital )
                        {
                            continue;
                        }

                        hasDigital = true;
                    }

                    ++result;
                }
            }

            if ( result == 0 )
            {
                result = 1;
            }

            return result;
        }

        /// <summary>
        /// Counts the AnalogVoltageIn entries in Channels and returns 1 when there are none.
        /// </summary>
        public int CountAnalogChannelsIn()
        {
            int result = 0;

            for ( int ix = 0; ix < Channels.Count; ++ix )
            {
                if ( Channels[ix] is AnalogVoltageIn )
                {
                    result++;
                }
            }

            if ( result == 0 )
            {
                result = 1;
            }

            return result;
        }

        #region IDynamicDevice Protected Properties
        protected bool DynamicSupportsIndependentChannelSampleRates => SupportsIndependentChannelSampleRates;

        protected IReadOnlyDictionary<Type, IReadOnlyRange<int>> DynamicSupportedChannels => SupportedChannels;

        protected IReadOnlyIndexerProperty<double> DynamicSupportedBaseClocks => SupportedBaseClocks;

        /// <summary>
        /// Raises the minimum divisor in proportion to the scan slot count and keeps the maximum;
        /// e.g. a minimum of 10 with 3 slots gives 30. The entry is replaced only when the minimum
        /// changes, so the same range object is returned until the input set changes.
        /// </summary>
        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedClockDivisorsRange
        {
            get
            {
                double minimum = SupportedClockDivisorsRange[0].Minimum * CountScanChannelsIn();
                if ( _DynamicSupportedClockDivisorsRange[0].Minimum != minimum )
                {
                    _DynamicSupportedClockDivisorsRange[0] =
                        new ReadOnlyRange<double>( minimum, SupportedClockDivisorsRange[0].Maximum );
                }

                return _DynamicSupportedClockDivisorsRange;
            }
        }

        protected IReadOnlyIndexerProperty<Type> DynamicSupportedSingleScanInChannelTypes =>
            SupportedSingleScanInChannelTypes;

        protected IReadOnlyIndexerProperty<Type> DynamicSupportedSingleScanOutChannelTypes =>
            SupportedSingleScanOutChannelTypes;
        #endregion IDynamicDevice Protrected Properties

        /// <summary>
        /// The _disposed flag turns repeated calls into no-ops; with disposing true, the Protocol
        /// is disposed and cleared.
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            if ( _disposed )
            {
                return;
            }

            if ( disposing && Protocol != null )
            {
                Protocol.Dispose();
                Protocol = null;
            }

            _disposed = true;
        }

        /// <summary>
        /// Backing list for DynamicSupportedClockDivisorsRange, copied from
        /// SupportedClockDivisorsRange in the constructor.
        /// </summary>
        private IndexerProperty<IReadOnlyRange<double>> _DynamicSupportedClockDivisorsRange;
    }
}
