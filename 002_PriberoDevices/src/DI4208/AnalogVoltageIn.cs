/*
 * Describes one DI4208 analog voltage input channel: which channel numbers are allowed, which
 * symmetric input ranges can be selected, which acquisition modes it accepts, and how a raw 16-bit
 * sample becomes a value in the selected range. ConvertFromRawData maps a sample from the full
 * short range onto DataRange, which always returns HardwareRange.
 */
using System;
using System.Collections.Generic;

using Pribero.Collections;
using Pribero.Devices.Dynamic;
using Protocol = Pribero.Protocols.DI4208.Protocol;

namespace Pribero.Devices.DI4208
{
    public class AnalogVoltageIn : ChannelIn, IAnalogVoltage, IChannel, Dynamic.IAnalogVoltage
    {
        protected IReadOnlyRange<double> mCountRange;

        public AnalogVoltageIn(int channelNumber)
        {
            // channelNumber is one-based while the protocol range is zero-based, so the value is
            // shifted down by one before the check.
            if (!Protocol.AnalogChannelsRange.ContainsValue(channelNumber - 1))
            {
                throw new ArgumentOutOfRangeException("channelNumber");
            }

            Number = channelNumber;
            SupportedHardwareRanges = new ReadOnlyIndexerProperty<IReadOnlyRange<double>>(new List<IReadOnlyRange<double>>()
            {
                new ReadOnlyRange<double>(-100.0, 100.0),
                new ReadOnlyRange<double>(-50.0, 50.0),
                new ReadOnlyRange<double>(-20.0, 20.0),
                new ReadOnlyRange<double>(-10.0, 10.0),
                new ReadOnlyRange<double>(-5.0, 5.0),
                new ReadOnlyRange<double>(-2.0, 2.0)
            });

            // Defaults to the first and widest supported entry, -100 to 100.
            HardwareRange = new Range<double>(SupportedHardwareRanges[0]);

            // Raw samples span the whole short range, -32768 to 32767.
            mCountRange = new ReadOnlyRange<double>(short.MinValue, short.MaxValue);

            SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(new List<Type>()
            {
                typeof(LastSample),
                typeof(CascadedIntegratorCombFilter),
                typeof(MaximumSample),
                typeof(MinimumSample)
            });
        }

        /// <summary>
        /// This constructor leaves Number, the ranges and the acquisition modes unset.
        /// </summary>
        private AnalogVoltageIn()
        {
        }

        public override IReadOnlyRange<double> DataRange
        {
            get
            {
                return HardwareRange;
            }
        }

        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedHardwareRanges { get; protected set; }

        public Range<double> HardwareRange { get; set; }

        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Dynamic.IAnalogVoltage.SupportedHardwareRanges
        {
            get { return DynamicSupportedHardwareRanges; }
        }

        public override double ConvertFromRawData(short sample)
        {
            // DataRange returns HardwareRange, so changing HardwareRange changes the scaling of
            // every later sample.
            return mCountRange.TransposeValueBetweenRanges(sample, DataRange);
        }

        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedHardwareRanges
        {
            get { return SupportedHardwareRanges; }
        }
    }
}
