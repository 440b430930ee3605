/*
 * Channel with a fixed supported sample-rate range; the current rate is read for each device
 * passed in.
 */
using Pribero.Collections;

namespace Pribero.Devices
{
    public interface IReadOnlyChannelSampleRate : IChannel
    {
        IReadOnlyRange<double> SupportedSampleRateRange { get; }
        double GetSampleRate(IDevice device);
    }
}
