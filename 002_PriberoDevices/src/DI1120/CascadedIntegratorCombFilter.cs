/*
 * Holds the sample count for the cascaded integrator comb filter acquisition mode. The count is
 * bounded by the protocol's decimation factor range and starts at its minimum.
 * ChannelIn.AcquisitionMode accepts an instance when the channel lists this type, and
 * ChannelIn.GetSampleRate divides the clock-derived rate by Samples. The Dynamic view returns the
 * same range as the static property.
 */
using Pribero.Collections;
using Pribero.Protocols.DI1120;

namespace Pribero.Devices.DI1120
{
    /*
     * The CascadedIntegratorCombFilter implements IAcquisitionModeType.
     */
    public class CascadedIntegratorCombFilter : ICascadedIntegratorCombFilter, Dynamic.IAcquisitionModeType
    {
        public CascadedIntegratorCombFilter()
        {
            SupportedSamplesRange = new ReadOnlyRange<int>(Protocol.DecimationFactorRange); //number of samples
            Samples = SupportedSamplesRange.Minimum;
        }
        
        #region IAcquisitionModeType
        public int Samples { get; set; }
        
        public IReadOnlyRange<int> SupportedSamplesRange { get; protected set; }
        #endregion
        
        #region IAcquisitionModeType, Dynamic
        IReadOnlyRange<int> Dynamic.IAcquisitionModeType.SupportedSamplesRange
        {
            get { return DynamicSupportedSamplesRange; }
        }
        #endregion
        
        #region overridable methods    
        protected IReadOnlyRange<int> DynamicSupportedSamplesRange
        {
            get { return SupportedSamplesRange; }
        }
        #endregion
    }
}
