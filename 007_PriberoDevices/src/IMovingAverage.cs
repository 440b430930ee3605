/*
 * Holds a settable averaging factor; the supported factors come as an indexed list, and a flag
 * marks whether they are continuous.
 */
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface IMovingAverage
    {
        IReadOnlyIndexerProperty<int> SupportedAveragingFactors { get; }
        bool AreSupportedAveragingFactorsContinuous { get; }
        int AveragingFactor { get; set; }
    }
}
