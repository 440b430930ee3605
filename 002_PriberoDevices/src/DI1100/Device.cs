/*
 * Drives a streaming data-acquisition instrument through a Protocol. Callers create channels with
 * ChannelFactory and set ClockDivisors[0]; InitializeAsync then checks that setup, turns the
 * analog channels into a scan list and sends the scan list, scan rate and packet size. The same
 * call fills _CachedChannelsInScan, _ScanListOffsets and _ReadDataBuffer. ReadDataAsync needs that
 * state to unpack the raw words into each channel's DataIn, so initialization must come before
 * reading, and Channels must not change between them. The Dynamic interface views report a clock
 * divisor range whose lower bound rises with the number of analog channels. Dispose releases the
 * Protocol, and members that check it then throw MemberAccessException.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Threading;
using Pribero.Devices;
using Pribero.Protocols.DI1100;
using Pribero.Protocols.Enums;
using Pribero.Collections;

using ReadOnlyRangeDouble = Pribero.Collections.ReadOnlyRange<double>;
using ReadOnlyRangeInt = Pribero.Collections.ReadOnlyRange<int>;
using ReadOnlyIndexerPropertyRangeDouble = Pribero.Collections.ReadOnlyIndexerProperty<Pribero.Collections.IReadOnlyRange<double>>;
using IndexerPropertyDouble = Pribero.Collections.IndexerProperty<double>;


namespace Pribero.Devices.DI1100
{
    public class Device : IConnection, IReadOnlyDeviceBaseClock, IDevice, IClockDivisors, IStreamingAcquisition, Dynamic.IReadOnlyDeviceBaseClock, Dynamic.IDevice, Dynamic.IClockDivisors, IDisposable
    {
        #region Fields
        /// <summary>
        /// Number of analog channels in one scan, counted by InitializeAsync. ReadDataAsync uses it
        /// as the stride between scans in _ReadDataBuffer and to size each read, so it must be
        /// nonzero before reading.
        /// </summary>
        private int _CachedChannelsInScan;
        /// <summary>
        /// For each entry of Channels, the word offset of that channel within one scan. Analog
        /// channels get 0, 1, 2… in list order; other entries keep the default 0.
        /// </summary>
        private int[] _ScanListOffsets;
        /// <summary>
        /// Raw sample buffer, allocated on the first InitializeAsync and reused for every later
        /// read.
        /// </summary>
        private short[] _ReadDataBuffer;
        private bool _disposed;

        /// <summary>
        /// Clock divisor ranges chosen by analog channel count in
        /// DynamicSupportedClockDivisorsRange. This first one is the same instance as
        /// SupportedClockDivisorsRange and also serves any count outside 2 to 4.
        /// </summary>
        private IReadOnlyIndexerProperty<IReadOnlyRange<double>> _CachedScd1500;
        private IReadOnlyIndexerProperty<IReadOnlyRange<double>> _CachedScd2000;
        private IReadOnlyIndexerProperty<IReadOnlyRange<double>> _CachedScd2500;
        private IReadOnlyIndexerProperty<IReadOnlyRange<double>> _CachedScd3000;
        #endregion


        /// <summary>
        /// Sets the fixed capabilities and defaults without a Protocol; the public constructor
        /// chains here and then attaches one.
        /// </summary>
        protected Device()
        {
            this.SupportedBaseClocks = new ReadOnlyIndexerProperty<double>(
                new List<double>() { global::Pribero.Protocols.DI1100.Protocol.BaseClock }
                );
            this.Manufacturer = "Pribero Instruments, Inc.";
            this.Model = "DI-1100";
            this.Serial = "";
            this.Channels = new List<IChannel>();
            // Analog channel numbers are exposed one higher than the protocol's range, so a
            // protocol minimum of 0 becomes channel 1; InitializeAsync subtracts 1 again when
            // building the scan list. Digital numbers are used as the protocol gives them.
            this.SupportedChannels = new Dictionary<Type, IReadOnlyRange<int>>()
            {
                { typeof(AnalogVoltageIn), new ReadOnlyRangeInt((global::Pribero.Protocols.DI1100.Protocol.AnalogChannelsRange.Minimum+1), (global::Pribero.Protocols.DI1100.Protocol.AnalogChannelsRange.Maximum+1)) }
                ,{ typeof(DigitalIn), new ReadOnlyRangeInt(global::Pribero.Protocols.DI1100.Protocol.DigitalChannelsRange) }
            };
            this.SupportedClockDivisorsRange = new ReadOnlyIndexerPropertyRangeDouble(
                new List<IReadOnlyRange<double>>()
                {
                    new ReadOnlyRangeDouble(global::Pribero.Protocols.DI1100.Protocol.ScanRateRange.Minimum, global::Pribero.Protocols.DI1100.Protocol.ScanRateRange.Maximum)
               }
            );
            // The single-channel range reuses the full scan rate range. The others raise only the
            // lower bound, to 2000, 2500 and 3000 for two, three and four analog channels.
            this._CachedScd1500 = this.SupportedClockDivisorsRange;
            this._CachedScd2000 = new ReadOnlyIndexerPropertyRangeDouble(
                new List<IReadOnlyRange<double>>()
                {
                    new ReadOnlyRangeDouble(2000, global::Pribero.Protocols.DI1100.Protocol.ScanRateRange.Maximum)
               }
            );
            this._CachedScd2500 = new ReadOnlyIndexerPropertyRangeDouble(
                new List<IReadOnlyRange<double>>()
                {
                    new ReadOnlyRangeDouble(2500, global::Pribero.Protocols.DI1100.Protocol.ScanRateRange.Maximum)
               }
            );
            this._CachedScd3000 = new ReadOnlyIndexerPropertyRangeDouble(
                new List<IReadOnlyRange<double>>()
                {
                    new ReadOnlyRangeDouble(3000, global::Pribero.Protocols.DI1100.Protocol.ScanRateRange.Maximum)
               }
            );
            // Starts at the maximum of ScanRateRange. The setter stores each assigned value
            // rounded to a whole number with midpoints away from zero, so 1500.5 becomes 1501 and
            // the later int cast in InitializeAsync drops nothing.
            this.ClockDivisors = new IndexerPropertyDouble(
                new List<double> { global::Pribero.Protocols.DI1100.Protocol.ScanRateRange.Maximum }
                ,null
                ,(source, index, value) => source[index] = Math.Round(value, MidpointRounding.AwayFromZero)
                ,null
                );
            // A zero firmware revision marks the device as not yet queried; InitializeAsync calls
            // QueryDeviceAsync while it stays zero.
            this.FirmwareRevision = 0;
            this._CachedChannelsInScan = 0;
        }

        public Device(Protocol protocol)
        :this()
        {
            // A null protocol throws here, so every instance built this way starts with one;
            // Dispose sets it back to null.
            this.Protocol = protocol ?? throw new ArgumentNullException(nameof(protocol));
            IPassiveSerial ips;
            // The serial is read from the connection only when the connection implements
            // IPassiveSerial. A NotSupportedException from it is swallowed, and the empty serial
            // stays until QueryDeviceAsync replaces it.
            if ((ips = this.Protocol.Connection as IPassiveSerial) != null)
            {
                try
                {
                    this.Serial = ips.GetSerial();
                }
                catch(NotSupportedException)
                {
                }
            }
        }

        #region IConnection Members

        /// <summary>
        /// Gets the device connection state.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return this.Protocol.Connection.IsConnected;
            }
        }

        /// <summary>
        /// Asynchronously opens a connection.
        /// </summary>
        public async Task ConnectAsync()
        {
            await this.ConnectAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Asynchronously opens a connection.
        /// </summary>
        public async Task ConnectAsync(CancellationToken cancellationToken)
        {
            await this.Protocol.Connection.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Asynchronously closes the connection.
        /// </summary>
        public async Task DisconnectAsync()
        {
            await this.DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Asynchronously closes the connection.
        /// </summary>
        public async Task DisconnectAsync(CancellationToken cancellationToken)
        {
            await this.Protocol.Connection.DisconnectAsync(cancellationToken).ConfigureAwait(false);
        }
        #endregion

        #region ISampleRate Members

        public bool SupportsIndependentChannelSampleRates
        {
            get
            {
                // Always false, and InitializeAsync enforces it by rejecting a channel list whose
                // sample rates differ.
                return false;
            }
        }

        public void SetSampleRateOnChannels(double sampleRate)
        {
            ClosestMatchSampleRate1.SetSampleRateOnInputChannels(this, sampleRate);

        }
        #endregion

        #region IChannelCollection Members

        /// <summary>
        /// A collection of the types of channels that the device supports, along with the range of channel numbers for each.
        /// </summary>
        public IReadOnlyDictionary<Type,IReadOnlyRange<int>> SupportedChannels
        {
            get;
            protected set;
        }

        /// <summary>
        /// Asserts the existance of a channel and returns it.
        /// </summary>
        public IChannel ChannelFactory(Type type, int channelNumber)
        {
            if( type==null )
            {
                throw new ArgumentNullException(nameof(type));
            }
            if (!this.SupportedChannels.ContainsKey( type ) )
            {
                throw new ArgumentException("unsupported channel type", nameof(type));
            }
            if (!this.SupportedChannels[type].ContainsValue( channelNumber ) )
            {
                throw new ArgumentOutOfRangeException(nameof(channelNumber));
            }
            // Channels cannot be added while acquiring, because ReadDataAsync pairs Channels with
            // the _ScanListOffsets array sized at initialization, and an extra entry would index
            // past its end.
            if(this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            TypeInfo ti = type.GetTypeInfo();
            IChannel ichannel = null;
            // An existing channel with the same number and exact runtime type is returned instead
            // of being added again, so repeated calls with the same arguments yield one channel.
            for( int i = 0; i < this.Channels.Count; ++i)
            {
                ichannel = this.Channels[i];
                if( ichannel.Number == channelNumber && ichannel.GetType() == type )
                {
                    return ichannel;  //Channel is already in list.
                }
            }
            // SupportedChannels has keys for only these two types, so the final else is reached
            // only if a key is added there without a matching branch here.
            if (typeof(AnalogVoltageIn).GetTypeInfo().IsAssignableFrom(ti))
            {
                ichannel = new AnalogVoltageIn(channelNumber);
            }
            else if (typeof(DigitalIn).GetTypeInfo().IsAssignableFrom(ti))
            {
                ichannel = new DigitalIn(channelNumber);
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(type));
            }

            this.Channels.Add(ichannel);
            return ichannel;
        }

        /// <summary>
        /// A collection of channels within the device.
        /// </summary>
        public IList<IChannel> Channels { get; private set; }
        #endregion

        #region IAcquisition Members
        /// <summary>
        /// Initializes the device.
        /// </summary>
        public async Task InitializeAsync()
        {
            await this.InitializeAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Initializes the device.
        /// </summary>
        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            // Validates the channel list and the clock divisor, rebuilds the scan list, then sends
            // scan list, scan rate and packet size in that order; any validation failure throws
            // before anything is sent.
            cancellationToken.ThrowIfCancellationRequested();
            if(this.Protocol==null)
            {
                throw new MemberAccessException("Missing Protocol.");
            }
            if( this.Channels.Count==0)
            {
                throw new InvalidOperationException("No channels enabled.");
            }
            if(this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            if( this.FirmwareRevision==0 ) //Not previously initialized.
            {
                await this.QueryDeviceAsync(cancellationToken);
            }
            // The divisor is checked against the Dynamic range, whose lower bound rises with the
            // analog channel count. For example, with three analog channels a value of 2000 is
            // rejected because that range starts at 2500.
            if( !((Dynamic.IClockDivisors)this).SupportedClockDivisorsRange[0].ContainsValue( this.ClockDivisors[0] ) )
            {
                throw new NotSupportedException("Invalid device clock divisor.");
            }
            bool b;  //Temporary variable.
            double sampleRate = -1;
            bool digitalChannelFound = false;
            ChannelIn channelin;
            this._CachedChannelsInScan = 0;
            for(int i = 0; i< this.Channels.Count; ++i)
            {
                channelin = this.Channels[i] as ChannelIn;
                // The first channel's rate becomes the reference and is checked against its
                // supported range. Every channel, including the first, must then equal it exactly.
                if (sampleRate < 0)
                {
                    sampleRate = channelin.GetSampleRate(this);
                    if (!((Dynamic.IReadOnlyChannelSampleRate)channelin).GetSupportedSampleRateRange((IDevice)this).ContainsValue(sampleRate))
                    {
                        throw new NotSupportedException("Unsupported channel sample rate.");
                    }
                }
                if (sampleRate != channelin.GetSampleRate(this))
                {
                    throw new NotSupportedException("Independent sample rates not supported.");
                }
                // Pairs are compared only forward from i, so each pair with the same number and
                // type is found once.
                for (int j = i + 1; j < this.Channels.Count; ++j)
                {
                    if (channelin.Number == this.Channels[j].Number && channelin.GetType() == this.Channels[j].GetType())
                    {
                        throw new NotSupportedException("Duplicate channels.");
                    }
                }

                // An analog channel's HardwareRange must compare equal to one of its
                // SupportedHardwareRanges; each accepted analog channel adds one word to the scan.
                if (channelin is AnalogVoltageIn)
                {
                    b = false;
                    AnalogVoltageIn analogvoltagein = (AnalogVoltageIn)channelin;
                    for(int j = 0, k=analogvoltagein.SupportedHardwareRanges.Count; j < k; ++j)
                    {
                        if( analogvoltagein.SupportedHardwareRanges[j].CompareTo(analogvoltagein.HardwareRange) == 0 )
                        {
                            b = true;
                            break;
                        }
                    }
                    if(!b)
                    {
                        throw new NotSupportedException("Unsupported hardware range.");
                    }
                    ++this._CachedChannelsInScan;
                }
                else if( channelin is DigitalIn && !digitalChannelFound ) //Must only count first occurrance of a digital channel encountered.
                {
                    digitalChannelFound = true;
                }
                
            }
            // At least one analog channel is required, because ReadDataAsync divides by this count
            // and steps through the buffer by it.
            if( this._CachedChannelsInScan == 0 )
            {
                throw new NotSupportedException("No analog channels enabled.");
            }
            // Sized once for the largest packet, this buffer is reused across initializations.
            if (this._ReadDataBuffer == null)
            {
                this._ReadDataBuffer = new short[(global::Pribero.Protocols.DI1100.Protocol.PacketSizeRange.Maximum / sizeof(short))];
            }
            // Rebuilt on every call to match the current Channels. The protocol list is reset so
            // it holds only the analog channels appended below, in list order. For Channels
            // [analog 2, digital 0, analog 4], the protocol gets channels 1 and 3 and the offsets
            // become 0, 0, 1.
            this._ScanListOffsets = new int[this.Channels.Count];
            this.Protocol.ScanListReset();
            for( int i=0, j=0; i< this.Channels.Count; ++i )
            {
                ChannelIn tempchannelin;
                if ((tempchannelin = (this.Channels[i] as ChannelIn)) is AnalogVoltageIn )
                {
                    this.Protocol.ScanListAppendChannel(tempchannelin.Number - 1);
                    this._ScanListOffsets[i] = j++;
                }
            }
            // Checked after the scan list is rebuilt and before anything is sent, so a rejected
            // rate leaves the device without this call's configuration.
            if(!this.Protocol.CurrentScanRateRange.ContainsValue((int)this.ClockDivisors[0]) )
            {
                throw new NotSupportedException("Unsupported ClockDivisors value(s) for current configuration.");
            }

            await this.Protocol.SendScanListAsync(cancellationToken).ConfigureAwait(false);
            await this.Protocol.SetScanRateAsync((int)this.ClockDivisors[0], cancellationToken).ConfigureAwait(false);
            // Baseline read timeout of 8000 ms, raised below only when one packet is expected to
            // take longer.
            this.Protocol.Connection.ReadTimeout = 8000;

            // The base clock divided by the divisor gives the scan rate; a fifth of it is the
            // threshold for choosing a packet size.
            double scanRateChannelSecond = this.BaseClock / this.ClockDivisors[0]; //Scan rate.
            double durationDesired = (scanRateChannelSecond / 10) * 2;
            // Doubling from the minimum packet size, the first size i with 2·i above the threshold
            // is used. For a scan rate of 1000 the threshold is 200; if the sizes ran 16, 32, 64,
            // 128, size 128 is chosen. Its estimate, 128 / 2000 × 8 × 1000 = 512 ms, stays under
            // 8000, so the timeout is unchanged.
            for (int i = global::Pribero.Protocols.DI1100.Protocol.PacketSizeRange.Minimum; i < global::Pribero.Protocols.DI1100.Protocol.PacketSizeRange.Maximum; i*=2)
            {
                if( durationDesired < i*2 )
                {
                    await this.Protocol.SetPacketSizeAsync(i, cancellationToken).ConfigureAwait(false);
                    durationDesired = (i / (scanRateChannelSecond * 2)) * 8 * 1000;
                    if( durationDesired > 8000 ) //More than 8 seconds.
                    {
                        this.Protocol.Connection.ReadTimeout = (int)durationDesired;
                    }
                    durationDesired = 0; //Remember that we already changed the packet size.
                    break;
                }
            }
            // A nonzero value here means no size below the maximum qualified, so the maximum
            // packet size is sent instead.
            if(durationDesired!=0)
            {
                await this.Protocol.SetPacketSizeAsync(global::Pribero.Protocols.DI1100.Protocol.PacketSizeRange.Maximum, cancellationToken).ConfigureAwait(false);
            }

        }
        #endregion
        #region IDeviceBaseClock Members
        /// <summary>
        /// The device manufacturer.
        /// </summary>
        public string Manufacturer { get; protected set; }

        /// <summary>
        /// The device model name.
        /// </summary>
        public string Model { get; protected set; }

        /// <summary>
        /// The serial number of the device.
        /// </summary>
        public string Serial { get; protected set; }

        /// <summary>
        /// Asynchronously queries the device for information including the serial number, firmware revision.
        /// </summary>
        public async Task QueryDeviceAsync()
        {
            await this.QueryDeviceAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Asynchronously queries the device for information including the serial number, firmware revision.
        /// </summary>
        public async Task QueryDeviceAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (this.Protocol == null)
            {
                throw new MemberAccessException("Missing Protocol.");
            }
            if (this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            // The device must report the expected manufacturer and name strings before serial and
            // firmware are read; either mismatch throws NotSupportedException and leaves Serial
            // and FirmwareRevision unchanged.
            if ( ( await this.Protocol.QueryDeviceManufacturerAsync(cancellationToken).ConfigureAwait(false) ) != "PRIBERO" )
            {
                throw new NotSupportedException("Unsupported device.");
            }
            if ( ( await this.Protocol.QueryDeviceNameAsync(cancellationToken).ConfigureAwait(false) ) != "1100" )
            {
                throw new NotSupportedException("Unsupported device.");
            }
            // Only the first eight characters of the reply are kept; a shorter reply makes
            // Substring throw ArgumentOutOfRangeException.
            string serial = (await this.Protocol.QuerySerialAsync(cancellationToken).ConfigureAwait(false)).Substring(0,8);
            this.Serial = serial;
            int firmwarerevision = await this.Protocol.QueryFirmwareRevisionAsync(cancellationToken).ConfigureAwait(false);
            // A nonzero value stops InitializeAsync from querying again; a device reporting zero
            // is queried on every initialization.
            this.FirmwareRevision = firmwarerevision;

        }
        /// <summary>
        /// A collection containing the base clock of the device in Hertz.
        /// </summary>
        public IReadOnlyIndexerProperty<double> SupportedBaseClocks { get; protected set; }

        /// <summary>
        /// The base clock of the device in Hertz.
        /// </summary>
        public double BaseClock
        {
            get
            {
                // SupportedBaseClocks holds only Protocol.BaseClock, so this returns that
                // constant.
                return this.SupportedBaseClocks[0];
            }
        }
        #endregion

        #region IClockDivisors Members


        /// <summary>
        /// A collection of <see cref="IReadOnlyRange{T}"/> specifying the supported range of clockdivisors for each adjustable clock source within the device.
        /// </summary>
        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedClockDivisorsRange { get; protected set; }

        /// <summary>
        /// A collection of clock divisors for each adjustable clock source within the device.
        /// </summary>
        public IndexerProperty<double> ClockDivisors { get; protected set; }
        #endregion

        #region IStreamingAcquisition

        public async Task AcquisitionStartAsync()
        {
            await this.AcquisitionStartAsync(true, CancellationToken.None).ConfigureAwait(false);
        }
        public async Task AcquisitionStartAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await this.AcquisitionStartAsync(true, cancellationToken).ConfigureAwait(false);
        }
        public async Task AcquisitionStartAsync(bool initialize)
        {
            await this.AcquisitionStartAsync(initialize, CancellationToken.None).ConfigureAwait(false);
        }


        /// <summary>
        /// Returns without error if already acquiring; otherwise it initializes when asked and then
        /// starts the protocol in normal mode. Passing false skips all validation and reuses the
        /// scan state from the last InitializeAsync, so Channels and ClockDivisors must be
        /// unchanged since then.
        /// </summary>
        public async Task AcquisitionStartAsync(bool initialize, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if(this.Protocol==null)
            {
                throw new MemberAccessException("Missing Protocol.");
            }
            if(this.Channels.Count==0)
            {
                throw new InvalidOperationException("No input channels.");
            }
            if(this.IsAcquiring)
            {
                return;  //Currently acquiring.
            }
            if(initialize)
            {
                await this.InitializeAsync(cancellationToken).ConfigureAwait(false);
            }
            await this.Protocol.AcquisitionStartAsync(AcquisitionStartMode1.Normal, cancellationToken).ConfigureAwait(false);
        }

        public async Task AcquisitionStopAsync()
        {
            await this.AcquisitionStopAsync(CancellationToken.None).ConfigureAwait(false);
        }

        public async Task AcquisitionStopAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if(this.Protocol==null)
            {
                throw new MemberAccessException("Missing Protocol.");
            }
            await this.Protocol.AcquisitionStopAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Gets a value indicating whether this instance is currently acquiring.
        /// </summary>
        public bool IsAcquiring
        {
            get
            {
                // Since most operations read IsAcquiring, this check makes them throw
                // MemberAccessException once Dispose has cleared Protocol.
                if(this.Protocol==null)
                {
                    throw new MemberAccessException("Missing Protocol.");
                }
                return this.Protocol.IsAcquiring;
            }
        }

        public async Task ReadDataAsync()
        {
            await this.ReadDataAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Needs InitializeAsync to have run, because it uses the buffer, scan stride and offsets
        /// set there.
        /// </summary>
        public async Task ReadDataAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if(this.Protocol==null)
            {
                throw new MemberAccessException("Missing Protocol.");
            }
            if(!this.IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }
            if(this.Channels.Count==0)
            {
                throw new InvalidOperationException("No input channels to read.");
            }

            // The third argument is the number of whole scans the buffer holds, and the returned
            // count is scans read. With two analog channels and a 1000-word buffer it asks for 500
            // scans; if 3 arrive, i takes 0, 2 and 4, and channel k reads word i plus its offset.
            int packetcount = await Protocol.ReadDataAsync(this._ReadDataBuffer, 0, this._ReadDataBuffer.Length / this._CachedChannelsInScan, cancellationToken)
                .ConfigureAwait(false);
            for (int i = 0, j=(packetcount*this._CachedChannelsInScan); i < j; i += this._CachedChannelsInScan)
            {
                for (int k = 0; k < this.Channels.Count; ++k)
                {
                    ChannelIn channelin = this.Channels[k] as ChannelIn;
                    // Each raw word is converted by its channel and appended to that channel's
                    // DataIn. Digital channels read the word at their offset, which stays 0: the
                    // first analog word of the scan.
                    channelin.DataIn.Add(channelin.ConvertFromRawData(this._ReadDataBuffer[i + this._ScanListOffsets[k]]));
                }
            }

        }
        #endregion

        #region IDynamicDevice members

        /// <summary>
        /// The explicit Dynamic interface members forward to the protected Dynamic* properties. Of
        /// these, only the clock divisor range changes with the channel list.
        /// </summary>
        bool Dynamic.IDevice.SupportsIndependentChannelSampleRates
        {
            get
            {
                return this.DynamicSupportsIndependentChannelSampleRates;
            }
        }

        IReadOnlyDictionary<Type, IReadOnlyRange<int>> Dynamic.IDevice.SupportedChannels
        {
            get
            {
                return this.DynamicSupportedChannels;
            }
        }

        IReadOnlyIndexerProperty<double> Dynamic.IReadOnlyDeviceBaseClock.SupportedBaseClocks
        {
            get
            {
                return this.DynamicSupportedBaseClocks;
            }
        }
        /// <summary>
        /// Callers see the range for the current analog channel count here, which is the range
        /// InitializeAsync validates against, rather than the fixed SupportedClockDivisorsRange.
        /// </summary>
        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Dynamic.IClockDivisors.SupportedClockDivisorsRange
        {
            get
            {
                return this.DynamicSupportedClockDivisorsRange;
            }
        }
        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            // After Dispose(true) the finalizer would have nothing left to do, so it is
            // suppressed.
            GC.SuppressFinalize(this);
        }

        ~Device()
        {
            this.Dispose(false);
        }
        #endregion
        #region Public Properties
        /// <summary>
        /// A caller can replace the protocol through this setter; Dispose disposes whichever
        /// protocol is held here at that time.
        /// </summary>
        public Protocol Protocol { get; set; }
        public int FirmwareRevision { get; protected set; }
        #endregion
#region Public Methods
        /// <summary>
        /// Counts input channels the way the device scans them: every ChannelIn, with all digital
        /// channels together counting once, and never less than 1. For two analog and three digital
        /// channels it returns 3; for an empty list it returns 1.
        /// </summary>
        public int CountScanChannelsIn()
        {
            int r = 0;
            bool digitalfound = false;
            for (int i = 0; i < this.Channels.Count; ++i)
            {
                if (this.Channels[i] is ChannelIn)
                {
                    if (this.Channels[i] is DigitalIn)
                    {
                        if (digitalfound)
                        {
                            continue;
                        }
                        digitalfound = true;
                    }
                    ++r;
                }
            }
            if (r == 0)
            {
                r = 1;
            }
            return r;
        }
        /// <summary>
        /// Counts AnalogVoltageIn channels with a floor of 1, so an empty list selects the same
        /// clock range as one channel.
        /// </summary>
        public int CountAnalogChannelsIn()
        {
            int r = 0;
            for (int i = 0; i < this.Channels.Count; ++i)
            {
                if (this.Channels[i] is AnalogVoltageIn)
                {
                    ++r;
                }
            }
            if (r == 0)
            {
                r = 1;
            }
            return r;
        }
        #endregion
#region Protected Properties

        protected bool DynamicSupportsIndependentChannelSampleRates
        {
            get {
                return this.SupportsIndependentChannelSampleRates;
            }
        }

        protected IReadOnlyDictionary<Type, IReadOnlyRange<int>> DynamicSupportedChannels
        {
            get {
                return this.SupportedChannels;
            }
        }

        protected IReadOnlyIndexerProperty<double> DynamicSupportedBaseClocks
        {
            get {
                return this.SupportedBaseClocks;
            }
        }

        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedClockDivisorsRange
        {
            get {
                // Example: three analog channels give case 3 and a lower bound of 2500; five or
                // more fall to default and get the single-channel range.
                switch( this.CountAnalogChannelsIn() )
                {
                    case 1:
                        return this._CachedScd1500;
                    case 2:
                        return this._CachedScd2000;
                    case 3:
                        return this._CachedScd2500;
                    case 4:
                        return this._CachedScd3000;
                    default:
                        return this._CachedScd1500;
                }
            }
        }
        #endregion
#region Protected Methods
        /// <summary>
        /// Repeated calls return at once. Only the disposing path touches Protocol, since during
        /// finalization that object may already have been finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed)
            {
                return;
            }
            if (disposing)
            {
                if (this.Protocol != null)
                {
                    // Clearing Protocol makes later calls that check it throw
                    // MemberAccessException rather than use a disposed protocol.
                    this.Protocol.Dispose();
                    this.Protocol = null;
                }
            }
            this._disposed = true;
        }

#endregion

    }
}
