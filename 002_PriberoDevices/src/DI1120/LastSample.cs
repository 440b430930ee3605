/*
 * Holds the sample count for the last-sample acquisition mode, limited to the protocol's
 * decimation factor range and starting at its minimum. ChannelIn creates one as each channel's
 * initial mode, and GetSampleRate divides the clock-derived rate by its Samples. The Dynamic view
 * returns the same range as the static property.
 */
using Pribero.Collections;
using Pribero.Protocols.DI1120;

namespace Pribero.Devices.DI1120
{
    /*
     * LastSample implements IAcquisitionModeType.
     */
    public class LastSample : ILastSample, Dynamic.IAcquisitionModeType
    {
        public LastSample()
        {
            SupportedSamplesRange = new ReadOnlyRange<int>(Protocol.DecimationFactorRange); //number of samples
            Samples = SupportedSamplesRange.Minimum; //number of samples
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
