/*
 * Describes one DI-2008 thermocouple input channel. The constructor checks the number, lists four
 * acquisition modes and eight thermocouple types, and selects type K. DataRange is the selected
 * type's effective temperature range, so ConvertFromRawData scales each count onto that span. The
 * two extreme raw values throw instead of converting. ThermocoupleType, like AcquisitionMode,
 * accepts only values whose type matches a listed entry.
 */
using System;
using System.Reflection;
using Pribero.Collections;
using Pribero.Protocols.DI2008;

namespace Pribero.Devices.DI2008
{
    /*
     * Models the DI-2008's thermocouple input channel configuration.
     */
    public class ThermocoupleIn : ChannelIn, IThermocouple, IExceptionsIn, Dynamic.IThermocouple
    {
        /// <summary>
        /// Runs from -32767 to 32766, leaving out -32768 and 32767, the two raw values
        /// ConvertFromRawData turns into exceptions.
        /// </summary>
        protected IReadOnlyRange<double> mCountRange;

        /// <summary>
        /// Backing field of ThermocoupleType; it starts as type K, so DataRange begins at -200 to
        /// 1372 degrees Celsius.
        /// </summary>
        protected IThermocoupleType mThermocoupleType;

        public ThermocoupleIn(int channelNumber) : base()
        {
            // The protocol range is tested with channelNumber minus one, so numbering starts one
            // above that range's lowest value.
            if (!Protocol.ThermocoupleChannelsRange.ContainsValue(channelNumber - 1))
                throw new ArgumentOutOfRangeException(nameof(channelNumber));

            Number = channelNumber;

            mCountRange = new ReadOnlyRange<double>(-32767, 32766);

            ExceptionsIn = new System.Collections.Generic.List<Exception>();
            
            SupportedAcquisitionModes = new ReadOnlyIndexerProperty<Type>(
                new System.Collections.Generic.List<Type>
                {
                    typeof(LastSample),
                    typeof(MinimumSample),
                    typeof(MaximumSample),
                    typeof(AverageSample)
                });

            SupportedThermocoupleTypes = new ReadOnlyIndexerProperty<Type>(
                new System.Collections.Generic.List<Type>
                {
                    typeof(ThermocoupleTypeB),
                    typeof(ThermocoupleTypeE),
                    typeof(ThermocoupleTypeJ),
                    typeof(ThermocoupleTypeK),
                    typeof(ThermocoupleTypeN),
                    typeof(ThermocoupleTypeR),
                    typeof(ThermocoupleTypeS),
                    typeof(ThermocoupleTypeT)
                });

            mThermocoupleType = new ThermocoupleTypeK();
        }

        #region implement abstract class
        public override IReadOnlyRange<double> DataRange
        {
            get { return mThermocoupleType.EffectiveTemperatureRange; }
        }
        #endregion

        #region IThermocouple
        public IReadOnlyIndexerProperty<Type> SupportedThermocoupleTypes { get; protected set; }

        public IThermocoupleType ThermocoupleType {
            get { return mThermocoupleType; }
            set
            {
                 if (value == null)
                    throw new ArgumentNullException(nameof(value));
                
                foreach (var type in SupportedThermocoupleTypes)
                {
                    // Subclasses of a listed type are accepted. Any other IThermocoupleType throws
                    // ArgumentOutOfRangeException and the previous type is kept.
                    if (type.GetTypeInfo().IsAssignableFrom(value.GetType().GetTypeInfo()))
                    {
                        mThermocoupleType = value;
                        return;
                    }
                }

                throw new ArgumentOutOfRangeException(nameof(value));
            }
        }
        #endregion
        
        #region IExceptionsIn
        public System.Collections.Generic.IList<System.Exception> ExceptionsIn { get; private set; }
        
        public bool IsExceptionsInEnabled { get; set; }
        #endregion
        
        #region IThermocouple, Dynamic
        IReadOnlyIndexerProperty<Type> Dynamic.IThermocouple.SupportedThermocoupleTypes
        {
            get { return DynamicSupportedThermocoupleTypes; }
        }
        #endregion
        
        public override double ConvertFromRawData(short sample)
        {
            // Both extreme values are tested before scaling, since neither lies in mCountRange.
            if (sample == -32768)
            {
                throw new Exceptions.ThermocoupleException();
            }

            if (sample == 32767)
            {
                throw new Exceptions.ThermocoupleCjcException();
            }

            // With type T selected, the target is -200 to 400 degrees Celsius while the source
            // stays -32767 to 32766.
            return mCountRange.TransposeValueBetweenRanges(sample, DataRange);
        }
        
        #region overridable methods    
        protected IReadOnlyIndexerProperty<Type> DynamicSupportedThermocoupleTypes
        {
            get { return SupportedThermocoupleTypes; }
        }
        #endregion
        
        #region obsolete developer code    
        private ThermocoupleIn() { }
        #endregion
    }
}
