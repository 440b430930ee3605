using Pribero.Collections;
using Pribero.Devices.Dynamic;

namespace Pribero.Devices.DI4208
{
    /// <summary>
    /// Defines an object that represents the last sample sampling mode.
    /// </summary>
    public class LastSample : ILastSample, IAcquisitionModeType, Dynamic.IAcquisitionModeType
    {
        /// <summary>
        /// The sample count starts at the lowest decimation factor the DI4208 protocol allows; the
        /// setter does not check later values against this range.
        /// </summary>
        public LastSample()
        {
            SupportedSamplesRange = new ReadOnlyRange<int>(Protocols.DI4208.Protocol.DecimationFactorRange);
            Samples = SupportedSamplesRange.Minimum;
        }

        /// <summary>
        /// Gets or sets a value that represents the number of samples used to acquire a single sample.
        /// </summary>
        public int Samples { get; set; }

        /// <summary>
        /// Gets an object that represents the sample range supported by the derived mode type.
        /// </summary>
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
