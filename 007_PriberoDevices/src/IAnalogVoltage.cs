/*
 * Analog voltage channel whose HardwareRange is a mutable Range, set from the read-only list of
 * supported ranges.
 */
using System;
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface IAnalogVoltage : IChannel
    {
        IReadOnlyIndexerProperty<IReadOnlyRange<double>> SupportedHardwareRanges { get; }
        Range<double> HardwareRange { get; set; }
    }
}
