/*
 * Default acquisition mode that ChannelIn gives every new channel, and the only one CounterIn
 * permits. Samples starts at the minimum of Protocol.DecimationFactorRange and is the divisor in
 * GetSampleRate.
 */
namespace Pribero.Devices.DI2108
{
    using Pribero.Collections;
    using Pribero.Protocols.DI2108;
    public class LastSample : ILastSample, Dynamic.IAcquisitionModeType
    {
        public int Samples { get; set; }
        public IReadOnlyRange<int> SupportedSamplesRange { get; protected set; }
        IReadOnlyRange<int> Dynamic.IAcquisitionModeType.SupportedSamplesRange { get { return DynamicSupportedSamplesRange; } }
        public LastSample()
        {
            SupportedSamplesRange = new ReadOnlyRange<int>(Protocol.DecimationFactorRange);
            Samples = SupportedSamplesRange.Minimum;
        }
        protected IReadOnlyRange<int> DynamicSupportedSamplesRange { get { return SupportedSamplesRange; } }
    }
}
