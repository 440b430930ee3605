/*
 * Full device contract: it describes capabilities, builds and holds channels, and reads identity
 * through asynchronous calls. SupportedChannels maps each channel type to an allowed range of
 * channel numbers, matching the type and number arguments that ChannelFactory takes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pribero.Collections;

namespace Pribero.Devices
{
    /// <summary>
    /// Specifies the minimum interface for a device
    /// </summary>
    public interface IDevice
    {
        bool SupportsIndependentChannelSampleRates { get; }
        IReadOnlyDictionary<Type, IReadOnlyRange<int>> SupportedChannels { get; }
        /// <summary>
        /// Applies one sample rate across the device's channels, as opposed to the per-channel
        /// setter in IChannelSampleRate.
        /// </summary>
        void SetSampleRateOnChannels(double sampleRate);
        IChannel ChannelFactory(Type type, int channelNumber);
        IList<IChannel> Channels { get; }

        Task InitializeAsync();
        Task InitializeAsync(CancellationToken cancellationToken);
        /// <summary>
        /// Identity strings are exposed as getter-only properties; QueryDeviceAsync is declared
        /// next to them.
        /// </summary>
        string Manufacturer { get; }
        string Model { get; }
        string Serial { get; }
        Task QueryDeviceAsync();
        Task QueryDeviceAsync(CancellationToken cancellationToken);
    }
}
