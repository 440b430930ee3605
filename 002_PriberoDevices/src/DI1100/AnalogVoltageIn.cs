/*
 * Represents one analog voltage input channel. It checks the channel number, sets a single -10 V
 * to +10 V hardware range, and scales raw 16-bit samples into volts. ConvertFromRawData reduces a
 * sample to a 12-bit count and transposes it from the count range into DataRange. DataRange reads
 * HardwareRange, so assigning HardwareRange changes the scaling of later conversions. The Dynamic
 * interface exposes the same supported-range list as the static one.
 */
using Pribero.Collections;
using Pribero.Protocols.DI1100;
using System.Collections.Generic;

namespace Pribero.Devices.DI1100
{
    public class AnalogVoltageIn : ChannelIn, IAnalogVoltage, Dynamic.IAnalogVoltage
    {

        #region protected
        /// <summary>
        /// Signed 12-bit count span that ConvertFromRawData transposes from.
        /// </summary>
        protected IReadOnlyRange<double> mCountRange;
        #endregion



        public AnalogVoltageIn(int channelNumber)
        {
            // Channel numbers are one-based while the protocol range is zero-based, so channel 1
            // is checked as index 0. The checked block makes int.MinValue throw OverflowException
            // instead of wrapping to a large positive value.
            if (!Protocol.AnalogChannelsRange.ContainsValue(checked(channelNumber-1)))
            {
                throw new System.ArgumentOutOfRangeException("channelNumber");
            }

            Number = channelNumber;
            SupportedHardwareRanges = new ReadOnlyIndexerProperty<IReadOnlyRange<double>>(new List<IReadOnlyRange<double>>() { new ReadOnlyRange<double>(-10.0, 10.0) });
            HardwareRange = new Range<double>(SupportedHardwareRanges[0]);

            mCountRange = new ReadOnlyRange<double>(-2048, 2047);
        }

        /// <summary>
        /// Leaves Number, both range properties and mCountRange unset.
        /// </summary>
        private AnalogVoltageIn() { }


        #region IAnalogVoltage Members


        #region IAnalogVoltage Overrides


        public override IReadOnlyRange<double> DataRange 
        { 
            get
            {
                return HardwareRange;
            } 
        }


        public override double ConvertFromRawData(short sample)
        {
            // Shifting right by 4 drops the low four bits, for example 32752 >> 4 = 2047, which
            // maps to +10 V, and -32768 >> 4 = -2048, which maps to -10 V.
            return mCountRange.TransposeValueBetweenRanges(sample >> 4, DataRange);
        }

        #endregion



        #region IAnalogVoltage


        public IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedHardwareRanges
        {
            get;
            protected set;
        }

        public Range<double> HardwareRange
        {
            get;
            set;
        }


        #endregion


        #endregion



        #region Dynamic IAnalogVoltage Members


        #region IAnalogVoltage Members


        /// <summary>
        /// Resolves through the protected property to the same list the static
        /// SupportedHardwareRanges holds.
        /// </summary>
        IReadOnlyIndexerProperty<IReadOnlyRange<double>> Dynamic.IAnalogVoltage.SupportedHardwareRanges
        {
            get { return DynamicSupportedHardwareRanges; }
        }


        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedHardwareRanges
        {
            get { return SupportedHardwareRanges; }
        }


        #endregion


        #endregion

    }
}
