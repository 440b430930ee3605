/*
 * Acquisition mode that publishes the protocol's decimation factor range as the allowed Samples
 * values and starts at that range's minimum. It is ChannelIn's default mode and the only one
 * counters list. Samples is a plain property, and nothing here checks it against
 * SupportedSamplesRange.
 */
using System.Diagnostics.CodeAnalysis;

using Pribero.Collections;
using Pribero.Protocols.DI4108;

namespace Pribero.Devices.DI4108
{
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "class is sealed")]
    public class LastSample : ILastSample, Dynamic.IAcquisitionModeType
    {
        #region Constructors

        public LastSample()
        {
            SupportedSamplesRange = new ReadOnlyRange<int>(Protocol.DecimationFactorRange);
            Samples = SupportedSamplesRange.Minimum;
        }

        #endregion

        #region ILastSample Members

        public int Samples { get; set; }
        public IReadOnlyRange<int> SupportedSamplesRange { get; protected set; }

        #endregion

        #region Dynamic

        /// <summary>
        /// Explicit Dynamic member returning the same range as the public property.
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
