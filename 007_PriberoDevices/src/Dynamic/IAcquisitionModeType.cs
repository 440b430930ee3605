/*
 * Exposes only the allowed sample-count range; it has no settable Samples count.
 */
using Pribero.Collections;

namespace Pribero.Devices.Dynamic
{
    public interface IAcquisitionModeType
    {
        IReadOnlyRange<int> SupportedSamplesRange { get; }
    }
}
