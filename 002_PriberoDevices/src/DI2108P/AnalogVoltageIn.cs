/*
 * Models a DI-2108P analog voltage input with five hardware ranges, three bipolar and two
 * unipolar, starting at ±10 V. It accepts last, minimum, maximum and average acquisition modes. A
 * signed 16-bit sample is converted by mapping the full count span onto the selected
 * HardwareRange, which also serves as DataRange.
 */
using System;
using System.Collections.Generic;

using Pribero.Collections;

using Pribero.Protocols;
using Pribero.Protocols.DI2108P;

using IChannel = Pribero.Devices.IChannel;


namespace Pribero.Devices.DI2108P
{
    /// <summary>
    /// Represents an analog voltage input channel on a DI-2108P.
    /// </summary>
    public class AnalogVoltageIn : ChannelIn, IAnalogVoltage, Dynamic.IAnalogVoltage
    {
        protected IReadOnlyRange<double> mCountRange;


        public AnalogVoltageIn(int channelNumber)
        {
            // The check subtracts 1 first, so channel numbers here are one higher than the
            // protocol's analog indices. For example, channel 1 checks index 0.
            if (!Protocols.DI2108P.Protocol.AnalogChannelsRange.ContainsValue(channelNumber - 1)) throw new ArgumentOutOfRangeException(nameof(channelNumber));

            Number = channelNumber;
            SupportedHardwareRanges = new ReadOnlyIndexerProperty<IReadOnlyRange<double>>(new List<IReadOnlyRange<double>>
            {
                new ReadOnlyRange<double>(-10, 10),
                new ReadOnlyRange<double>(-5, 5),
                new ReadOnlyRange<double>(-2.5, 2.5),
                new ReadOnlyRange<double>(0, 10),
                new ReadOnlyRange<double>(0, 5),
            });
            // A new Range built from the first entry (-10..10). HardwareRange is settable and
            // drives DataRange.
            HardwareRange = new Range<double>(SupportedHardwareRanges[0]);
            mCountRange = new ReadOnlyRange<double>(-32768, 32767);
            SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(new List<Type> { typeof(LastSample), typeof(MinimumSample), typeof(MaximumSample), typeof(AverageSample) });
        }

        public override IReadOnlyRange<double> DataRange { get { return HardwareRange; } }
        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedHardwareRanges { get; protected set; }
        public Range<Double> HardwareRange { get; set; }

        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Devices.Dynamic.IAnalogVoltage.SupportedHardwareRanges { get { return DynamicSupportedHardwareRanges; } }

        /// <summary>
        /// -32768 and 32767 are the ends of mCountRange, so they land on the lower and upper ends
        /// of HardwareRange.
        /// </summary>
        public override Double ConvertFromRawData(Int16 sample) => mCountRange.TransposeValueBetweenRanges(sample, DataRange);


        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedHardwareRanges { get { return SupportedHardwareRanges; } }

        private AnalogVoltageIn() { }
    }
}
