using Pribero.Collections;
using Pribero.Devices.Dynamic;

namespace Pribero.Devices.DI4208
{
    /// <summary>
    /// Represents cascades integrator commb sampling mode
    /// </summary>
    public class CascadedIntegratorCombFilter : ICascadedIntegratorCombFilter, IAcquisitionModeType, Dynamic.IAcquisitionModeType
    {
        /// <summary>
        /// Uses the same DI4208 decimation range as the other modes and starts at its minimum;
        /// Samples is not checked against the range when set.
        /// </summary>
        public CascadedIntegratorCombFilter()
        {
            SupportedSamplesRange = new ReadOnlyRange<int>(Protocols.DI4208.Protocol.DecimationFactorRange);
            Samples = SupportedSamplesRange.Minimum;
        }

        /// <summary>
        /// Gets or sets an object that represents the number of samples.
        /// </summary>
        public int Samples { get; set; }

        public IReadOnlyRange<int> SupportedSamplesRange { get; protected set; }


        IReadOnlyRange<int> Dynamic.IAcquisitionModeType.SupportedSamplesRange
        {
            get { return DynamicSupportedSamplesRange; }
        }
        protected IReadOnlyRange<int> DynamicSupportedSamplesRange
        {
            get { return SupportedSamplesRange; }
        }
    }
}
