using Pribero.Collections;
using Pribero.Devices.Dynamic;
using Pribero.Protocols;
using Pribero.Protocols.DI4108;
using Pribero.Protocols.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Pribero.Devices.DI4108
{
    /// <summary>
    /// Device class for the DI-4108. The Dynamic interface members are implemented explicitly
    /// further down, and some of them return values that depend on the current channel list.
    /// </summary>
    public class Device : IConnection, IReadOnlyDeviceBaseClock, IDevice, IClockDivisors, IStreamingAcquisition, ISingleScanIn, ISingleScanOut, IExternalClock, Dynamic.IReadOnlyDeviceBaseClock, Dynamic.IDevice, Dynamic.IClockDivisors, Dynamic.ISingleScanIn, Dynamic.ISingleScanOut, System.IDisposable
    {
        /// <summary>
        /// Filled from Channels by InitializeAsync, in the same order. The acquisition and
        /// single-scan methods read only these lists.
        /// </summary>
        protected IList<ChannelIn> mChannelsIn;
        protected IList<ChannelOut> mChannelsOut;
        /// <summary>
        /// Words per scan, set by InitializeAsync.
        /// </summary>
        private int _CachedChannelsInScan;
        /// <summary>
        /// Word offset of each input within a scan, indexed like mChannelsIn.
        /// </summary>
        private int[] _ScanListOffsets;
        private short[] _ReadDataBuffer;
        private bool _disposed;
        #region Public

        protected Device()
        {
            // This device has exactly one base clock, taken from the protocol.
            SupportedBaseClocks = new ReadOnlyIndexerProperty<double>(new List<double> { Protocol.BaseClock });
            {
                Manufacturer = "Pribero Instruments, Inc.";
                Model = "DI-4108";
                Serial = "";
            }
            Channels = new List<IChannel>();
            mChannelsIn = new List<ChannelIn>();
            mChannelsOut = new List<ChannelOut>();
            // Analog channel numbers are exposed one higher than the protocol range.
            // InitializeAsync subtracts 1 again before sending them. Digital, frequency and
            // counter numbers are passed through unchanged.
            SupportedChannels = new Dictionary<Type, IReadOnlyRange<int>>
            {
                {typeof(AnalogVoltageIn), new ReadOnlyRange<int>(Protocol.AnalogChannelsRange.Minimum + 1, Protocol.AnalogChannelsRange.Maximum + 1)},
                {typeof(DigitalIn), new ReadOnlyRange<int>(Protocol.DigitalChannelsRange)},
                {typeof(DigitalOut), new ReadOnlyRange<int>(Protocol.DigitalChannelsRange)},
                {typeof(FrequencyIn), new ReadOnlyRange<int>(Protocol.RateChannelsRange)},
                {typeof(CounterIn), new ReadOnlyRange<int>(Protocol.CounterChannelsRange)},
            };
            SupportedClockDivisorsRange = new ReadOnlyIndexerProperty<IReadOnlyRange<double>>(new List<IReadOnlyRange<double>>
            {
                new ReadOnlyRange<double>(Protocol.ScanRateRange.Minimum, Protocol.ScanRateRange.Maximum)
            });
            // The default divisor is the top of the scan-rate range. The setter below keeps every
            // stored divisor a whole number.
            ClockDivisors = new IndexerProperty<double>(
                new List<double> { Protocol.ScanRateRange.Maximum },
                null,
                (source, index, value) =>
                {
                    // Rounds rather than truncates, so 2.5 becomes 3. InitializeAsync later casts
                    // the value to int for SetScanRateAsync, and this rounding keeps that cast
                    // from dropping a fraction.
                    source[index] = Math.Round(value, MidpointRounding.AwayFromZero);
                },
                null);
            SupportedSingleScanInChannelTypes = new ReadOnlyIndexerProperty<Type>(new List<Type> { typeof(DigitalIn) });
            SupportedSingleScanOutChannelTypes = new ReadOnlyIndexerProperty<Type>(new List<Type> { typeof(DigitalOut) });
            FirmwareRevision = 0;
            _CachedChannelsInScan = 0;
            // Starts as a copy of the static range and is rescaled on read by
            // DynamicSupportedClockDivisorsRange.
            _DynamicSupportedClockDivisorsRange = new IndexerProperty<IReadOnlyRange<double>>(new List<IReadOnlyRange<double>>(SupportedClockDivisorsRange));
        }

        /// <exception cref="ArgumentNullException">protocol cannot be null.</exception>
        public Device(Protocol protocol) : this()
        {
            // The serial is read from the connection when available. A NotSupportedException
            // leaves Serial as set by the parameterless constructor. QueryDeviceAsync later
            // overwrites it.
            Protocol = protocol ?? throw new ArgumentNullException("protocol");
            if (Protocol.Connection is IPassiveSerial)
            {
                try
                {
                    Serial = ((IPassiveSerial)Protocol.Connection).GetSerial();
                }
                catch (NotSupportedException) { }
            }
        }

        public bool IsConnected
        {
            get { return Protocol.Connection.IsConnected; }
        }

        /// <exception cref="ObjectDisposedException">The object has been disposed.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
        public async Task ConnectAsync()
        {
            await ConnectAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <exception cref="ObjectDisposedException">The object has been disposed.</exception>
        /// <exception cref="OperationCanceledException">The operation was canceled.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
        public async Task ConnectAsync(CancellationToken cancellationToken)
        {
            await Protocol.Connection.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <exception cref="ObjectDisposedException">The object has been disposed.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
        public async Task DisconnectAsync()
        {
            await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <exception cref="ObjectDisposedException">The object has been disposed.</exception>
        /// <exception cref="OperationCanceledException">The operation was canceled.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
        public async Task DisconnectAsync(CancellationToken cancellationToken)
        {
            await Protocol.Connection.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        }

        #region Pribero.Devices.Dynamic.IDevice

        /// <summary>
        /// All inputs run from one scan list at one rate.
        /// </summary>
        public bool SupportsIndependentChannelSampleRates
        {
            get { return false; }
        }

        /// <exception cref="ArgumentOutOfRangeException">Channel sample rate not within device sample rate range.</exception>
        public void SetSampleRateOnChannels(double sampleRate)
        {
            ClosestMatchSampleRate1.SetSampleRateOnInputChannels(this, sampleRate);
        }

        public IReadOnlyDictionary<Type, IReadOnlyRange<int>> SupportedChannels { get; protected set; }

        /// <exception cref="ArgumentNullException">type cannot be null.</exception>
        /// <exception cref="ArgumentException">type is not supported.</exception>
        /// <exception cref="ArgumentOutOfRangeException">channelNumber is out of range.</exception>
        /// <exception cref="InvalidOperationException">The device is acquiring.</exception>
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
            // The number must lie within the per-type range in SupportedChannels. For analog
            // channels that range is the one-based one.
            if (!SupportedChannels[type].ContainsValue(channelNumber))
            {
                throw new ArgumentOutOfRangeException("channelNumber");
            }
            // The channel list cannot change while streaming.
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            TypeInfo tiType = type.GetTypeInfo();
            IChannel retChannel = null;

            // Returns the existing channel with the same number and exact type instead of adding a
            // second one.
            for (int i = 0; i < Channels.Count; ++i)
            {
                retChannel = Channels[i];
                if (retChannel.Number == channelNumber && retChannel.GetType() == type)
                {
                    return retChannel;
                }
            }
            if (typeof(AnalogVoltageIn).GetTypeInfo().IsAssignableFrom(tiType))
            {
                retChannel = new AnalogVoltageIn(channelNumber);
            }
            else if (typeof(DigitalIn).GetTypeInfo().IsAssignableFrom(tiType))
            {
                retChannel = new DigitalIn(channelNumber);
                
            }
            else if (typeof(DigitalOut).GetTypeInfo().IsAssignableFrom(tiType))
            {
                retChannel = new DigitalOut(channelNumber);
            }
            else if (typeof(FrequencyIn).GetTypeInfo().IsAssignableFrom(tiType))
            {
                retChannel = new FrequencyIn(channelNumber);
            }
            else if (typeof(CounterIn).GetTypeInfo().IsAssignableFrom(tiType))
            {
                retChannel = new CounterIn(channelNumber);
            }
            else
            {
                throw new ArgumentOutOfRangeException("type");
            }
            // The new channel takes effect only at the next InitializeAsync.
            Channels.Add(retChannel);
            return retChannel;
        }
        public IList<IChannel> Channels { get; private set; }

        #endregion

        /// <exception cref="NotSupportedException">The device property ClockDivisors is out of range.</exception>
        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="InvalidOperationException">No channels are defined.</exception>
        /// <exception cref="InvalidOperationException">The device is acquiring.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
        public async Task InitializeAsync()
        {
            await InitializeAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <exception cref="NotSupportedException">The device property ClockDivisors is out of range.</exception>
        /// <exception cref="ObjectDisposedException">The object has been disposed.</exception>
        /// <exception cref="InvalidOperationException">No channels are defined.</exception>
        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="InvalidOperationException">The device is acquiring.</exception>
        /// <exception cref="OperationCanceledException">The operation was canceled.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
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

            // A zero revision means the identity and serial have not been read yet.
            if (FirmwareRevision == 0)
            {
                await QueryDeviceAsync(cancellationToken);
            }

            // The divisor is checked only after the device query and before any channel is sent,
            // so a bad divisor changes nothing on the device.
            if (!SupportedClockDivisorsRange[0].ContainsValue(ClockDivisors[0]))
            {
                throw new NotSupportedException("Invalid device clock divisor.");
            }

            // The input and output lists are rebuilt from Channels on every initialization. Until
            // then they can be stale or empty. A channel that is neither ChannelIn nor ChannelOut
            // aborts initialization.
            mChannelsIn.Clear();
            mChannelsOut.Clear();
            for (int i = 0; i < Channels.Count; ++i)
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
                    throw new NotSupportedException("Unsupported channel type.");
                }
            }

            // Validate
            bool hasDigital = false;
            bool hasRate = false;
            bool hasCounter = false;
            int aqmSamples = 1;
            // Counts the words in one scan, which sizes ReadDataAsync. Every digital input after
            // the first shares a single slot, so only the first digital input is counted.
            _CachedChannelsInScan = 0;
            if (mChannelsIn.Count > 0)
            {
                foreach (var iter in mChannelsIn)
                {
                    // Every input's sample count must be within its own supported range. Only the
                    // first channel's count is used below as the device-wide decimation factor.
                    if (!iter.AcquisitionMode.SupportedSamplesRange.ContainsValue(iter.AcquisitionMode.Samples))
                    {
                        throw new NotSupportedException("Invalid acquisition mode samples.");
                    }
                }
                // All inputs share one sample rate. The rate is taken from the first input,
                // checked against that input's supported range, and every other input must match
                // it exactly.
                double sampleRate = mChannelsIn[0].GetSampleRate(this);
                if(!((Dynamic.IReadOnlyChannelSampleRate)mChannelsIn[0]).GetSupportedSampleRateRange(this).ContainsValue(sampleRate))
                {
                    throw new NotSupportedException("Unsupported channel sample rate.");
                }
                aqmSamples = mChannelsIn[0].AcquisitionMode.Samples;
                for (int i = 0; i < mChannelsIn.Count; ++i)
                {
                    // Validate 1 sample rate per scan list
                    if (sampleRate != mChannelsIn[i].GetSampleRate(this))
                    {
                        throw new NotSupportedException("Independent sample rates not supported.");
                    }
                    // Validate duplicates
                    for (int j = i + 1; j < mChannelsIn.Count; ++j)
                    {
                        // A duplicate means the same number and the same exact type. Analog 1 and
                        // digital 1 can therefore coexist.
                        if (mChannelsIn[i].Number == mChannelsIn[j].Number && mChannelsIn[i].GetType() == mChannelsIn[j].GetType())
                        {
                            throw new NotSupportedException("Duplicate channels.");
                        }
                    }
                    // Validate by type
                    if (mChannelsIn[i] is FrequencyIn)
                    {
                        // Only the first frequency input has its averaging factor and range
                        // checked. hasRate stays true afterwards.
                        if (!hasRate)
                        {
                            FrequencyIn fi = (FrequencyIn)mChannelsIn[i];
                            // Frequency Channel Only
                            if (fi.AveragingFactor < fi.SupportedAveragingFactors[0] ||
                                fi.AveragingFactor > fi.SupportedAveragingFactors[fi.SupportedAveragingFactors.Count - 1])
                            {
                                throw new NotSupportedException("Invalid averaging factor.");
                            }
                            for (int j = 0, jCount = fi.SupportedFrequencyRanges.Count; j < jCount; ++j)
                            {
                                if (0 == fi.SupportedFrequencyRanges[j].CompareTo(fi.FrequencyRange))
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
                        bool valid = false;
                        AnalogVoltageIn ai = (AnalogVoltageIn)mChannelsIn[i];
                        for (int j = 0, jCount = ai.SupportedHardwareRanges.Count; j < jCount;++j )
                        {
                            if (0 == ai.SupportedHardwareRanges[j].CompareTo(ai.HardwareRange))
                            {
                                valid = true;
                                break;
                            }
                        }
                        if (!valid)
                        {
                            throw new NotSupportedException("Unsupported hardware range.");
                        }
                    }
                    else if (mChannelsIn[i] is DigitalIn)
                    {
                        // Later digital inputs skip the counter increment because they share the
                        // first one's scan slot.
                        if (hasDigital)
                        {
                            continue;
                        }
                        hasDigital = true;
                    }
                    _CachedChannelsInScan += 1;
                }
            }
            for (int i = 0; i < mChannelsOut.Count; ++i)
            {
                // Output channel 6 cannot be used while the external clock is selected. Output 2
                // is blocked while a frequency input is present, and output 3 while a counter
                // input is present. The non-short-circuit & gives the same result as && here.
                if ((mChannelsOut[i].Number == 6 && UseExternalClock) ||
                    ((mChannelsOut[i].Number == 2 & hasRate) || (mChannelsOut[i].Number == 3 & hasCounter)))
                {
                    throw new NotSupportedException("Channel input/output conflict.");
                }
                for (int j = i + 1; j < mChannelsOut.Count; ++j)
                {
                    if (mChannelsOut[i].Number == mChannelsOut[j].Number && mChannelsOut[i].GetType() == mChannelsOut[j].GetType())
                    {
                        throw new NotSupportedException("Duplicate channels.");
                    }
                }
            }

            // The flags are cleared because the loop below reuses them to mean "already appended
            // to the scan list".
            hasRate = false;
            hasCounter = false;
            hasDigital = false;

            // The buffer is allocated once, at the first initialization, with one short per two
            // bytes of the largest packet. It is never resized afterwards.
            if (_ReadDataBuffer == null)
            {
                _ReadDataBuffer = new short[Protocol.PacketSizeRange.Maximum / 2];
            }

            // Maps each entry of mChannelsIn to its word offset within one scan, in append order.
            // Example: inputs [AI1, DI0, AI2, DI1] give offsets 0, 1, 2, 1 and a 3-word scan,
            // because all digital inputs share one entry.
            _ScanListOffsets = new int[mChannelsIn.Count];
            // The scan list is rebuilt each time. Word order within a scan follows the order of
            // mChannelsIn.
            Protocol.ScanListReset();
            for (int i = 0, j = 0, dig = 0; i < mChannelsIn.Count; ++i)
            {
                if (mChannelsIn[i] is AnalogVoltageIn)
                {
                    // The hardware range is chosen by exact equality with HardwareRange.Maximum.
                    // Any maximum not listed here falls back to TEN.
                    AnalogRange4 a5 = AnalogRange4.Bipolar10000;
                    AnalogVoltageIn ai = (AnalogVoltageIn)mChannelsIn[i];
                    if (ai.HardwareRange.Maximum == 5)
                    {
                        a5 = AnalogRange4.Bipolar5000;
                    }
                    else if (ai.HardwareRange.Maximum == 2)
                    {
                        a5 = AnalogRange4.Bipolar2000;
                    }
                    else if (ai.HardwareRange.Maximum == 1)
                    {
                        a5 = AnalogRange4.Bipolar1000;
                    }
                    else if (ai.HardwareRange.Maximum == 0.5)
                    {
                        a5 = AnalogRange4.Bipolar500;
                    }
                    else if (ai.HardwareRange.Maximum == 0.2)
                    {
                        a5 = AnalogRange4.Bipolar200;
                    }
                    // Converts the one-based analog number back to the protocol's zero-based
                    // index.
                    Protocol.ScanListAppendChannel(ChannelType2.Analog, mChannelsIn[i].Number - 1, a5);
                    _ScanListOffsets[i] = j++;
                    // The filter is chosen by the acquisition mode's interface, and the first
                    // match wins. A mode matching none of these sends no filter command.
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
                    // Only the first digital input appends a DIGITAL entry. Later ones reuse its
                    // offset, kept in dig.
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
                    // Picks the smallest rate range whose top is at or above
                    // FrequencyRange.Maximum, so a maximum of 150 selects RATE_200_Hz. Anything
                    // above 50000 keeps the 50 kHz default.
                    RateRange1 r1 = RateRange1.Rate50000;
                    FrequencyIn fi = (FrequencyIn)mChannelsIn[i];
                    if (fi.FrequencyRange.Maximum <= 10)
                    {
                        r1 = RateRange1.Rate10;
                    }
                    else if (fi.FrequencyRange.Maximum <= 20)
                    {
                        r1 = RateRange1.Rate20;
                    }
                    else if (fi.FrequencyRange.Maximum <= 50)
                    {
                        r1 = RateRange1.Rate50;
                    }
                    else if (fi.FrequencyRange.Maximum <= 100)
                    {
                        r1 = RateRange1.Rate100;
                    }
                    else if (fi.FrequencyRange.Maximum <= 200)
                    {
                        r1 = RateRange1.Rate200;
                    }
                    else if (fi.FrequencyRange.Maximum <= 500)
                    {
                        r1 = RateRange1.Rate500;
                    }
                    else if (fi.FrequencyRange.Maximum <= 1000)
                    {
                        r1 = RateRange1.Rate1000;
                    }
                    else if (fi.FrequencyRange.Maximum <= 2000)
                    {
                        r1 = RateRange1.Rate2000;
                    }
                    else if (fi.FrequencyRange.Maximum <= 5000)
                    {
                        r1 = RateRange1.Rate5000;
                    }
                    else if (fi.FrequencyRange.Maximum <= 10000)
                    {
                        r1 = RateRange1.Rate10000;
                    }
                    else if (fi.FrequencyRange.Maximum <= 20000)
                    {
                        r1 = RateRange1.Rate20000;
                    }
                    else if (fi.FrequencyRange.Maximum <= 50000)
                    {
                        r1 = RateRange1.Rate50000;
                    }
                    Protocol.ScanListAppendChannel(ChannelType2.Rate, r1);
                    hasRate = true;
                    _ScanListOffsets[i] = j++;
                    // The frequency input must implement IMovingAverage, or this cast throws
                    // InvalidCastException. The averaging factor is sent as one device-wide
                    // setting.
                    await Protocol.SetRateChannelMovingAverageAsync(((IMovingAverage)mChannelsIn[i]).AveragingFactor, cancellationToken);
                }
                else if (!hasCounter && mChannelsIn[i] is CounterIn)
                {
                    // Only the first counter input is appended to the scan list.
                    Protocol.ScanListAppendChannel(ChannelType2.Counter);
                    hasCounter = true;
                    _ScanListOffsets[i] = j++;
                }
            }

            // Marks which DIO lines are outputs, indexed directly by channel number, which for
            // digital channels is not shifted like the analog numbers. Lines used as inputs stay
            // false.
            bool[] digitalStates = new bool[Protocol.DigitalChannelsRange.Maximum + 1];
            for (int i = 0; i < digitalStates.Length; ++i)
            {
                digitalStates[i] = false;
            }
            for (int i = 0; i < mChannelsOut.Count; ++i)
            {
                digitalStates[mChannelsOut[i].Number] = true;
            }

            // The scan list is sent only when there are inputs. DIO directions, scan rate and
            // decimation are always sent.
            if (mChannelsIn.Count > 0)
            {
                await Protocol.SendScanListAsync(cancellationToken).ConfigureAwait(false);
            }
            await Protocol.SetDioStatesAsync(digitalStates, cancellationToken).ConfigureAwait(false);
            // The cast does not lose a fraction because the ClockDivisors setter rounds.
            await Protocol.SetScanRateAsync((int)ClockDivisors[0], cancellationToken).ConfigureAwait(false);
            // The decimation factor is the first input's sample count, or 1 when there are no
            // inputs.
            await Protocol.SetDecimationFactorAsync(aqmSamples, cancellationToken).ConfigureAwait(false);
            // Default read timeout in milliseconds. It can only be raised below.
            Protocol.Connection.ReadTimeout = 8000;
            // "2" factor is slow/fast
            // "10" factor empirical "0.8" seconds
            double p = BaseClock / ClockDivisors[0] / aqmSamples / 10 * 2;
            // Packet sizes are tried from the minimum upward, doubling each time, and the first
            // size i with p < 2i is taken. With p = 200 and a minimum of 16, the sizes 16, 32 and
            // 64 fail and 128 is chosen. The maximum is never tried inside the loop.
            for (int i = Protocol.PacketSizeRange.Minimum; i < Protocol.PacketSizeRange.Maximum; i = i * 2)
            {
                if (p < i * 2)
                {
                    await Protocol.SetPacketSizeAsync(i, cancellationToken).ConfigureAwait(false);
                    //switching the packet size incurs the cost of the above calculation, which is less for a smaller packet size.
                    p = i / (BaseClock / ClockDivisors[0] * 2) * 8 * 1000;
                    if (p > 8000)
                    {
                        Protocol.Connection.ReadTimeout = (int)p;
                    }
                    // Setting p to zero marks that a size was sent, so the maximum-size fallback
                    // below is skipped.
                    p = 0;
                    break;
                }
            }
            // Reached only when no size below the maximum satisfied p < 2i. That fallback keeps
            // the 8000 ms timeout.
            if (p != 0)
            {
                await Protocol.SetPacketSizeAsync(Protocol.PacketSizeRange.Maximum, cancellationToken).ConfigureAwait(false);
            }
        }

        public string Manufacturer { get; protected set; }
        public string Model { get; protected set; }
        public string Serial { get; protected set; }

        /// <exception cref="ArgumentOutOfRangeException">The return length is unsupported.</exception>
        /// <exception cref="ArgumentOutOfRangeException">The return value is out of range.</exception>
        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="InvalidOperationException">The device is acquiring.</exception>
        public async Task QueryDeviceAsync()
        {
            await QueryDeviceAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <exception cref="ArgumentOutOfRangeException">The return length is unsupported.</exception>
        /// <exception cref="ArgumentOutOfRangeException">The return value is out of range.</exception>
        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="InvalidOperationException">The device is acquiring.</exception>
        /// <exception cref="ObjectDisposedException">The object has been disposed.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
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

            string temp = await Protocol.QueryDeviceManufacturerAsync(cancellationToken).ConfigureAwait(false);
            // The identity checks are exact, case-sensitive string comparisons. When one fails,
            // Serial and FirmwareRevision are left untouched, so the next InitializeAsync queries
            // the device again.
            if (temp != "PRIBERO")
            {
                throw new NotSupportedException("Unsupported device.");
            }
            temp = await Protocol.QueryDeviceNameAsync(cancellationToken).ConfigureAwait(false);
            if (temp != "4108")
            {
                throw new NotSupportedException("Unsupported device.");
            }
            // Only the first 8 characters are kept. A reply shorter than 8 characters makes
            // Substring throw ArgumentOutOfRangeException.
            temp = (await Protocol.QuerySerialAsync(cancellationToken).ConfigureAwait(false)).Substring(0, 8); // Hardware returns more
            Serial = temp;
            int ui2 = await Protocol.QueryFirmwareRevisionAsync(cancellationToken).ConfigureAwait(false);
            // A nonzero FirmwareRevision is what lets InitializeAsync skip this query. A device
            // reporting 0 is queried on every initialization.
            FirmwareRevision = ui2;
        }

        #region Pribero.Devices.Dynamic.IReadOnlyDeviceBaseClock

        public IReadOnlyIndexerProperty<double> SupportedBaseClocks { get; protected set; }

        public double BaseClock
        {
            get { return SupportedBaseClocks[0]; }
        }

        #endregion

        #region Pribero.Devices.Dynamic.IClockDivisors

        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedClockDivisorsRange { get; protected set; }

        // multiplied by supported entities, e.g. analog channels
        public IndexerProperty<double> ClockDivisors { get; protected set; }

        #endregion

        #region Pribero.Devices.Dynamic.IStreamingAcquisition

        /// <exception cref="NotSupportedException">The device property ClockDivisors is out of range.</exception>
        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="InvalidOperationException">No input channels are defined.</exception>
        public async Task AcquisitionStartAsync()
        {
            await AcquisitionStartAsync(true, CancellationToken.None).ConfigureAwait(false);
        }

        /// <exception cref="NotSupportedException">The device property ClockDivisors is out of range.</exception>
        /// <exception cref="ObjectDisposedException">The object has been disposed.</exception>
        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="InvalidOperationException">No input channels are defined.</exception>
        /// <exception cref="OperationCanceledException">The operation was canceled.</exception>
        public async Task AcquisitionStartAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await AcquisitionStartAsync(true, cancellationToken).ConfigureAwait(false);
        }

        /// <exception cref="NotSupportedException">The device property ClockDivisors is out of range.</exception>
        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="InvalidOperationException">No input channels are defined.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
        public async Task AcquisitionStartAsync(bool initialize)
        {
            await AcquisitionStartAsync(initialize, CancellationToken.None).ConfigureAwait(false);
        }

        /// <exception cref="NotSupportedException">The device property ClockDivisors is out of range.</exception>
        /// <exception cref="ObjectDisposedException">The object has been disposed.</exception>
        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="InvalidOperationException">No input channels are defined.</exception>
        /// <exception cref="OperationCanceledException">The operation was canceled.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
        public async Task AcquisitionStartAsync(bool initialize, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (Protocol == null)
            {
                throw new MemberAccessException("Missing Protocol.");
            }

            // A second start while acquiring returns without reinitializing or touching the
            // device.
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
            // External pacing uses the external single-rate start mode. InitializeAsync reserves
            // DIO 6 whenever this is set.
            if (UseExternalClock)
            {
                await Protocol.AcquisitionStartAsync(AcquisitionStartMode2.External, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await Protocol.AcquisitionStartAsync(AcquisitionStartMode2.Normal, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <exception cref="ObjectDisposedException">The object has been disposed.</exception>
        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
        public async Task AcquisitionStopAsync()
        {
            await AcquisitionStopAsync(CancellationToken.None).ConfigureAwait(false);

        }

        /// <exception cref="ObjectDisposedException">The object has been disposed.</exception>
        /// <exception cref="OperationCanceledException">The operation was canceled.</exception>
        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
        public async Task AcquisitionStopAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (Protocol == null)
            {
                throw new MemberAccessException("Missing Protocol.");
            }
            await Protocol.AcquisitionStopAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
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

        /// <exception cref="ObjectDisposedException">The object has been disposed.</exception>
        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="InvalidOperationException">The device is not acquiring.</exception>
        /// <exception cref="InvalidOperationException">No input channels are defined.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
        public async Task ReadDataAsync()
        {
            await ReadDataAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <exception cref="ObjectDisposedException">The object has been disposed.</exception>
        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="OperationCanceledException">The operation was canceled.</exception>
        /// <exception cref="InvalidOperationException">The device is not acquiring.</exception>
        /// <exception cref="InvalidOperationException">No input channels are defined.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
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

            // The count asked for is the number of whole scans that fit in the buffer, for example
            // 1024 / 3 = 341 when a scan has 3 words. The returned count is treated as scans of
            // _CachedChannelsInScan words each. _CachedChannelsInScan is at least 1 after
            // InitializeAsync has run with input channels.
            int packets = await Protocol.ReadDataAsync(
                _ReadDataBuffer,
                0,
                _ReadDataBuffer.Length / _CachedChannelsInScan,
                cancellationToken).ConfigureAwait(false);

            // Each scan starts at i, and a channel's word is found at i plus its scan-list offset.
            // All digital inputs are handed the same shared word, and each channel's
            // ConvertFromRawData produces its own value from it.
            for (int i = 0, iCount = packets * _CachedChannelsInScan; i < iCount; i += _CachedChannelsInScan)
            {
                for (int j = 0; j < mChannelsIn.Count; ++j)
                {
                    var ich = mChannelsIn[j];
                    ich.DataIn.Add(ich.ConvertFromRawData(_ReadDataBuffer[i + _ScanListOffsets[j]]));
                }
            }
        }
        #endregion

        #region Pribero.Devices.Dynamic.ISingleScanIn

        public IReadOnlyIndexerProperty<Type> SupportedSingleScanInChannelTypes { get; protected set; }

        /// <exception cref="NotSupportedException">The device property ClockDivisors is out of range.</exception>
        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="InvalidOperationException">No input channels are defined.</exception>
        /// <exception cref="InvalidOperationException">The device is acquiring.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
        public async Task SingleScanInAsync()
        {
            // Initialization is requested only when not acquiring. The overload still throws if
            // the device is acquiring.
            await SingleScanInAsync(!IsAcquiring, CancellationToken.None).ConfigureAwait(false);
        }

        /// <exception cref="NotSupportedException">The device property ClockDivisors is out of range.</exception>
        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="InvalidOperationException">No input channels are defined.</exception>
        /// <exception cref="InvalidOperationException">The device is acquiring.</exception>
        /// <exception cref="ObjectDisposedException">The object has been disposed.</exception>
        /// <exception cref="OperationCanceledException">The operation was canceled.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
        public async Task SingleScanInAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await SingleScanInAsync(!IsAcquiring, cancellationToken).ConfigureAwait(false);
        }

        /// <exception cref="NotSupportedException">The device property ClockDivisors is out of range.</exception>
        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="InvalidOperationException">No input channels are defined.</exception>
        /// <exception cref="InvalidOperationException">The device is acquiring.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
        public async Task SingleScanInAsync(bool initialize)
        {
            await SingleScanInAsync(initialize, CancellationToken.None).ConfigureAwait(false);
        }

        /// <exception cref="NotSupportedException">The device property ClockDivisors is out of range.</exception>
        /// <exception cref="ObjectDisposedException">The object has been disposed.</exception>
        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="InvalidOperationException">No input channels are defined.</exception>
        /// <exception cref="InvalidOperationException">The device is acquiring.</exception>
        /// <exception cref="OperationCanceledException">The operation was canceled.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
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
            // Only the listed types pass this check, compared by exact runtime type, so derived
            // types are rejected.
            for (int i = 0; i < mChannelsIn.Count; ++i)
            {
                if (!SupportedSingleScanInChannelTypes.Contains(mChannelsIn[i].GetType()))
                {
                    throw new InvalidOperationException("Unsupported input channel type.");
                }
            }

            bool[] dioValues = await Protocol.QueryDioValuesAsync(cancellationToken).ConfigureAwait(false);
            for (int i = 0; i < mChannelsIn.Count; ++i)
            {
                // Each digital input gets 1 or 0 from the DIO value at its channel number.
                mChannelsIn[i].DataIn.Add(dioValues[mChannelsIn[i].Number] ? 1 : 0);
            }
        }
        #endregion

        #region Pribero.Devices.Dynamic.ISingleScanOut

        public IReadOnlyIndexerProperty<Type> SupportedSingleScanOutChannelTypes { get; protected set; }

        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="InvalidOperationException">No output channels are defined.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
        public async Task SingleScanOutAsync()
        {
            await SingleScanOutAsync(!IsAcquiring, CancellationToken.None).ConfigureAwait(false);
        }

        /// <exception cref="ObjectDisposedException">The object has been disposed.</exception>
        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="InvalidOperationException">No output channels are defined.</exception>
        /// <exception cref="OperationCanceledException">The operation was canceled.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
        public async Task SingleScanOutAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await SingleScanOutAsync(!IsAcquiring, cancellationToken).ConfigureAwait(false);
        }

        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="InvalidOperationException">No output channels are defined.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
        public async Task SingleScanOutAsync(bool initialize)
        {
            await SingleScanOutAsync(initialize, CancellationToken.None).ConfigureAwait(false);
        }

        /// <exception cref="ObjectDisposedException">The object has been disposed.</exception>
        /// <exception cref="MemberAccessException">Protocol is not set.</exception>
        /// <exception cref="InvalidOperationException">No output channels are defined.</exception>
        /// <exception cref="OperationCanceledException">The operation was canceled.</exception>
        /// <exception cref="TimeoutException">Communication with the device has timed out.</exception>
        /// <exception cref="CommunicationsException">An unexpected communications error occurred.</exception>
        public async Task SingleScanOutAsync(bool initialize, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (Protocol == null)
            {
                throw new MemberAccessException("Missing Protocol.");
            }
            // Initialization is skipped while acquiring. This overload does not reject an
            // acquiring device, so outputs can be written during streaming.
            if (initialize && !IsAcquiring)
            {
                await InitializeAsync(cancellationToken).ConfigureAwait(false);
            }
            if (mChannelsOut.Count == 0)
            {
                throw new InvalidOperationException("No output channels.");
            }

            for (int i = 0; i < mChannelsOut.Count; ++i)
            {
                if (!SupportedSingleScanOutChannelTypes.Contains(mChannelsOut[i].GetType()))
                {
                    throw new InvalidOperationException("Unsupported output channel type.");
                }
            }

            // Lines that are not outputs are sent as false.
            bool[] dioValues = new bool[Protocol.DigitalChannelsRange.Maximum + 1];
            for (int i = 0; i < dioValues.Length; ++i)
            {
                dioValues[i] = false;
            }
            foreach (var ch in mChannelsOut)
            {
                // Only the first queued value of each output is written, and it is high when
                // nonzero after conversion to byte. Every output channel needs at least one queued
                // value.
                dioValues[ch.Number] = (byte)ch.DataOut[0] != 0;
            }
            await Protocol.SetDioOutputValuesAsync(dioValues, cancellationToken).ConfigureAwait(false);
            // Values are dequeued only after the write call has completed. A failed write leaves
            // them queued.
            foreach (var ch in mChannelsOut)
            {
                ch.DataOut.RemoveAt(0);
            }
        }
        #endregion

        /// <summary>
        /// The alternative is internal clock pacing.
        /// </summary>
        public bool UseExternalClock { get; set; }
        #endregion

        // Pribero.Devices.Dynamic.IDevice
        bool Dynamic.IDevice.SupportsIndependentChannelSampleRates
        {
            get { return DynamicSupportsIndependentChannelSampleRates; }
        }
        IReadOnlyDictionary<Type, IReadOnlyRange<int>> Dynamic.IDevice.SupportedChannels
        {
            get { return DynamicSupportedChannels; }
        }

        // Pribero.Devices.Dynamic.IReadOnlyDeviceBaseClock
        IReadOnlyIndexerProperty<double> Dynamic.IReadOnlyDeviceBaseClock.SupportedBaseClocks
        {
            get { return DynamicSupportedBaseClocks; }
        }

        // Pribero.Devices.Dynamic.IClockDivisors
        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Dynamic.IClockDivisors.SupportedClockDivisorsRange
        {
            get { return DynamicSupportedClockDivisorsRange; }
        }

        // Pribero.Devices.Dynamic.ISingleScanIn
        IReadOnlyIndexerProperty<Type> Dynamic.ISingleScanIn.SupportedSingleScanInChannelTypes
        {
            get { return DynamicSupportedSingleScanInChannelTypes; }
        }

        // Pribero.Devices.Dynamic.ISingleScanOut
        IReadOnlyIndexerProperty<Type> Dynamic.ISingleScanOut.SupportedSingleScanOutChannelTypes
        {
            get { return DynamicSupportedSingleScanOutChannelTypes; }
        }

        #region IDisposable

        /// <exception cref="ObjectDisposedException">The object has been disposed.</exception>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~Device()
        {
            Dispose(false);
        }

        /// <summary>
        /// Property to access the Protocol communications engine.
        /// </summary>
        public Protocol Protocol { get; set; }
        public int FirmwareRevision { get; protected set; }

        /// <summary>
        /// Counts input channels from Channels, not mChannelsIn, so it reflects channels not yet
        /// initialized. All digital inputs count as one. The result is never below 1.
        /// </summary>
        public int CountScanChannelsIn()
        {
            int retValue = 0;
            bool foundDigital = false;

            for (int i = 0; i < Channels.Count; ++i)
            {
                if (Channels[i] is ChannelIn)
                {
                    if (Channels[i] is DigitalIn)
                    {
                        if (foundDigital)
                        {
                            continue;
                        }
                        foundDigital = true;
                    }
                    retValue += 1;
                }
            }
            if (retValue == 0)
            {
                retValue = 1;
            }
            return retValue;
        }
        /// <summary>
        /// Counts analog inputs in Channels. The result is never below 1, so it can be used as a
        /// multiplier.
        /// </summary>
        public int CountAnalogChannelsIn()
        {
            int retValue = 0;

            for (int i = 0; i < Channels.Count; ++i)
            {
                if (Channels[i] is AnalogVoltageIn)
                {
                    retValue += 1;
                }
            }
            return retValue == 0 ? 1 : retValue;
        }

        private IndexerProperty<IReadOnlyRange<double>> _DynamicSupportedClockDivisorsRange;
        protected bool DynamicSupportsIndependentChannelSampleRates
        {
            get { return SupportsIndependentChannelSampleRates; }
        }
        protected IReadOnlyDictionary<Type, IReadOnlyRange<int>> DynamicSupportedChannels
        {
            get { return SupportedChannels; }
        }
        protected IReadOnlyIndexerProperty<double> DynamicSupportedBaseClocks
        {
            get { return SupportedBaseClocks; }
        }
        /// <summary>
        /// The lowest allowed divisor is scaled by the number of analog inputs, for example a
        /// minimum of 100 with 4 analog channels gives 400. The range object is replaced only when
        /// that minimum changes. InitializeAsync itself checks against the unscaled
        /// SupportedClockDivisorsRange.
        /// </summary>
        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedClockDivisorsRange
        {
            get
            {
                int ch = CountAnalogChannelsIn();
                double min = ch == 1 ? SupportedClockDivisorsRange[0].Minimum : SupportedClockDivisorsRange[0].Minimum * ch;
                if (_DynamicSupportedClockDivisorsRange[0].Minimum != min)
                {
                    _DynamicSupportedClockDivisorsRange[0] = new ReadOnlyRange<double>(min, SupportedClockDivisorsRange[0].Maximum);
                }
                return _DynamicSupportedClockDivisorsRange;
            }
        }
        protected IReadOnlyIndexerProperty<Type> DynamicSupportedSingleScanInChannelTypes
        {
            get { return SupportedSingleScanInChannelTypes; }
        }
        protected IReadOnlyIndexerProperty<Type> DynamicSupportedSingleScanOutChannelTypes
        {
            get { return SupportedSingleScanOutChannelTypes; }
        }
        #endregion

        /// <summary>
        /// Protocol is disposed only from Dispose, not from the finalizer. Afterwards Protocol is
        /// null, so members that check it throw MemberAccessException.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Makes repeated Dispose calls do nothing.
            if (_disposed)
            {
                return;
            }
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
    }
}
