using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

using Pribero.Collections;
using Pribero.Protocols.DI245;

namespace Pribero.Devices.DI245
{
    /// <summary>
    /// Default device class for all models in the DI-245 family.
    /// </summary>
    public partial class Device : IConnection, IDevice
    {
        /// <summary>
        /// Provides basic initialization of data and other generic settings.
        /// </summary>
        protected Device()
        {
            // SupportedBaseClocks must be assigned before the divisor table loops below, because
            // BaseClock reads its first entry.
            SupportedBaseClocks = new ReadOnlyIndexerProperty<Double>(new List<Double>() { Protocol.BaseClock });
            Manufacturer = "Pribero Instruments, Inc.";
            Model = "DI-245";
            Serial = "";
            Channels = new List<IChannel>();
            mChannelsIn = new List<ChannelIn>();
            // Analog and thermocouple numbers are the protocol's zero-based range shifted up by
            // one, so callers use 1-based numbers. The scan list subtracts 1 again. Digital
            // numbers use the protocol range unchanged.
            SupportedChannels = new Dictionary<Type, IReadOnlyRange<Int32>>
            {
                { typeof(AnalogVoltageIn), new ReadOnlyRange<Int32>(Protocol.AnalogChannelsRange.Minimum + 1, Protocol.AnalogChannelsRange.Maximum + 1) },
                { typeof(ThermocoupleIn), new ReadOnlyRange<Int32>(Protocol.ThermocoupleChannelsRange.Minimum + 1, Protocol.ThermocoupleChannelsRange.Maximum + 1) },
                { typeof(DigitalIn),      new ReadOnlyRange<Int32>(Protocol.DigitalChannelsRange) }
            };
            // Index 0 is the X-rate AF range and index 1 the X-rate SF range. ClockDivisors, the
            // table values and SetXRateAsync all use the same order.
            SupportedClockDivisorsRange = new ReadOnlyIndexerProperty<IReadOnlyRange<Double>>(new List<IReadOnlyRange<Double>>() {
                new ReadOnlyRange<Double>(Protocol.XRateAFRange.Minimum, Protocol.XRateAFRange.Maximum),
                new ReadOnlyRange<Double>(Protocol.XRateSFRange.Minimum, Protocol.XRateSFRange.Maximum) });
            // Divisors start at the maximum of each range. The setter rounds away from zero, so
            // assigning 2.5 stores 3.
            ClockDivisors = new IndexerProperty<Double>(
                new List<Double>() { Protocol.XRateAFRange.Maximum, Protocol.XRateSFRange.Maximum },
                null, (source, index, value) => source[index] = Math.Round(value, MidpointRounding.AwayFromZero), null);
            FirmwareRevision = 0;
            _CachedChannelsInScan = 0;
            // Maps each reachable sample rate to the (AF, SF) divisor pair that produces it. Keys
            // are sorted ascending for the nearest-rate lookup in SetSampleRateOnChannels.
            _ClkDivTable = new SortedDictionary<Double, Tuple<Byte, Byte>>();
            // With AF = 0 the rate is BaseClock / (SF + 1). SF starts at 3 because InitializeAsync
            // rejects SF below 3 when AF is 0. For example, SF = 3 gives BaseClock / 4.
            for (Int32 xsf = 3; xsf <= Protocol.XRateSFRange.Maximum; xsf++)
            {
                var xrate = new Tuple<Byte, Byte>(0x00, checked((Byte)xsf));
                var brate = BaseClock / (xsf + 1);
                if (_ClkDivTable.ContainsKey(brate))
                {
                    // When two pairs give the same rate, the pair with the larger SF is kept.
                    if (_ClkDivTable[brate].Item2 < xrate.Item2)
                    {
                        _ClkDivTable[brate] = xrate;
                    }
                }
                else
                {
                    _ClkDivTable.Add(brate, xrate);
                }
            }
            // With AF > 0 the rate is BaseClock / ((AF + 3) * (SF + 1)). For example, AF = 1, SF =
            // 0 gives BaseClock / 4, the same key as AF = 0, SF = 3. The larger SF wins, so (0, 3)
            // stays.
            for (Int32 xaf = 1; xaf <= Protocol.XRateAFRange.Maximum; xaf++)
            {
                for (Int32 xsf = 0; xsf <= Protocol.XRateSFRange.Maximum; xsf++)
                {
                    var xrate = new Tuple<Byte, Byte>(checked((Byte)xaf), checked((Byte)xsf));
                    var brate = BaseClock / ((xaf + 3) * (xsf + 1));
                    if (_ClkDivTable.ContainsKey(brate))
                    {
                        if (_ClkDivTable[brate].Item2 < xrate.Item2)
                        {
                            _ClkDivTable[brate] = xrate;
                        }
                    }
                    else
                    {
                        _ClkDivTable.Add(brate, xrate);
                    }
                }
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Device"/> class.
        /// </summary>
        /// <param name="protocol">The instance of DI-245 family protocol used to communicate with the attached PRIBERO Instruments device.</param>
        public Device(Protocol protocol) : this()
        {
            Protocol = protocol ?? throw new ArgumentNullException(nameof(protocol));

            // If serial is available, set with value from device.
            if (Protocol.Connection is IPassiveSerial serial)
            {
                try { Serial = serial.GetSerial(); }
                catch (NotSupportedException) { }
            }
        }

        /// <summary>
        /// Returns a value indicating if a connection has been established successfully with the instrument.
        /// </summary>
        public Boolean IsConnected => Protocol.Connection.IsConnected;

        /// <summary>
        /// Connects to the attached PRIBERO Instruments hardware asynchronously.
        /// </summary>
        public async Task ConnectAsync() =>
            await ConnectAsync(CancellationToken.None).ConfigureAwait(false);
        /// <summary>
        /// Connects to the attached PRIBERO Instruments hardware asynchronously.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
        public async Task ConnectAsync(CancellationToken cancellationToken) =>
            await Protocol.Connection.ConnectAsync(cancellationToken).ConfigureAwait(false);
        /// <summary>
        /// Disconnects from the attached PRIBERO Instruments hardware asynchronously.
        /// </summary>
        public async Task DisconnectAsync() =>
            await DisconnectAsync(CancellationToken.None).ConfigureAwait(false);
        /// <summary>
        /// Disconnects from the attached PRIBERO Instruments hardware asynchronously.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
        public async Task DisconnectAsync(CancellationToken cancellationToken) =>
            await Protocol.Connection.DisconnectAsync(cancellationToken).ConfigureAwait(false);

        /// <summary>
        /// Indicates whether the device supports on independent sample rates for each enabled channel.
        /// </summary>
        public Boolean SupportsIndependentChannelSampleRates => false;
        /// <summary>
        /// Sets the sample rate for all channels.
        /// </summary>
        /// <param name="sampleRate">The sample rate.</param>
        public void SetSampleRateOnChannels(Double sampleRate)
        {
            // With two or more analog or thermocouple channels, the request is scaled by 10 before
            // lookup. For example, 20 is matched against the table entry nearest 200. Digital
            // channels do not count here.
            if (CountAnalogChannelsIn() > 1)
            {
                sampleRate *= 10;
            }

            // Rates outside the table's smallest and largest keys are rejected, not clamped.
            if (sampleRate < _ClkDivTable.Keys.Min() || sampleRate > _ClkDivTable.Keys.Max())
            {
                throw new ArgumentOutOfRangeException(nameof(sampleRate));
            }

            // lower is the largest key at or below the rate, and higher is the smallest key at or
            // above it. An exact match makes both the same entry.
            var lower = _ClkDivTable.LastOrDefault(brate => sampleRate >= brate.Key);
            var higher = _ClkDivTable.FirstOrDefault(brate => sampleRate <= brate.Key);

            // A default pair has key 0 and a null value. Substituting higher avoids dereferencing
            // that null value below.
            if (lower.Key == 0.00)
            {
                lower = higher;
            }

            // Only a strictly closer lower key wins, so a rate exactly midway picks the higher
            // key.
            if (Math.Abs(sampleRate - lower.Key) < Math.Abs(sampleRate - higher.Key))
            {
                // Item1 is the AF divisor and Item2 the SF divisor, matching the ClockDivisors
                // indexes.
                ClockDivisors[0] = lower.Value.Item1;
                ClockDivisors[1] = lower.Value.Item2;
            }
            else
            {
                ClockDivisors[0] = higher.Value.Item1;
                ClockDivisors[1] = higher.Value.Item2;
            }
        }

        /// <summary>
        /// Gets a list of supported channel numbers including their corresponding instrument type.
        /// </summary>
        public IReadOnlyDictionary<Type, IReadOnlyRange<Int32>> SupportedChannels { get; protected set; }
        /// <summary>
        /// Allows construction of a channel class that can be added to the device.
        /// </summary>
        /// <param name="type">The type of channel to create.</param>
        /// <param name="channelNumber">The channel number to assign to the channel when created.</param>
        public IChannel ChannelFactory(Type type, Int32 channelNumber)
        {
            if (type == null) { throw new ArgumentNullException(nameof(type)); }

            // SupportedChannels is keyed by exact type, so only the three listed channel types get
            // past this check.
            if (!SupportedChannels.ContainsKey(type))
            {
                throw new ArgumentException("unsupported channel type", nameof(type));
            }

            if (!SupportedChannels[type].ContainsValue(channelNumber))
            {
                throw new ArgumentOutOfRangeException(nameof(channelNumber));
            }

            // Channels cannot be added while acquiring, since the scan list is only rebuilt in
            // InitializeAsync.
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid device state.");
            }

            var typeInfo = type.GetTypeInfo();
            IChannel channel = null;

            // Return existing channel reference if found
            for (Int32 i = 0; i < Channels.Count; i++)
            {
                // A channel with the same number and exact type is returned instead of being added
                // twice.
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
            else if (typeof(ThermocoupleIn).GetTypeInfo().IsAssignableFrom(typeInfo))
            {
                channel = new ThermocoupleIn(channelNumber);
            }
            else if (typeof(DigitalIn).GetTypeInfo().IsAssignableFrom(typeInfo))
            {
                channel = new DigitalIn(channelNumber);
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(type));
            }

            // The order of Channels decides the scan-list order built in InitializeAsync.
            Channels.Add(channel);
            return channel;
        }

        /// <summary>
        /// Gets a list of all input and output channels that are available for use on the device.
        /// </summary>
        public IList<IChannel> Channels { get; private set; }

        /// <summary>
        /// Configures the device with the current settings of the enabled channels asynchronously.
        /// </summary>
        public async Task InitializeAsync() =>
            await InitializeAsync(CancellationToken.None).ConfigureAwait(false);
        /// <summary>
        /// Configures the device with the current settings of the enabled channels asynchronously.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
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

            // A FirmwareRevision of 0 means identity has not been queried yet. QueryDeviceAsync
            // sets it and also rejects unsupported units.
            if (FirmwareRevision == 0)
            {
                await QueryDeviceAsync(cancellationToken);
            }

            // Divisors are checked again here because ClockDivisors can be set directly, not only
            // through SetSampleRateOnChannels.
            if (!SupportedClockDivisorsRange[0].ContainsValue(ClockDivisors[0]) ||
                !SupportedClockDivisorsRange[1].ContainsValue(ClockDivisors[1]))
            {
                throw new NotSupportedException("Invalid device clock divisor.");
            }

            // This matches the divisor table, whose AF = 0 entries start at SF = 3.
            if (ClockDivisors[0] == 0 && ClockDivisors[1] < 3)
            {
                // X-rate SF less than 3 is not valid without X-rate AF > 0.
                throw new NotSupportedException("Unsupported sample rate.");
            }

            // Save channels as AVI type for easier reference
            mChannelsIn.Clear();
            // Any channel that is not a ChannelIn aborts initialization before the scan list is
            // touched.
            for (Int32 i = 0; i < Channels.Count; i++)
            {
                if (Channels[i] is ChannelIn)
                {
                    mChannelsIn.Add((ChannelIn)Channels[i]);
                }
                else
                {
                    throw new NotSupportedException("Unsupported channel type.");
                }
            }

            Boolean hasDigital = false;

            // Verifying channel settings.
            if (mChannelsIn.Count > 0)
            {
                // Every input channel must report the same sample rate as the first one.
                Double sampleRate = mChannelsIn[0].GetSampleRate(this);

                for (Int32 i = 0; i < mChannelsIn.Count; i++)
                {
                    if (sampleRate != mChannelsIn[i].GetSampleRate(this))
                    {
                        throw new NotSupportedException(
                            "Independent sample rates not supported.");
                    }

                    // The same number is allowed twice only when one of the two is digital. Two
                    // channels of one type, or an analog and a thermocouple channel, on the same
                    // number are rejected.
                    for (Int32 j = i + 1; j < mChannelsIn.Count; j++)
                    {
                        if (mChannelsIn[i].Number == mChannelsIn[j].Number)
                        {
                            if (mChannelsIn[i].GetType() == mChannelsIn[j].GetType() ||
                                ((mChannelsIn[i] is IAnalogVoltage) &&
                                (mChannelsIn[j] is IThermocouple)) ||
                                ((mChannelsIn[i] is IThermocouple) &&
                                (mChannelsIn[j] is IAnalogVoltage)))
                            {
                                throw new NotSupportedException("Duplicate channels.");
                            }
                        }
                    }

                    if (mChannelsIn[i] is AnalogVoltageIn)
                    {
                        Boolean hardwareRangeFound = false;
                        var ai = (AnalogVoltageIn)mChannelsIn[i];

                        // The hardware range must equal, by CompareTo, one of the channel's
                        // supported ranges. This keeps the maximum-based mapping below within the
                        // listed values.
                        for (Int32 j = 0, z = ai.SupportedHardwareRanges.Count; j < z; j++)
                        {
                            if (ai.SupportedHardwareRanges[j].CompareTo(ai.HardwareRange) == 0)
                            {
                                hardwareRangeFound = true;
                                break;
                            }
                        }

                        if (!hardwareRangeFound)
                        {
                            throw new NotSupportedException("Unsupported hardware range.");
                        }
                    }
                    else if (mChannelsIn[i] is ThermocoupleIn)
                    {
                        Boolean thermoTypeSupported = false;
                        var thermoTypeValue = ((ThermocoupleIn)mChannelsIn[i]).ThermocoupleType;

                        // Only types B, E, J, K, N, R, S and T pass. Because of this check, the
                        // TypeJ default in the scan-list mapping is never reached for an
                        // unsupported type.
                        if (thermoTypeValue is IThermocoupleTypeB) { thermoTypeSupported = true; }
                        else if (thermoTypeValue is IThermocoupleTypeE) { thermoTypeSupported = true; }
                        else if (thermoTypeValue is IThermocoupleTypeJ) { thermoTypeSupported = true; }
                        else if (thermoTypeValue is IThermocoupleTypeK) { thermoTypeSupported = true; }
                        else if (thermoTypeValue is IThermocoupleTypeN) { thermoTypeSupported = true; }
                        else if (thermoTypeValue is IThermocoupleTypeR) { thermoTypeSupported = true; }
                        else if (thermoTypeValue is IThermocoupleTypeS) { thermoTypeSupported = true; }
                        else if (thermoTypeValue is IThermocoupleTypeT) { thermoTypeSupported = true; }

                        if (!thermoTypeSupported)
                        {
                            throw new NotSupportedException("Unsupported thermocouple type.");
                        }
                    }
                }
            }

            // Counts slots from Channels, with the whole digital port counted as one slot. Digital
            // offsets below rely on this value.
            _CachedChannelsInScan = CountScanChannelsIn();

            hasDigital = false;

            if (_ReadDataBuffer == null)
            {
                // Allocated once with five samples and reused by every later initialization and
                // read.
                _ReadDataBuffer = new Int16[5];
            }

            // _ScanListOffsets[i] is the slot in the read buffer that mChannelsIn[i] takes its
            // sample from.
            _ScanListOffsets = new Int32[mChannelsIn.Count];
            Protocol.ScanListReset();
            // ii advances only for analog and thermocouple entries, in the order they are
            // appended.
            for (Int32 i = 0, ii = 0; i < mChannelsIn.Count; i++)
            {
                if (mChannelsIn[i] is AnalogVoltageIn)
                {
                    Protocols.Enums.AnalogRange1 hardwareRange = Protocols.Enums.AnalogRange1.Bipolar50000;
                    var ai = (AnalogVoltageIn)mChannelsIn[i];

                    // Maximums are compared exactly. A value not listed keeps the ±50 default.
                    if (ai.HardwareRange.Maximum == 50.0) { hardwareRange = Protocols.Enums.AnalogRange1.Bipolar50000; }
                    else if (ai.HardwareRange.Maximum == 25.0) { hardwareRange = Protocols.Enums.AnalogRange1.Bipolar25000; }
                    else if (ai.HardwareRange.Maximum == 10.0) { hardwareRange = Protocols.Enums.AnalogRange1.Bipolar10000; }
                    else if (ai.HardwareRange.Maximum == 5.0) { hardwareRange = Protocols.Enums.AnalogRange1.Bipolar5000; }
                    else if (ai.HardwareRange.Maximum == 2.5) { hardwareRange = Protocols.Enums.AnalogRange1.Bipolar2500; }
                    else if (ai.HardwareRange.Maximum == 1.0) { hardwareRange = Protocols.Enums.AnalogRange1.Bipolar1000; }
                    else if (ai.HardwareRange.Maximum == 0.5) { hardwareRange = Protocols.Enums.AnalogRange1.Bipolar500; }
                    else if (ai.HardwareRange.Maximum == 0.25) { hardwareRange = Protocols.Enums.AnalogRange1.Bipolar250; }
                    else if (ai.HardwareRange.Maximum == 0.1) { hardwareRange = Protocols.Enums.AnalogRange1.Bipolar100; }
                    else if (ai.HardwareRange.Maximum == 0.05) { hardwareRange = Protocols.Enums.AnalogRange1.Bipolar50; }
                    else if (ai.HardwareRange.Maximum == 0.025) { hardwareRange = Protocols.Enums.AnalogRange1.Bipolar25; }
                    else if (ai.HardwareRange.Maximum == 0.01) { hardwareRange = Protocols.Enums.AnalogRange1.Bipolar10; }

                    // Converts the 1-based channel number back to the protocol's zero-based index.
                    Protocol.ScanListAppendChannel(
                        Protocols.Enums.ChannelType1.Analog, mChannelsIn[i].Number - 1, hardwareRange);
                    _ScanListOffsets[i] = ii++;
                }
                else if (mChannelsIn[i] is ThermocoupleIn)
                {
                    Protocols.Enums.ThermocoupleRange1 hardwareRange =
                        Protocols.Enums.ThermocoupleRange1.J; // default output

                    var thermocouple = (ThermocoupleIn)mChannelsIn[i];

                    if (thermocouple.ThermocoupleType is
                        IThermocoupleTypeB) { hardwareRange = Protocols.Enums.ThermocoupleRange1.B; }
                    else if (thermocouple.ThermocoupleType is
                        IThermocoupleTypeE) { hardwareRange = Protocols.Enums.ThermocoupleRange1.E; }
                    else if (thermocouple.ThermocoupleType is
                        IThermocoupleTypeJ) { hardwareRange = Protocols.Enums.ThermocoupleRange1.J; }
                    else if (thermocouple.ThermocoupleType is
                        IThermocoupleTypeK) { hardwareRange = Protocols.Enums.ThermocoupleRange1.K; }
                    else if (thermocouple.ThermocoupleType is
                        IThermocoupleTypeN) { hardwareRange = Protocols.Enums.ThermocoupleRange1.N; }
                    else if (thermocouple.ThermocoupleType is
                        IThermocoupleTypeR) { hardwareRange = Protocols.Enums.ThermocoupleRange1.R; }
                    else if (thermocouple.ThermocoupleType is
                        IThermocoupleTypeS) { hardwareRange = Protocols.Enums.ThermocoupleRange1.S; }
                    else if (thermocouple.ThermocoupleType is
                        IThermocoupleTypeT) { hardwareRange = Protocols.Enums.ThermocoupleRange1.T; }

                    Protocol.ScanListAppendChannel(
                        Protocols.Enums.ChannelType1.Thermocouple, mChannelsIn[i].Number - 1, hardwareRange);
                    _ScanListOffsets[i] = ii++;
                }
                else if (mChannelsIn[i] is DigitalIn)
                {
                    // Every digital channel shares one scan-list entry for the port. Only the
                    // first one appends it.
                    if (!hasDigital)
                    {
                        Protocol.ScanListAppendChannel(Protocols.Enums.ChannelType1.Digital);
                        hasDigital = true;
                        _ScanListOffsets[i] = _CachedChannelsInScan - 1;
                    }
                    else
                    {
                        _ScanListOffsets[i] = _CachedChannelsInScan - 1;
                    }
                }
            }

            // A digital-only configuration gets an extra analog channel 0 at ±50 appended, and the
            // scan count grows by one. For example, one digital channel goes from 1 slot to 2 and
            // reads offset 1.
            if (mChannelsIn.Count == 1 && mChannelsIn[0] is DigitalIn)
            {
                Protocol.ScanListAppendChannel(
                    Protocols.Enums.ChannelType1.Analog,
                    0, Protocols.Enums.AnalogRange1.Bipolar50000);
                _ScanListOffsets[0] = 1;
                _CachedChannelsInScan++;
            }
            else if (mChannelsIn.Count == 2 &&
                mChannelsIn[0] is DigitalIn && mChannelsIn[1] is DigitalIn)
            {
                Protocol.ScanListAppendChannel(
                    Protocols.Enums.ChannelType1.Analog,
                    0, Protocols.Enums.AnalogRange1.Bipolar50000);
                _ScanListOffsets[0] = 1; // CWIN(1)
                _ScanListOffsets[1] = 1; // CWIN(2)
                _CachedChannelsInScan++;
            }

            // The scan list is sent before the X-rate. The casts lose nothing because the
            // ClockDivisors setter already rounded the values.
            await Protocol.SendScanListAsync(cancellationToken).ConfigureAwait(false);
            await Protocol.SetXRateAsync(
                (Int32)ClockDivisors[0], (Int32)ClockDivisors[1], cancellationToken).ConfigureAwait(false);

            // Set timeout to max time a read should ever take.
            Protocol.Connection.ReadTimeout = 8000;
        }

