/*
 * Device capability contracts for a read-only base clock and an adjustable sample rate.
 */
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface IDeviceBaseClockReadOnly : IDevice
    {
        ReadOnlyIndexerProperty<double> SupportedBaseClocks { get; }
        double BaseClock { get; }
    }

    public interface IDeviceSampleRate : IDevice
    {
        /// <summary>
        /// Range of sample rates the device reports as supported.
        /// </summary>
        IReadOnlyRange<double> SupportedSampleRateRange { get; }

        double SampleRate { get; set; }
    }

}
