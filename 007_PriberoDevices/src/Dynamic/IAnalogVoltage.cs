/*
 * Lists the supported hardware voltage ranges only; it has no selected range and no channel
 * members.
 */
using Pribero.Collections;

namespace Pribero.Devices.Dynamic
{
    public interface IAnalogVoltage
    {
        IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedHardwareRanges { get; }
    }
}