        /// <summary>
        /// Gets the manufacturer name of the device.
        /// </summary>
        public String Manufacturer { get; protected set; }

        /// <summary>
        /// Gets the model of the device.
        /// </summary>
        public String Model { get; protected set; }

        /// <summary>
        /// Gets the serial number of the device.
        /// </summary>
        public String Serial { get; protected set; }

        /// <summary>
        /// Populates device attributes based on information from the attached PRIBERO Instruments device asynchronously.
        /// </summary>
        public async Task QueryDeviceAsync() =>
            await QueryDeviceAsync(CancellationToken.None).ConfigureAwait(false);
        /// <summary>
        /// Populates device attributes based on information from the attached PRIBERO Instruments device asynchronously.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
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

            String manufacturer = await Protocol.QueryDeviceManufacturerAsync(
                cancellationToken).ConfigureAwait(false);
            // Only a manufacturer reply of exactly "PRIBERO" and a device name of exactly "2450"
            // are accepted.
            if (manufacturer != "PRIBERO")
            {
                throw new NotSupportedException("Unsupported device.");
            }

            String deviceName = await Protocol.QueryDeviceNameAsync(
                cancellationToken).ConfigureAwait(false);
            // Only support the DI-245
            if (deviceName != "2450")
            {
                throw new NotSupportedException("Unsupported device.");
            }

