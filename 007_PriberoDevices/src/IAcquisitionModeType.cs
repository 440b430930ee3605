/*
 * Holds a settable sample count together with the range of counts that the mode accepts.
 */
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface IAcquisitionModeType
    {
        IReadOnlyRange<int> SupportedSamplesRange { get; }
        int Samples { get; set; }
    }
}
