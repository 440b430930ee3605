/*
 * Adds the read-only list of supported ranges next to the settable FrequencyRange.
 */
using Pribero.Devices;
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface IFrequencyRanges : IFrequency
    {
        IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedFrequencyRanges { get; }
    }
}
