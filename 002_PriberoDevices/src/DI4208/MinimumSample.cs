using Pribero.Collections;
using Pribero.Devices.Dynamic;

namespace Pribero.Devices.DI4208
{
    /// <summary>
    /// Represents the mimimum sample sampling mode.
    /// </summary>
    public class MinimumSample : IMinimumSample, IAcquisitionModeType, Dynamic.IAcquisitionModeType
    {
        /// <summary>
        /// The count of samples for one minimum value starts at the protocol's minimum decimation
        /// factor; the range is only reported and is not enforced by the setter.
        /// </summary>
        public MinimumSample()
        {
            SupportedSamplesRange = new ReadOnlyRange<int>(Protocols.DI4208.Protocol.DecimationFactorRange);
            Samples = SupportedSamplesRange.Minimum;
        }

        /// <summary>
        /// Gets or sets an object that represents the number of samples used to acquire a single sample.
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
