/*
 * Models one analog voltage input of a DI4108 device. It validates the channel number, offers six
 * symmetric hardware ranges and allows four acquisition modes. The inherited ChannelIn constructor
 * runs first and sets up the data list, the sample rate range and the default LastSample mode. Raw
 * signed 16-bit samples become volts by rescaling from the count range onto whatever HardwareRange
 * holds at the time of the call, so changing HardwareRange changes every later conversion.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

using Pribero.Collections;
using Pribero.Protocols.DI4108;

namespace Pribero.Devices.DI4108
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "class is sealed")]
    public class AnalogVoltageIn : ChannelIn, IAnalogVoltage, Dynamic.IAnalogVoltage
    {
        #region Protected Fields

        /// <summary>
        /// Span of raw counts a sample can take, the full signed 16-bit range. It is the source
        /// range when converting to volts.
        /// </summary>
        protected IReadOnlyRange<double> mCountRange;

        #endregion

        #region Constructors

        public AnalogVoltageIn(int channelNumber)
        {
            // The protocol range is tested against channelNumber - 1, so accepted numbers sit one
            // above the protocol's values: a range starting at 0 accepts channel 1 as its first.
            if (!Protocol.AnalogChannelsRange.ContainsValue(channelNumber - 1))
            {
                throw new ArgumentOutOfRangeException(nameof(channelNumber));
            }

            Number = channelNumber;

            SupportedHardwareRanges = new ReadOnlyIndexerProperty<IReadOnlyRange<double>>(new List<IReadOnlyRange<double>>
            {
                new ReadOnlyRange<double>(-10, 10), // default
                new ReadOnlyRange<double>(-5, 5),
                new ReadOnlyRange<double>(-2, 2),
                new ReadOnlyRange<double>(-1, 1),
                new ReadOnlyRange<double>(-0.5, 0.5),
                new ReadOnlyRange<double>(-0.2, 0.2),
            });
            // The working range starts as a new Range built from the first entry, ±10 V; DataRange
            // returns it.
            HardwareRange = new Range<double>(SupportedHardwareRanges[0]);

            mCountRange = new ReadOnlyRange<double>(-32768, 32767);

            // The AcquisitionMode setter in ChannelIn accepts only instances assignable to one of
            // these four types.
            SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(new List<Type>
            {
                typeof(LastSample),
                typeof(CascadedIntegratorCombFilter),
                typeof(MaximumSample),
                typeof(MinimumSample)
            });
        }

        private AnalogVoltageIn()
        {
        }

        #endregion

        #region IAnalogVoltage Members

        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedHardwareRanges { get; protected set; }
        public Range<double> HardwareRange { get; set; }

        #endregion

        #region Dynamic

        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Dynamic.IAnalogVoltage.SupportedHardwareRanges
        {
            get { return DynamicSupportedHardwareRanges; }
        }

        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedHardwareRanges
        {
            get { return SupportedHardwareRanges; }
        }

        #endregion

        #region ChannelIn

        public override IReadOnlyRange<double> DataRange
        {
            get { return HardwareRange; }
        }

        public override double ConvertFromRawData(short sample)
        {
            return mCountRange.TransposeValueBetweenRanges(sample, DataRange);
        }

        #endregion
    }
}
