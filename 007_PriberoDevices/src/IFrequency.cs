/*
 * Frequency channel with a settable FrequencyRange, which is a mutable Range<double>.
 */
using System;
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface IFrequency : IChannel
    {
        Range<double> FrequencyRange { get; set; }
    }
}
