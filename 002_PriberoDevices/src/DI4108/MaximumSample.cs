/*
 * Acquisition mode offered by AnalogVoltageIn. It publishes the protocol's decimation factor range
 * as the allowed Samples values and starts at that range's minimum. ChannelIn.GetSampleRate
 * divides the clock by Samples, so a larger value gives a lower rate.
 */
using System.Diagnostics.CodeAnalysis;

using Pribero.Collections;
using Pribero.Protocols.DI4108;

namespace Pribero.Devices.DI4108
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "class is sealed")]
    public class MaximumSample : IMaximumSample, Dynamic.IAcquisitionModeType
    {
        #region Constructors

        public MaximumSample()
        {
            SupportedSamplesRange = new ReadOnlyRange<int>(Protocol.DecimationFactorRange);
            Samples = SupportedSamplesRange.Minimum;
        }

        #endregion

        #region IMaximumSample Members

        public int Samples { get; set; }
        public IReadOnlyRange<int> SupportedSamplesRange { get; protected set; }

        #endregion

        #region Dynamic

        /// <summary>
        /// Explicit Dynamic member returning the same range object as the public property.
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
