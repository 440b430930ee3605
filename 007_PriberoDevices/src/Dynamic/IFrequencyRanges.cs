/*
 * Lists the supported frequency ranges only; unlike its namesake, it extends no channel interface.
 */
using Pribero.Collections;

namespace Pribero.Devices.Dynamic
{
    public interface IFrequencyRanges
    {
        IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedFrequencyRanges { get; }
    }
}
