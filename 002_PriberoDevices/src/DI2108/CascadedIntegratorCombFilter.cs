/*
 * Acquisition mode object whose Samples count starts at the smallest value of
 * Protocol.DecimationFactorRange. ChannelIn.GetSampleRate divides the clock-derived rate by this
 * Samples value.
 */
namespace Pribero.Devices.DI2108
{
    using Pribero.Collections;
    using Pribero.Protocols.DI2108;
    public class CascadedIntegratorCombFilter : ICascadedIntegratorCombFilter, Dynamic.IAcquisitionModeType
    {
        /// <summary>
        /// Not checked against SupportedSamplesRange when assigned.
        /// </summary>
        public int Samples { get; set; }
        public IReadOnlyRange<int> SupportedSamplesRange { get; protected set; }
        IReadOnlyRange<int> Dynamic.IAcquisitionModeType.SupportedSamplesRange { get { return DynamicSupportedSamplesRange; } }
        public CascadedIntegratorCombFilter()
        {
            SupportedSamplesRange = new ReadOnlyRange<int>(Protocol.DecimationFactorRange);
            Samples = SupportedSamplesRange.Minimum;
        }
        protected IReadOnlyRange<int> DynamicSupportedSamplesRange { get { return SupportedSamplesRange; } }
    }
}