            // Keeps only the first 8 characters. A shorter reply makes Substring throw
            // ArgumentOutOfRangeException before Serial changes.
            String serial = (await Protocol.QuerySerialAsync(
                cancellationToken).ConfigureAwait(false)).Substring(0, 8);
            Serial = serial;

            Int32 firmwareRev = await Protocol.QueryFirmwareRevisionAsync(
                cancellationToken).ConfigureAwait(false);
            // Once set to a nonzero value, InitializeAsync no longer re-queries the device. If the
            // calibration query fails, Serial and FirmwareRevision keep their new values.
            FirmwareRevision = firmwareRev;

            DateTime calDate = await Protocol.QueryCalibrationDateAsync(
                cancellationToken).ConfigureAwait(false);
            CalibrationDate = calDate;
        }

        /// <summary>
        /// Gets the supported base clocks of the device.
        /// </summary>
        public IReadOnlyIndexerProperty<Double> SupportedBaseClocks { get; protected set; }
        /// <summary>
        /// Gets the base clock setting of the device.
        /// </summary>
        public Double BaseClock => SupportedBaseClocks[0];
        /// <summary>
        /// Gets the range of supported clock divisors used in determining sample rates for the device.
        /// </summary>
        public IReadOnlyIndexerProperty<IReadOnlyRange<Double>> SupportedClockDivisorsRange { get; protected set; }
        /// <summary>
        /// Gets or sets the clock divisors used in determining sample rates for the device.
        /// </summary>
        public IndexerProperty<Double> ClockDivisors { get; protected set; }

