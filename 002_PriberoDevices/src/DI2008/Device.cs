/*
 * Configures and runs one data acquisition unit through a protocol object: it validates a
 * user-built list of channels, turns it into a hardware scan list, streams scan data into each
 * input channel, and does single-shot digital line reads and writes. Callers create channels with
 * ChannelFactory, then call InitializeAsync, either directly or through AcquisitionStartAsync or
 * the single-scan methods. InitializeAsync splits Channels into mChannelsIn and mChannelsOut and
 * fills the scan-offset table, cached scan width and read buffer. ReadDataAsync depends on that
 * state to map each raw sample to its channel. Nearly every operation first requires Protocol to
 * be set and checks IsAcquiring, which comes from the protocol.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pribero.Collections;
using Pribero.Protocols.Enums;
using DI2008Protocol = Pribero.Protocols.DI2008.Protocol;

namespace Pribero.Devices.DI2008
{
	/// <summary>
	/// The class implements both the Pribero.Devices interfaces and the Pribero.Devices.Dynamic
	/// ones. The Dynamic members are explicit implementations that forward to the same public
	/// values, so both views of the device stay consistent.
	/// </summary>
	public class Device : IConnection, IReadOnlyDeviceBaseClock, IDevice, IClockDivisors, IStreamingAcquisition, ISingleScanIn, ISingleScanOut,
		Pribero.Devices.Dynamic.IReadOnlyDeviceBaseClock, Pribero.Devices.Dynamic.IDevice, Pribero.Devices.Dynamic.IClockDivisors,
		Pribero.Devices.Dynamic.ISingleScanIn, Pribero.Devices.Dynamic.ISingleScanOut, IDisposable
	{
		/// <summary>
		/// Rebuilt from Channels on every InitializeAsync. Its order fixes the order of
		/// _ScanListOffsets and the order in which ReadDataAsync fills channels.
		/// </summary>
		protected IList<ChannelIn> mChannelsIn;
		protected IList<ChannelOut> mChannelsOut;

		/// <summary>
		/// The number of scan-list entries per scan row, cached at initialization. ReadDataAsync
		/// uses it as the stride between rows in _ReadDataBuffer.
		/// </summary>
		private int _CachedChannelsInScan;
		/// <summary>
		/// Parallel to mChannelsIn. Entry i is the position of channel i's sample inside one scan
		/// row, and digital inputs that share one entry get the same offset.
		/// </summary>
		private int[] _ScanListOffsets;
		/// <summary>
		/// Sized from the protocol's maximum packet size in bytes, halved because each sample is a
		/// short. It is allocated on the first initialization and reused afterwards.
		/// </summary>
		private short[] _ReadDataBuffer;
		private bool _disposed;

		/// <summary>
		/// Sets the device limits and defaults without a protocol. Every operation that needs
		/// Protocol throws until the public constructor or the Protocol setter supplies one.
		/// </summary>
		protected Device()
		{
			// Index 0 is used with at most one analog or thermocouple input and index 1 otherwise;
			// see BaseClock.
			SupportedBaseClocks = new ReadOnlyIndexerProperty<double>(
				(IReadOnlyList<double>)new List<double> { DI2008Protocol.BaseClock1, DI2008Protocol.BaseClock2 });
			Manufacturer = "Pribero Instruments, Inc.";
			Model = "DI-2008";
			Serial = "";
			Channels = new List<IChannel>();
			mChannelsIn = new List<ChannelIn>();
			mChannelsOut = new List<ChannelOut>();
			// Analog and thermocouple numbers are the protocol's ranges shifted up by one, so
			// users number them from 1, and InitializeAsync subtracts 1 again when building the
			// scan list. Digital, rate and counter channels use the protocol ranges unchanged.
			SupportedChannels = new Dictionary<Type, IReadOnlyRange<int>>
			{
				{ typeof(AnalogVoltageIn), new ReadOnlyRange<int>(DI2008Protocol.AnalogChannelsRange.Minimum + 1, DI2008Protocol.AnalogChannelsRange.Maximum + 1) },
				{ typeof(ThermocoupleIn), new ReadOnlyRange<int>(DI2008Protocol.ThermocoupleChannelsRange.Minimum + 1, DI2008Protocol.ThermocoupleChannelsRange.Maximum + 1) },
				{ typeof(DigitalIn), new ReadOnlyRange<int>(DI2008Protocol.DigitalChannelsRange) },
				{ typeof(DigitalOut), new ReadOnlyRange<int>(DI2008Protocol.DigitalChannelsRange) },
				{ typeof(FrequencyIn), new ReadOnlyRange<int>(DI2008Protocol.RateChannelsRange) },
				{ typeof(CounterIn), new ReadOnlyRange<int>(DI2008Protocol.CounterChannelsRange) }
			};
			SupportedClockDivisorsRange = new ReadOnlyIndexerProperty<IReadOnlyRange<double>>(
				(IReadOnlyList<IReadOnlyRange<double>>)new List<IReadOnlyRange<double>>
				{
					new ReadOnlyRange<double>(DI2008Protocol.ScanRateRange.Minimum, DI2008Protocol.ScanRateRange.Maximum)
				});
			// The single divisor starts at the largest allowed value. The setter rounds away from
			// zero before storing, so 12.5 becomes 13 and 12.4 becomes 12, which also makes the
			// later int cast in InitializeAsync exact.
			ClockDivisors = new IndexerProperty<double>(
				(IList<double>)new List<double> { DI2008Protocol.ScanRateRange.Maximum },
				(IndexerPropertyGet<double>)null,
				new IndexerPropertySet<double>((source, index, value) =>
				{
					// The device only accepts whole clock divisors
					source[index] = Math.Round(value, MidpointRounding.AwayFromZero);
				}),
				(IndexerPropertyCount<double>)null);
			// Single-scan support is limited to digital lines, and SingleScanIn and SingleScanOut
			// compare each channel's exact runtime type against these lists.
			SupportedSingleScanInChannelTypes = new ReadOnlyIndexerProperty<Type>((IReadOnlyList<Type>)new List<Type> { typeof(DigitalIn) });
			SupportedSingleScanOutChannelTypes = new ReadOnlyIndexerProperty<Type>((IReadOnlyList<Type>)new List<Type> { typeof(DigitalOut) });
			FirmwareRevision = 0;
			_CachedChannelsInScan = 0;
		}

		public Device(DI2008Protocol protocol) : this()
		{
			// Throws ArgumentNullException for a null protocol.
			Protocol = protocol ?? throw new ArgumentNullException("protocol");

			// Reads the serial early only when the connection can report it without a device
			// query. A NotSupportedException leaves Serial as the empty string set by the
			// parameterless constructor, and QueryDeviceAsync overwrites it later.
			IPassiveSerial passiveSerial = Protocol.Connection as IPassiveSerial;
			if (passiveSerial != null)
			{
				try
				{
					Serial = passiveSerial.GetSerial();
				}
				catch (NotSupportedException)
				{
				}
			}
		}

		// Connection

		public bool IsConnected
		{
			// Connection state belongs entirely to the protocol's connection object; the device
			// keeps no flag of its own.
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

		// Device

		public bool SupportsIndependentChannelSampleRates
		{
			// All input channels share one sample rate, which InitializeAsync enforces.
			get { return false; }
		}

		public void SetSampleRateOnChannels(double sampleRate)
		{
			// Because rates are shared, the requested rate goes through the
			// ClosestMatchSampleRate2 helper for the input channels as a group.
			ClosestMatchSampleRate2.SetSampleRateOnInputChannels(this, sampleRate);
		}

		public IReadOnlyDictionary<Type, IReadOnlyRange<int>> SupportedChannels { get; protected set; }

		/// <summary>
		/// Validates the arguments in a fixed order: null type, unsupported type, channel number
		/// out of that type's range, then acquisition in progress. Each failure throws before
		/// Channels is touched.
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

			// Reuse a channel of the same type and number if one already exists
			foreach (IChannel existing in Channels)
			{
				if (existing.Number == channelNumber && existing.GetType() == type)
				{
					return existing;
				}
			}

			IChannel channel;
			// Only exact types that are keys in SupportedChannels get past the checks above, so
			// one branch of this chain always matches them.
			if (typeof(AnalogVoltageIn).IsAssignableFrom(type))
			{
				channel = new AnalogVoltageIn(channelNumber);
			}
			else if (typeof(ThermocoupleIn).IsAssignableFrom(type))
			{
				channel = new ThermocoupleIn(channelNumber);
			}
			else if (typeof(DigitalIn).IsAssignableFrom(type))
			{
				channel = new DigitalIn(channelNumber);
			}
			else if (typeof(DigitalOut).IsAssignableFrom(type))
			{
				channel = new DigitalOut(channelNumber);
			}
			else if (typeof(FrequencyIn).IsAssignableFrom(type))
			{
				channel = new FrequencyIn(channelNumber);
			}
			else if (typeof(CounterIn).IsAssignableFrom(type))
			{
				channel = new CounterIn(channelNumber);
			}
			else
			{
				throw new ArgumentOutOfRangeException("type");
			}

			Channels.Add(channel);
			return channel;
		}

		public IList<IChannel> Channels { get; private set; }

		public async Task InitializeAsync()
		{
			await InitializeAsync(CancellationToken.None).ConfigureAwait(false);
		}

		/// <summary>
		/// Validates the channel set, programs the scan list, filters, digital directions, scan
		/// rate, decimation and packet size, and caches the state ReadDataAsync needs. The device
		/// is only queried the first time, while FirmwareRevision is still 0. On any validation
		/// failure it throws, and hardware settings already sent before the failure stay as they
		/// were sent.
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
			if (FirmwareRevision == 0)
			{
				await QueryDeviceAsync(cancellationToken);
			}
			// The divisor can be set freely through ClockDivisors, so it is checked against the
			// supported range here, after rounding.
			if (!SupportedClockDivisorsRange[0].ContainsValue(ClockDivisors[0]))
			{
				throw new NotSupportedException("Invalid device clock divisor.");
			}

			// Split the channels into inputs and outputs
			mChannelsIn.Clear();
			mChannelsOut.Clear();
			foreach (IChannel channel in Channels)
			{
				if (channel is ChannelIn)
				{
					mChannelsIn.Add((ChannelIn)channel);
				}
				else if (channel is ChannelOut)
				{
					mChannelsOut.Add((ChannelOut)channel);
				}
				else
				{
					// A channel that derives from neither ChannelIn nor ChannelOut stops
					// initialization. At that point mChannelsIn and mChannelsOut are only partly
					// filled.
					throw new NotSupportedException("Unsupported channel type.");
				}
			}

			bool hasDigital = false;
			bool hasRate = false;
			bool hasCounter = false;
			// Stays 1 when there are no inputs, so the decimation setting and the
			// bytes-per-interval division below still get a valid value.
			int aqmSamples = 1;

			// Validate the input channels
			if (mChannelsIn.Count > 0)
			{
				foreach (ChannelIn channel in mChannelsIn)
				{
					// Each input's sample count must lie within its own acquisition mode's range.
					// Only the first channel's count is later sent as the decimation factor.
					if (!channel.AcquisitionMode.SupportedSamplesRange.ContainsValue(channel.AcquisitionMode.Samples))
					{
						throw new NotSupportedException("Invalid acquisition mode samples.");
					}
				}

				// The first input's rate is the reference. It must be supported, and every other
				// input must match it exactly.
				double sampleRate = mChannelsIn[0].GetSampleRate(this);
				if (!((Pribero.Devices.Dynamic.IReadOnlyChannelSampleRate)mChannelsIn[0]).GetSupportedSampleRateRange((IDevice)this).ContainsValue(sampleRate))
				{
					throw new NotSupportedException("Unsupported channel sample rate.");
				}
				aqmSamples = mChannelsIn[0].AcquisitionMode.Samples;

				for (int i = 0; i < mChannelsIn.Count; i++)
				{
					ChannelIn current = mChannelsIn[i];

					if (sampleRate != current.GetSampleRate(this))
					{
						throw new NotSupportedException("Independent sample rates not supported.");
					}

					// Analog voltage and thermocouple channels share the same inputs
					for (int j = i + 1; j < mChannelsIn.Count; j++)
					{
						ChannelIn other = mChannelsIn[j];
						// A pair conflicts when both have the same number and the same type, or
						// when one is analog voltage and the other is thermocouple on the same
						// number, because those two kinds share physical inputs.
						if (current.Number == other.Number &&
							(current.GetType() == other.GetType() ||
							 (current is IAnalogVoltage && other is IThermocouple) ||
							 (current is IThermocouple && other is IAnalogVoltage)))
						{
							throw new NotSupportedException("Duplicate channels.");
						}
					}

					if (current is FrequencyIn frequency)
					{
						// Once one frequency channel passes, hasRate is true, and later frequency
						// channels skip the averaging and range checks.
						if (!hasRate)
						{
							// The averaging factor is only bounded by the first and last entries
							// of SupportedAveragingFactors; values in between are not checked for
							// membership.
							if (frequency.AveragingFactor < frequency.SupportedAveragingFactors[0] ||
								frequency.AveragingFactor > frequency.SupportedAveragingFactors[frequency.SupportedAveragingFactors.Count - 1])
							{
								throw new NotSupportedException("Invalid averaging factor.");
							}
							for (int k = 0, count = frequency.SupportedFrequencyRanges.Count; k < count; k++)
							{
								// The requested frequency range must compare equal to one of the
								// supported ranges, so a range lying between two supported ones is
								// rejected.
								if (((IComparable<IReadOnlyRange<double>>)frequency.SupportedFrequencyRanges[k]).CompareTo(frequency.FrequencyRange) == 0)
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
					else if (current is CounterIn)
					{
						hasCounter = true;
					}
					else if (current is AnalogVoltageIn analog)
					{
						bool rangeSupported = false;
						for (int k = 0, count = analog.SupportedHardwareRanges.Count; k < count; k++)
						{
							if (((IComparable<IReadOnlyRange<double>>)analog.SupportedHardwareRanges[k]).CompareTo(analog.HardwareRange) == 0)
							{
								rangeSupported = true;
								break;
							}
						}
						if (!rangeSupported)
						{
							throw new NotSupportedException("Unsupported hardware range.");
						}
					}
					else if (current is ThermocoupleIn thermocouple)
					{
						IThermocoupleType thermocoupleType = thermocouple.ThermocoupleType;
						bool typeSupported =
							thermocoupleType is IThermocoupleTypeB ||
							thermocoupleType is IThermocoupleTypeE ||
							thermocoupleType is IThermocoupleTypeJ ||
							thermocoupleType is IThermocoupleTypeK ||
							thermocoupleType is IThermocoupleTypeN ||
							thermocoupleType is IThermocoupleTypeR ||
							thermocoupleType is IThermocoupleTypeS ||
							thermocoupleType is IThermocoupleTypeT;
						if (!typeSupported)
						{
							throw new NotSupportedException("Unsupported thermocouple type.");
						}
					}
				}
			}

			// Validate the output channels; digital lines 2 and 3 double as rate and counter inputs
			for (int i = 0; i < mChannelsOut.Count; i++)
			{
				if ((mChannelsOut[i].Number == 2 && hasRate) || (mChannelsOut[i].Number == 3 && hasCounter))
				{
					throw new NotSupportedException("Channel input/output conflict.");
				}
				for (int j = i + 1; j < mChannelsOut.Count; j++)
				{
					if (mChannelsOut[i].Number == mChannelsOut[j].Number && mChannelsOut[i].GetType() == mChannelsOut[j].GetType())
					{
						throw new NotSupportedException("Duplicate channels.");
					}
				}
			}

			// Counted from Channels, not from mChannelsIn. CountScanChannelsIn never returns less
			// than 1, which keeps the divisions in the packet-size calculation and in
			// ReadDataAsync away from zero.
			_CachedChannelsInScan = CountScanChannelsIn();
			// The flags are reset so they can be reused to track what has already been appended
			// while the scan list is built.
			hasRate = false;
			hasCounter = false;
			hasDigital = false;

			if (_ReadDataBuffer == null)
			{
				_ReadDataBuffer = new short[DI2008Protocol.PacketSizeRange.Maximum / 2];
			}
			_ScanListOffsets = new int[mChannelsIn.Count];

			// Build the scan list; all digital inputs share a single scan list entry
			Protocol.ScanListReset();
			int offset = 0;
			int digitalOffset = 0;
			for (int i = 0; i < mChannelsIn.Count; i++)
			{
				ChannelIn channel = mChannelsIn[i];

				if (channel is AnalogVoltageIn analog)
				{
					// The range is picked by exact equality with HardwareRange.Maximum. If nothing
					// matches, the default set here is kept, and validation above has already
					// required a supported hardware range.
					AnalogRange1 analogRange = AnalogRange1.Bipolar50000;
					double maximum = analog.HardwareRange.Maximum;
					if (maximum == 50d)
					{
						analogRange = AnalogRange1.Bipolar50000;
					}
					else if (maximum == 25d)
					{
						analogRange = AnalogRange1.Bipolar25000;
					}
					else if (maximum == 10d)
					{
						analogRange = AnalogRange1.Bipolar10000;
					}
					else if (maximum == 5d)
					{
						analogRange = AnalogRange1.Bipolar5000;
					}
					else if (maximum == 2.5)
					{
						analogRange = AnalogRange1.Bipolar2500;
					}
					else if (maximum == 1d)
					{
						analogRange = AnalogRange1.Bipolar1000;
					}
					else if (maximum == 0.5)
					{
						analogRange = AnalogRange1.Bipolar500;
					}
					else if (maximum == 0.25)
					{
						analogRange = AnalogRange1.Bipolar250;
					}
					else if (maximum == 0.1)
					{
						analogRange = AnalogRange1.Bipolar100;
					}
					else if (maximum == 0.05)
					{
						analogRange = AnalogRange1.Bipolar50;
					}
					else if (maximum == 0.025)
					{
						analogRange = AnalogRange1.Bipolar25;
					}
					else if (maximum == 0.01)
					{
						analogRange = AnalogRange1.Bipolar10;
					}

					// Sends the zero-based input number, and the filter for that input is set
					// right after its entry is appended.
					Protocol.ScanListAppendChannel(ChannelType1.Analog, channel.Number - 1, analogRange);
					_ScanListOffsets[i] = offset++;
					await SetChannelFilterAsync(channel, cancellationToken).ConfigureAwait(false);
				}
				else if (channel is ThermocoupleIn thermocouple)
				{
					// J is only a fallback. Validation above already rejected any thermocouple
					// type not handled by this chain.
					ThermocoupleRange1 thermocoupleRange = ThermocoupleRange1.J;
					IThermocoupleType thermocoupleType = thermocouple.ThermocoupleType;
					if (thermocoupleType is IThermocoupleTypeB)
					{
						thermocoupleRange = ThermocoupleRange1.B;
					}
					else if (thermocoupleType is IThermocoupleTypeE)
					{
						thermocoupleRange = ThermocoupleRange1.E;
					}
					else if (thermocoupleType is IThermocoupleTypeJ)
					{
						thermocoupleRange = ThermocoupleRange1.J;
					}
					else if (thermocoupleType is IThermocoupleTypeK)
					{
						thermocoupleRange = ThermocoupleRange1.K;
					}
					else if (thermocoupleType is IThermocoupleTypeN)
					{
						thermocoupleRange = ThermocoupleRange1.N;
					}
					else if (thermocoupleType is IThermocoupleTypeR)
					{
						thermocoupleRange = ThermocoupleRange1.R;
					}
					else if (thermocoupleType is IThermocoupleTypeS)
					{
						thermocoupleRange = ThermocoupleRange1.S;
					}
					else if (thermocoupleType is IThermocoupleTypeT)
					{
						thermocoupleRange = ThermocoupleRange1.T;
					}

					Protocol.ScanListAppendChannel(ChannelType1.Thermocouple, channel.Number - 1, thermocoupleRange);
					_ScanListOffsets[i] = offset++;
					await SetChannelFilterAsync(channel, cancellationToken).ConfigureAwait(false);
				}
				else if (channel is DigitalIn)
				{
					if (!hasDigital)
					{
						Protocol.ScanListAppendChannel(ChannelType1.Digital);
						hasDigital = true;
						digitalOffset = offset;
						_ScanListOffsets[i] = offset++;
					}
					else
					{
						_ScanListOffsets[i] = digitalOffset;
					}
				}
				else if (!hasRate && channel is FrequencyIn frequency)
				{
					RateRange1 rateRange = RateRange1.Rate50000;
					double maximum = frequency.FrequencyRange.Maximum;
					// Picks the smallest hardware range whose limit is at least the requested
					// maximum. A 150 maximum gives Rate200, and anything above 50000 keeps the
					// Rate50000 default.
					if (maximum <= 10d)
					{
						rateRange = RateRange1.Rate10;
					}
					else if (maximum <= 20d)
					{
						rateRange = RateRange1.Rate20;
					}
					else if (maximum <= 50d)
					{
						rateRange = RateRange1.Rate50;
					}
					else if (maximum <= 100d)
					{
						rateRange = RateRange1.Rate100;
					}
					else if (maximum <= 200d)
					{
						rateRange = RateRange1.Rate200;
					}
					else if (maximum <= 500d)
					{
						rateRange = RateRange1.Rate500;
					}
					else if (maximum <= 1000d)
					{
						rateRange = RateRange1.Rate1000;
					}
					else if (maximum <= 2000d)
					{
						rateRange = RateRange1.Rate2000;
					}
					else if (maximum <= 5000d)
					{
						rateRange = RateRange1.Rate5000;
					}
					else if (maximum <= 10000d)
					{
						rateRange = RateRange1.Rate10000;
					}
					else if (maximum <= 20000d)
					{
						rateRange = RateRange1.Rate20000;
					}
					else if (maximum <= 50000d)
					{
						rateRange = RateRange1.Rate50000;
					}

					Protocol.ScanListAppendChannel(ChannelType1.Rate, rateRange);
					hasRate = true;
					_ScanListOffsets[i] = offset++;
					await Protocol.SetRateChannelMovingAverageAsync(((IMovingAverage)channel).AveragingFactor, cancellationToken);
				}
				else if (!hasCounter && channel is CounterIn)
				{
					Protocol.ScanListAppendChannel(ChannelType1.Counter);
					hasCounter = true;
					_ScanListOffsets[i] = offset++;
				}
			}

			// Digital lines used as outputs
			bool[] digitalStates = new bool[DI2008Protocol.DigitalChannelsRange.Maximum + 1];
			for (int i = 0; i < digitalStates.Length; i++)
			{
				digitalStates[i] = false;
			}
			foreach (ChannelOut channel in mChannelsOut)
			{
				digitalStates[channel.Number] = true;
			}

			// The scan list is sent only when there are inputs, but line directions, scan rate and
			// decimation are always sent, so an output-only setup still configures the lines.
			if (mChannelsIn.Count > 0)
			{
				await Protocol.SendScanListAsync(cancellationToken).ConfigureAwait(false);
			}
			await Protocol.SetDioStatesAsync(digitalStates, cancellationToken).ConfigureAwait(false);
			await Protocol.SetScanRateAsync((int)ClockDivisors[0], cancellationToken).ConfigureAwait(false);
			await Protocol.SetDecimationFactorAsync(aqmSamples, cancellationToken).ConfigureAwait(false);

			// Pick the smallest packet size that keeps up with the data rate and widen the read timeout if needed
			((IStreamRead)Protocol.Connection).ReadTimeout = 8000;
			// Works out the scan rate times the number of scan entries, divides by the decimation
			// factor, doubles for two bytes per sample, then divides by ten. With a rate of 200, 4
			// entries and decimation 1 this gives 200 * 4 / 1 / 10 * 2 = 160.
			double bytesPerInterval = BaseClock / ClockDivisors[0] * _CachedChannelsInScan / aqmSamples / 10d * 2d;
			bool packetSizeSet = false;
			// Tries sizes from the minimum, doubling each time, below the maximum, and picks the
			// first where bytesPerInterval is less than twice the size. For 160 that is the first
			// size above 80.
			for (int packetSize = DI2008Protocol.PacketSizeRange.Minimum; packetSize < DI2008Protocol.PacketSizeRange.Maximum; packetSize *= 2)
			{
				if (bytesPerInterval < packetSize * 2)
				{
					await Protocol.SetPacketSizeAsync(packetSize, cancellationToken).ConfigureAwait(false);
					// For packetSize 128 and a rate of 200 this gives 128 / 400 * 8 * 1000 = 2560,
					// which stays under the 8000 baseline, so the timeout is not changed.
					double timeout = packetSize / (BaseClock / ClockDivisors[0] * 2d) * 8d * 1000d;
					if (timeout > 8000d)
					{
						((IStreamRead)Protocol.Connection).ReadTimeout = (int)timeout;
					}
					packetSizeSet = true;
					break;
				}
			}
			// When no smaller size is large enough, including the case where the doubling passes
			// the maximum, the maximum packet size is used and the timeout stays at the baseline.
			if (!packetSizeSet)
			{
				await Protocol.SetPacketSizeAsync(DI2008Protocol.PacketSizeRange.Maximum, cancellationToken).ConfigureAwait(false);
			}
		}

		/// <summary>
		/// Maps the channel's acquisition mode to the hardware filter for its zero-based input. A
		/// mode outside these four sends nothing and leaves the hardware filter unchanged.
		/// </summary>
		private async Task SetChannelFilterAsync(ChannelIn channel, CancellationToken cancellationToken)
		{
			var acquisitionMode = channel.AcquisitionMode;
			if (acquisitionMode is ILastSample)
			{
				await Protocol.SetFilterAsync(channel.Number - 1, FilterMode2.LastPoint, cancellationToken).ConfigureAwait(false);
			}
			else if (acquisitionMode is IAverageSample)
			{
				await Protocol.SetFilterAsync(channel.Number - 1, FilterMode2.Average, cancellationToken).ConfigureAwait(false);
			}
			else if (acquisitionMode is IMaximumSample)
			{
				await Protocol.SetFilterAsync(channel.Number - 1, FilterMode2.Maximum, cancellationToken).ConfigureAwait(false);
			}
			else if (acquisitionMode is IMinimumSample)
			{
				await Protocol.SetFilterAsync(channel.Number - 1, FilterMode2.Minimum, cancellationToken).ConfigureAwait(false);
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
		/// Confirms the manufacturer and model strings, then stores the serial and firmware
		/// revision. A nonzero revision stops InitializeAsync from querying the device again.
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
			if (await Protocol.QueryDeviceNameAsync(cancellationToken).ConfigureAwait(false) != "2008")
			{
				throw new NotSupportedException("Unsupported device.");
			}

			// Keeps only the first 8 characters. A shorter reply makes Substring throw
			// ArgumentOutOfRangeException, and in that case Serial and FirmwareRevision are left
			// unchanged.
			string serial = (await Protocol.QuerySerialAsync(cancellationToken).ConfigureAwait(false)).Substring(0, 8);
			Serial = serial;

			int firmwareRevision = await Protocol.QueryFirmwareRevisionAsync(cancellationToken).ConfigureAwait(false);
			FirmwareRevision = firmwareRevision;
		}

		// Clock

		public IReadOnlyIndexerProperty<double> SupportedBaseClocks { get; protected set; }

		/// <summary>
		/// Computed from the current Channels on every read, not from the initialized lists. Adding
		/// or removing analog or thermocouple inputs therefore changes the clock used in later rate
		/// and packet-size calculations.
		/// </summary>
		public double BaseClock
		{
			get
			{
				if (CountAnalogChannelsIn() <= 1)
				{
					return SupportedBaseClocks[0];
				}
				return SupportedBaseClocks[1];
			}
		}

		public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedClockDivisorsRange { get; protected set; }

		public IndexerProperty<double> ClockDivisors { get; protected set; }

		// Streaming acquisition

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
		/// Calling this while already acquiring returns without error and without reinitializing.
		/// With initialize false, the state from the last InitializeAsync is used as it stands.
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
			// Checked after the optional initialization, so an output-only configuration can be
			// initialized but cannot start streaming.
			if (mChannelsIn.Count == 0)
			{
				throw new InvalidOperationException("No input channels.");
			}
			await Protocol.AcquisitionStartAsync(cancellationToken).ConfigureAwait(false);
		}

		public async Task AcquisitionStopAsync()
		{
			await AcquisitionStopAsync(CancellationToken.None).ConfigureAwait(false);
		}

		public async Task AcquisitionStopAsync(CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			if (Protocol == null)
			{
				throw new MemberAccessException("Missing Protocol.");
			}
			// No state check is made, and stopping when not acquiring is left to the protocol.
			await Protocol.AcquisitionStopAsync(cancellationToken).ConfigureAwait(false);
		}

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
		/// Needs a prior InitializeAsync so that the buffer, scan offsets and cached width match
		/// the configured scan list.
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

			// Asks for as many whole scans as fit in the buffer, and scans is the number actually
			// returned. Only the first scans * width shorts are read below.
			int scans = await Protocol.ReadDataAsync(_ReadDataBuffer, 0, _ReadDataBuffer.Length / _CachedChannelsInScan, cancellationToken).ConfigureAwait(false);
			int samples = scans * _CachedChannelsInScan;

			for (int scanStart = 0; scanStart < samples; scanStart += _CachedChannelsInScan)
			{
				for (int i = 0; i < mChannelsIn.Count; i++)
				{
					ChannelIn channel = mChannelsIn[i];
					// Each channel takes the short at its scan-list offset inside the current row,
					// so digital inputs that share an entry all read the same raw word.
					short raw = _ReadDataBuffer[scanStart + _ScanListOffsets[i]];
					IExceptionsIn exceptionsIn = channel as IExceptionsIn;

					if (exceptionsIn == null)
					{
						// Channels without exception reporting convert directly, and any
						// conversion exception ends the read, leaving data added for earlier rows
						// and channels in place.
						channel.DataIn.Add(channel.ConvertFromRawData(raw));
						continue;
					}

					try
					{
						channel.DataIn.Add(channel.ConvertFromRawData(raw));
						// Adds null for each good sample when exception reporting is enabled, so
						// ExceptionsIn stays index-aligned with DataIn.
						if (exceptionsIn.IsExceptionsInEnabled)
						{
							exceptionsIn.ExceptionsIn.Add(null);
						}
					}
					catch (Pribero.Exceptions.ThermocoupleException ex)
					{
						// A conversion fault still adds one value, the conversion of a fixed raw
						// code, so every channel gains exactly one value per row. The two fault
						// kinds use different codes, and the exception itself is recorded when
						// enabled.
						channel.DataIn.Add(channel.ConvertFromRawData(-32767));
						if (exceptionsIn.IsExceptionsInEnabled)
						{
							exceptionsIn.ExceptionsIn.Add(ex);
						}
					}
					catch (Pribero.Exceptions.ThermocoupleCjcException ex)
					{
						channel.DataIn.Add(channel.ConvertFromRawData(32766));
						if (exceptionsIn.IsExceptionsInEnabled)
						{
							exceptionsIn.ExceptionsIn.Add(ex);
						}
					}
				}
			}
		}

		// Single scan input

		public IReadOnlyIndexerProperty<Type> SupportedSingleScanInChannelTypes { get; protected set; }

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
		/// Reads all digital lines at once and adds 1 or 0 to each digital input by its channel
		/// number. It throws if acquisition is running or if any input is not exactly DigitalIn.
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
			foreach (ChannelIn channel in mChannelsIn)
			{
				if (!SupportedSingleScanInChannelTypes.Contains(channel.GetType()))
				{
					throw new InvalidOperationException("Unsupported input channel type.");
				}
			}

			bool[] values = await Protocol.QueryDioValuesAsync(cancellationToken).ConfigureAwait(false);
			foreach (ChannelIn channel in mChannelsIn)
			{
				channel.DataIn.Add(values[channel.Number] ? 1 : 0);
			}
		}

		// Single scan output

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
		/// Unlike SingleScanIn, this runs during acquisition, where initialization is skipped even
		/// when requested.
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
			// Each output channel must be exactly DigitalOut and must hold at least one queued
			// value in DataOut.
			foreach (ChannelOut channel in mChannelsOut)
			{
				if (!SupportedSingleScanOutChannelTypes.Contains(channel.GetType()))
				{
					throw new InvalidOperationException("Unsupported output channel type.");
				}
			}

			bool[] values = new bool[DI2008Protocol.DigitalChannelsRange.Maximum + 1];
			for (int i = 0; i < values.Length; i++)
			{
				values[i] = false;
			}
			foreach (ChannelOut channel in mChannelsOut)
			{
				// A line is driven high when the byte cast of the channel's oldest queued value is
				// nonzero. Lines without an output channel are written low.
				values[channel.Number] = (byte)channel.DataOut[0] != 0;
			}

			// All lines are written in one call. If it throws, nothing is removed from the queues,
			// so the same values are used on the next attempt.
			await Protocol.SetDioOutputValuesAsync(values, cancellationToken).ConfigureAwait(false);

			// Each output value is consumed once written
			foreach (ChannelOut channel in mChannelsOut)
			{
				channel.DataOut.RemoveAt(0);
			}
		}

		// Dynamic interfaces

		bool Pribero.Devices.Dynamic.IDevice.SupportsIndependentChannelSampleRates
		{
			get { return DynamicSupportsIndependentChannelSampleRates; }
		}

		IReadOnlyDictionary<Type, IReadOnlyRange<int>> Pribero.Devices.Dynamic.IDevice.SupportedChannels
		{
			get { return DynamicSupportedChannels; }
		}

		IReadOnlyIndexerProperty<double> Pribero.Devices.Dynamic.IReadOnlyDeviceBaseClock.SupportedBaseClocks
		{
			get { return DynamicSupportedBaseClocks; }
		}

		IReadOnlyIndexerProperty<IReadOnlyRange<double>> Pribero.Devices.Dynamic.IClockDivisors.SupportedClockDivisorsRange
		{
			get { return DynamicSupportedClockDivisorsRange; }
		}

		IReadOnlyIndexerProperty<Type> Pribero.Devices.Dynamic.ISingleScanIn.SupportedSingleScanInChannelTypes
		{
			get { return DynamicSupportedSingleScanInChannelTypes; }
		}

		IReadOnlyIndexerProperty<Type> Pribero.Devices.Dynamic.ISingleScanOut.SupportedSingleScanOutChannelTypes
		{
			get { return DynamicSupportedSingleScanOutChannelTypes; }
		}

		// Disposal

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The finalizer path passes false, so the protocol object is not touched during
		/// finalization.
		/// </summary>
		~Device()
		{
			Dispose(false);
		}

		/// <summary>
		/// Publicly settable, so it can be replaced after construction. Dispose sets it to null,
		/// after which members that check it throw MemberAccessException.
		/// </summary>
		public DI2008Protocol Protocol { get; set; }

		public int FirmwareRevision { get; protected set; }

		/// <summary>
		/// Counts every input in Channels, counting all digital inputs as a single entry, and
		/// returns at least 1. For [analog 1, digital 0, digital 1, counter 0] it returns 3.
		/// </summary>
		public int CountScanChannelsIn()
		{
			int count = 0;
			bool hasDigital = false;
			foreach (IChannel channel in Channels)
			{
				if (channel is ChannelIn)
				{
					// All digital inputs share one scan list entry
					if (channel is DigitalIn)
					{
						if (hasDigital)
						{
							continue;
						}
						hasDigital = true;
					}
					count++;
				}
			}
			if (count == 0)
			{
				count = 1;
			}
			return count;
		}

		/// <summary>
		/// Counts analog voltage and thermocouple inputs together and returns at least 1, so zero
		/// and one such input both give 1 and both select the first base clock.
		/// </summary>
		public int CountAnalogChannelsIn()
		{
			int count = 0;
			foreach (IChannel channel in Channels)
			{
				if (channel is AnalogVoltageIn || channel is ThermocoupleIn)
				{
					count++;
				}
			}
			if (count == 0)
			{
				count = 1;
			}
			return count;
		}

		/// <summary>
		/// These protected properties are the values the explicit Dynamic interface members return.
		/// They simply read the matching public properties.
		/// </summary>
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

		protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedClockDivisorsRange
		{
			get { return SupportedClockDivisorsRange; }
		}

		protected IReadOnlyIndexerProperty<Type> DynamicSupportedSingleScanInChannelTypes
		{
			get { return SupportedSingleScanInChannelTypes; }
		}

		protected IReadOnlyIndexerProperty<Type> DynamicSupportedSingleScanOutChannelTypes
		{
			get { return SupportedSingleScanOutChannelTypes; }
		}

		/// <summary>
		/// Runs only once. The protocol is disposed and cleared only on an explicit Dispose, and
		/// later calls do nothing because of the _disposed flag.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}
			if (disposing && Protocol != null)
			{
				Protocol.Dispose();
				Protocol = null;
			}
			_disposed = true;
		}
	}
}
