/*
 * Minimum-sample acquisition mode. Its sample count is bounded by the protocol's decimation factor
 * range and starts at that range's minimum; the Dynamic interface view returns the same range.
 */
using System;

using Pribero.Collections;

using Pribero.Protocols.DI2108P;

using Dynamic = Pribero.Devices.Dynamic;


namespace Pribero.Devices.DI2108P
{
    public class MinimumSample : IMinimumSample, Dynamic.IAcquisitionModeType
    {
        public MinimumSample()
        {
            SupportedSamplesRange = new ReadOnlyRange<int>(Protocols.DI2108P.Protocol.DecimationFactorRange);
            Samples = SupportedSamplesRange.Minimum;
        }

        /// <summary>
        /// ChannelIn.GetSampleRate divides the channel rate by this count.
        /// </summary>
        public Int32 Samples { get; set; }
        public IReadOnlyRange<Int32> SupportedSamplesRange { get; protected set; }

        IReadOnlyRange<Int32> Dynamic.IAcquisitionModeType.SupportedSamplesRange { get { return DynamicSupportedSamplesRange; } }

        protected IReadOnlyRange<Int32> DynamicSupportedSamplesRange { get { return SupportedSamplesRange; } }
    }
}
