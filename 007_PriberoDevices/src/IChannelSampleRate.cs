/*
 * Adds setting a channel's sample rate, with the rate always given for a specific device.
 */
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface IChannelSampleRate : IReadOnlyChannelSampleRate
    {
        void SetSampleRate(IDevice device, double sampleRate);
    }
}