        /// <summary>
        /// Initializes, if necessary, then starts acquiring data from the device asynchronously.
        /// </summary>
        public async Task AcquisitionStartAsync() =>
            await AcquisitionStartAsync(true, CancellationToken.None).ConfigureAwait(false);
        /// <summary>
        /// Initializes, if necessary, then starts acquiring data from the device asynchronously.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
        public async Task AcquisitionStartAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            await AcquisitionStartAsync(true, cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Initializes, if required, then starts acquiring data from the device asynchronously.
        /// </summary>
        /// <param name="initialize">A Boolean value to force device initialization before acquisition.</param>
        public async Task AcquisitionStartAsync(Boolean initialize) =>
            await AcquisitionStartAsync(initialize, CancellationToken.None).ConfigureAwait(false);
        /// <summary>
        /// Initializes, if required, then starts acquiring data from the device asynchronously.
        /// </summary>
        /// <param name="initialize">A Boolean value to force device initialization before acquisition.</param>
        /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
        public async Task AcquisitionStartAsync(Boolean initialize, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (Protocol == null)
            {
                throw new MemberAccessException("Missing Protocol.");
            }

            // A second start while acquiring returns without re-initializing, even when initialize
            // is true.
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

            await Protocol.AcquisitionStartAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Stops acquiring data from the device asynchronously.
        /// </summary>
        public async Task AcquisitionStopAsync() =>
            await AcquisitionStopAsync(CancellationToken.None).ConfigureAwait(false);
        /// <summary>
        /// Stops acquiring data from the device asynchronously.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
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
        /// Gets a value indicating whether the device is acquiring data.
        /// </summary>
        public Boolean IsAcquiring
        {
            get
            {
                // After Dispose clears Protocol, this throws instead of returning false, and so
                // does every method that checks IsAcquiring.
                if (Protocol == null)
                {
                    throw new MemberAccessException("Missing Protocol.");
                }

                return Protocol.IsAcquiring;
            }
        }

        /// <summary>
        /// Reads data from the device buffer into the <see cref="DataIn"/> collection of the input channels asynchronously.
        /// </summary>
        public async Task ReadDataAsync() =>
            await ReadDataAsync(CancellationToken.None).ConfigureAwait(false);
        /// <summary>
        /// Reads data from the device buffer into the <see cref="DataIn"/> collection of the input channels asynchronously.
        /// </summary>
        /// <param name="cancellationToken">A cancellation token to cancel the operation.</param>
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

            // Channels receive samples only when the protocol read returns a positive count.
            if (await Protocol.ReadDataAsync(_ReadDataBuffer, 0, 1, cancellationToken).ConfigureAwait(false) > 0)
            {
                for (Int32 i = 0; i < mChannelsIn.Count; i++)
                {
                    var channel = mChannelsIn[i];
                    var channelExceptions = channel as IExceptionsIn;
                    if (channelExceptions == null)
                    {
                        // Each channel takes its sample from the buffer slot recorded when the
                        // scan list was built.
                        channel.DataIn.Add(channel.ConvertFromRawData(_ReadDataBuffer[_ScanListOffsets[i]]));
                    }
                    else
                    {
                        try
                        {
                            channel.DataIn.Add(channel.ConvertFromRawData(_ReadDataBuffer[_ScanListOffsets[i]]));
                            if (channelExceptions.IsExceptionsInEnabled)
                            {
                                // A null entry per good sample keeps ExceptionsIn aligned
                                // index-for-index with DataIn.
                                channelExceptions.ExceptionsIn.Add(null);
                            }
                        }
                        catch (Pribero.Exceptions.ThermocoupleException ex)
                        {
                            // A thermocouple fault still adds a converted fixed raw value, so
                            // DataIn grows by one entry on every read.
                            channel.DataIn.Add(channel.ConvertFromRawData(-32767));
                            if (channelExceptions.IsExceptionsInEnabled)
                            {
                                channelExceptions.ExceptionsIn.Add(ex);
                            }
                        }
                        catch (Pribero.Exceptions.ThermocoupleCjcException ex)
                        {
                            // A cold-junction fault uses a different fixed raw value, so the two
                            // faults stay distinguishable in DataIn.
                            channel.DataIn.Add(channel.ConvertFromRawData(32766));
                            if (channelExceptions.IsExceptionsInEnabled)
                            {
                                channelExceptions.ExceptionsIn.Add(ex);
                            }
                        }
                    }
                }
            }
        }
    }
}
