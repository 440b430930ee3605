/*
 * Asks for the supported sample-rate range for a given device instead of holding it as a fixed
 * property.
 */
using Pribero.Collections;
using Pribero.Devices;

namespace Pribero.Devices.Dynamic
{
    public interface IReadOnlyChannelSampleRate
    {
        /// <summary>
        /// The full namespace-qualified name is required because this namespace declares its own,
        /// smaller IDevice.
        /// </summary>
        IReadOnlyRange<double> GetSupportedSampleRateRange(Pribero.Devices.IDevice device);
    }
}
