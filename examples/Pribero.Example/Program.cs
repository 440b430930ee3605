/*
 * Finds the attached units, queries each one and prints its model, serial and firmware, then
 * streams from the first unit. It takes the first supported channel type that is an analog
 * voltage, builds channels 1 and 2, sets their rate, initializes, starts acquisition, reads three
 * blocks and stops, in that order.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Pribero.Devices;
using Pribero.Misc;

namespace Pribero.Example
{
    // Finds the attached units, then streams two analog inputs of the first one.
    public static class Program
    {
        public static async Task Main()
        {
            var devices = await Discovery.AllDevicesAsync();
            if (devices.Count == 0)
            {
                Console.WriteLine("No units attached.");
                // Cleanup also runs on this early exit, as it does at the end.
                Miscellaneous.AppExitCleanup();
                return;
            }
            foreach (var device in devices)
            {
                await device.QueryDeviceAsync();
                // FirmwareRevision is looked up at run time through dynamic and printed in hex.
                Console.WriteLine("{0}  serial {1}  firmware {2:X}", device.Model, device.Serial, ((dynamic)device).FirmwareRevision);
            }

            var first = devices[0];
            var analog = first.SupportedChannels.Keys.First(type => typeof(IAnalogVoltage).IsAssignableFrom(type));
            var channels = new[] { (IChannelIn)first.ChannelFactory(analog, 1), (IChannelIn)first.ChannelFactory(analog, 2) };
            // Rate is at least 100: a channel minimum of 1 gives 100, a minimum of 200 gives 200.
            first.SetSampleRateOnChannels(Math.Max(100, ((IReadOnlyChannelSampleRate)channels[0]).SupportedSampleRateRange.Minimum));
            await first.InitializeAsync();
            var acquisition = (IStreamingAcquisition)first;
            await acquisition.AcquisitionStartAsync();
            for (int block = 0; block < 3; block++)
            {
                await acquisition.ReadDataAsync();
                // Only the last value of each channel's data is printed per block.
                Console.WriteLine("{0} block {1}:  {2}", first.Model, block + 1,
                    string.Join("  ", channels.Select(c => string.Format(CultureInfo.InvariantCulture, "ch{0} {1:0.000} V", c.Number, c.DataIn.Last()))));
            }
            await acquisition.AcquisitionStopAsync();

            foreach (var device in devices)
            {
                // Every discovered device, not only the streamed one, is disconnected and
                // disposed.
                await ((IConnection)device).DisconnectAsync();
                ((IDisposable)device).Dispose();
            }
            Miscellaneous.AppExitCleanup();
        }
    }
}
