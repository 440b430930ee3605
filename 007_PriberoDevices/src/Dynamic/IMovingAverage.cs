/*
 * Lists the supported averaging factors only; it has no continuity flag and no selected factor.
 */
using Pribero.Collections;

namespace Pribero.Devices.Dynamic
{
    public interface IMovingAverage
    {
        IReadOnlyIndexerProperty<int> SupportedAveragingFactors { get; }
    }
}
