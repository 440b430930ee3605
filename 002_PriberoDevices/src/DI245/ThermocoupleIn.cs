/*
 * Thermocouple input channel for the DI245 that turns raw samples into temperatures. The selected
 * thermocouple type supplies DataRange, so one raw count converts differently after
 * ThermocoupleType changes. ConvertFromRawData throws on the two Int16 extremes. Any other sample
 * is shifted right by two bits and transposed from mCountRange onto the type's temperature range.
 */
namespace Pribero.Devices.DI245
{
    using System;
    using System.Collections.Generic;
    using System.Reflection;
    using Pribero.Collections;
    using Pribero.Exceptions;
    using Pribero.Protocols.DI245;
    public class ThermocoupleIn : ChannelIn, IThermocouple, IExceptionsIn, Dynamic.IThermocouple
    {
        protected IReadOnlyRange<double> mCountRange;
        protected IThermocoupleType mThermocoupleType;
        /// <summary>
        /// Reads through mThermocoupleType, which the constructor sets to type K, giving a default
        /// range of -200 to 1372.
        /// </summary>
        public override IReadOnlyRange<double> DataRange { get { return mThermocoupleType.EffectiveTemperatureRange; } }
        public IReadOnlyIndexerProperty<Type> SupportedThermocoupleTypes { get; protected set; }
        public IThermocoupleType ThermocoupleType
        {
            get { return mThermocoupleType; }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                else
                {
                    // Same rule as acquisition modes: the value's runtime type must equal or
                    // derive from one listed type, otherwise ArgumentOutOfRangeException.
                    foreach (var thermocoupleType in SupportedThermocoupleTypes)
                    {
                        if (thermocoupleType.GetTypeInfo().IsAssignableFrom(value.GetType().GetTypeInfo()))
                        {
                            mThermocoupleType = value;
                            return;
                        }
                    }
                    throw new ArgumentOutOfRangeException("value");
                }
            }
        }
        public IList<Exception> ExceptionsIn { get; private set; }
        public bool IsExceptionsInEnabled { get; set; }
        IReadOnlyIndexerProperty<Type> Dynamic.IThermocouple.SupportedThermocoupleTypes { get { return DynamicSupportedThermocoupleTypes; } }
        public ThermocoupleIn(int channelNumber)
        {
            if (!Protocol.ThermocoupleChannelsRange.ContainsValue(checked(channelNumber - 1)))
            {
                throw new ArgumentOutOfRangeException("channelNumber");
            }
            else
            {
                Number = channelNumber;
                // Target of the shifted sample: 32760 >> 2 gives 8190 and -32764 >> 2 gives -8191,
                // the two ends of this range.
                mCountRange = new ReadOnlyRange<double>(-8191, 8190);
                // Starts empty; IsExceptionsInEnabled defaults to false.
                ExceptionsIn = new List<Exception> { };
                SupportedThermocoupleTypes = new ReadOnlyIndexerProperty<Type>(new List<Type> { typeof(ThermocoupleTypeB), typeof(ThermocoupleTypeE), typeof(ThermocoupleTypeJ), typeof(ThermocoupleTypeK), typeof(ThermocoupleTypeN), typeof(ThermocoupleTypeR), typeof(ThermocoupleTypeS), typeof(ThermocoupleTypeT) });
                mThermocoupleType = new ThermocoupleTypeK();
            }
        }
        public override double ConvertFromRawData(short sample)
        {
            // The two extremes are never converted: MinValue raises ThermocoupleException and
            // MaxValue raises ThermocoupleCjcException.
            if (sample == Int16.MinValue)
            {
                throw new ThermocoupleException();
            }
            else if (sample == Int16.MaxValue)
            {
                throw new ThermocoupleCjcException();
            }
            else
            {
                sample >>= 2;  // >> sample by two bits to reveal the ADC count
                return mCountRange.TransposeValueBetweenRanges(sample, DataRange);
            }
        }
        protected IReadOnlyIndexerProperty<Type> DynamicSupportedThermocoupleTypes { get { return SupportedThermocoupleTypes; } }
        private ThermocoupleIn() { }
    }
}
