/*
 * Cascaded integrator comb filter acquisition mode. It publishes the protocol's decimation factor
 * range as the allowed Samples values and starts Samples at that range's minimum. When this is a
 * channel's mode, ChannelIn.GetSampleRate divides by Samples, so a larger value gives a lower
 * reported rate.
 */
using System.Diagnostics.CodeAnalysis;

using Pribero.Collections;
using Pribero.Protocols.DI4108;

namespace Pribero.Devices.DI4108
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "class is sealed")]
    public class CascadedIntegratorCombFilter : ICascadedIntegratorCombFilter, Dynamic.IAcquisitionModeType
    {
        #region Constructors

        public CascadedIntegratorCombFilter()
        {
            SupportedSamplesRange = new ReadOnlyRange<int>(Protocol.DecimationFactorRange);
            Samples = SupportedSamplesRange.Minimum;
        }

        #endregion

        #region ICascadedIntegratorCombFilter Members

        public int Samples { get; set; }
        public IReadOnlyRange<int> SupportedSamplesRange { get; protected set; }

        #endregion

        #region Dynamic

        /// <summary>
        /// Explicit Dynamic interface member that forwards to the same range object as the public
        /// property.
        /// </summary>
        IReadOnlyRange<int> Dynamic.IAcquisitionModeType.SupportedSamplesRange
        {
            get { return DynamicSupportedSamplesRange; }
        }

        protected IReadOnlyRange<int> DynamicSupportedSamplesRange
        {
            get { return SupportedSamplesRange; }
        }

        #endregion
    }
}
