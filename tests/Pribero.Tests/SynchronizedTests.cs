using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LibUsbDotNet.Simulation;
using Pribero.Devices;
using Pribero.Exceptions;
using Xunit;

namespace Pribero.Tests
{
    // Several simulated units run as one acquisition through each Synchronized class: the
    // syncget/syncset/syncstart sequence on every unit, reads of every unit, stop, and the
    // resynchronization after a unit's synchronization error. The units answer syncget 0 and 1
    // with their timing constant, 2 with the last syncstart value and 3 with the constant active
    // since that start.
    [Collection("usb")]
    public class SynchronizedTests
    {
        // Each class with the models of its units in turn (2109 is the DI2108P); Synchronized3
        // with its three models in one group.
        public static TheoryData<Type, string> Classes => new TheoryData<Type, string>
        {
            { typeof(Synchronized1), "2109" },
            { typeof(Devices.DI2108P.Synchronized), "2109" },
            { typeof(Synchronized2), "2008" },
            { typeof(Devices.DI2008.Synchronized), "2008" },
            { typeof(Synchronized3), "4108 1120 4208" },
            { typeof(Devices.DI1120.Synchronized), "1120" },
        };

        // Plugs in one unit per entry of channels, of the models in turn, opens a device on each
        // with that many analog inputs (unit i's input c at i + c / 4 V) at its clock divisor, by
        // default a fast one the model takes, and runs the job.
        static async Task On(string models, int[] channels, Func<List<Unit>, List<IDevice>, Task> job, params double[] divisors)
        {
            var units = new List<Unit>();
            var plugs = new List<IDisposable>();
            var devices = new List<IDevice>();
            try
            {
                for (int i = 0; i < channels.Length; i++)
                {
                    var model = models.Split(' ')[i % models.Split(' ').Length];
                    var unit = Unit.Create(model, model + "SY" + i + "N");
                    units.Add(unit);
                    plugs.Add(UsbBus.Attach(unit));
                    var device = await DeviceTests.Open(unit);
                    devices.Add(device);
                    var analog = device.SupportedChannels.Keys.Single(type => type.Name == "AnalogVoltageIn");
                    for (int c = 1; c <= channels[i]; c++)
                    {
                        device.ChannelFactory(analog, c);
                        unit.Volts[c - 1] = i + c / 4.0;
                    }
                    ((IClockDivisors)device).ClockDivisors[0] = divisors.Length > 0 ? divisors[i] : model == "2008" ? 4 : 6000;
                }
                await job(units, devices);
            }
            finally
            {
                foreach (var device in devices) ((IDisposable)device).Dispose();
                foreach (var plug in plugs) plug.Dispose();
            }
        }

        static T Group<T>(Type type, IEnumerable<IDevice> devices)
        {
            return (T)Activator.CreateInstance(type, devices);
        }

        static IEnumerable<IChannelIn> Inputs(IEnumerable<IDevice> devices)
        {
            return devices.SelectMany(device => device.Channels.OfType<IChannelIn>());
        }

        // Reads until every input of every device holds at least scans values.
        static async Task Read(IStreamingAcquisition group, List<IDevice> devices, int scans)
        {
            while (Inputs(devices).Any(channel => channel.DataIn.Count < scans))
                await group.ReadDataAsync();
        }

        // Every unit holds the timing constant and start value, and streams or not.
        static void Units(List<Unit> units, int constant, int time, bool streaming)
        {
            Assert.All(units, unit => Assert.Equal((constant, time, streaming), (unit.SyncConstant, unit.SyncTime, unit.Streaming)));
        }

        [Theory, MemberData(nameof(Classes))]
        public async Task UnitsStartTogetherStreamTheirInputsAndStop(Type type, string models)
        {
            await On(models, new[] { 1, 2, 2 }, async (units, devices) =>
            {
                var group = Group<IStreamingAcquisition>(type, devices);
                // Constants that differ: their truncated average is set on every unit, and every
                // unit starts with the first unit's last start value with bit 1024 flipped.
                units[0].SyncConstant = 100;
                units[1].SyncConstant = 101;
                units[2].SyncConstant = 103;
                units[0].SyncTime = 1;
                await group.AcquisitionStartAsync();
                Assert.True(group.IsAcquiring);
                Units(units, 101, 1025, true);
                await Read(group, devices, 8);
                await group.AcquisitionStopAsync();
                Assert.False(group.IsAcquiring);
                Units(units, 101, 1025, false);
                for (int i = 0; i < units.Count; i++)
                    foreach (var channel in devices[i].Channels.OfType<IChannelIn>())
                    {
                        double volts = units[i].Volts[channel.Number - 1], count = (channel.DataRange.Maximum - channel.DataRange.Minimum) / 65535;
                        Assert.All(channel.DataIn, value => Assert.InRange(value, volts - count, volts + count));
                    }
            });
        }

        // A unit's "stop 03" makes the next start set the average of the units' constants although
        // it equals the active one; the start after that sets nothing again. The group lists the
        // units in reverse, so the start value comes from the other unit.
        [Theory, MemberData(nameof(Classes))]
        public async Task ASynchronizationErrorMakesTheNextStartResynchronize(Type type, string models)
        {
            await On(models, new[] { 1, 1 }, async (units, devices) =>
            {
                var group = Group<IStreamingAcquisition>(type, Enumerable.Reverse(devices));
                await group.AcquisitionStartAsync();
                Units(units, 0, 1024, true);
                units[1].Trailer = 3;
                var error = await Assert.ThrowsAsync<AggregateException>(() => group.ReadDataAsync());
                Assert.IsType<SynchronizationException>(Assert.Single(error.InnerExceptions));
                await group.AcquisitionStopAsync();
                // The average, 0, is the constant active on both units since the start.
                units[1].SyncConstant = 1;
                await group.AcquisitionStartAsync();
                // 1024 ^ 1024 is 0, which is sent as 1.
                Units(units, 0, 1, true);
                await group.ReadDataAsync();
                await group.AcquisitionStopAsync();
                units[1].SyncConstant = 1;
                await group.AcquisitionStartAsync();
                Assert.Equal(new[] { 0, 1 }, units.Select(unit => unit.SyncConstant));
                await group.AcquisitionStopAsync();
            });
        }

        // The classes that schedule by byte rate read units of equal byte rates on every call:
        // here one input at twice the rate of the other unit's two inputs, also after a restart
        // without initialize.
        [Theory]
        [InlineData(typeof(Synchronized1), "2109", 6000, 6000)]
        [InlineData(typeof(Synchronized2), "2008", 40, 4)]
        [InlineData(typeof(Synchronized3), "1120", 6000, 12000)]
        public async Task UnitsOfEqualByteRatesAreReadOnEveryCall(Type type, string model, double one, double two)
        {
            await On(model, new[] { 1, 2 }, async (units, devices) =>
            {
                var group = Group<IStreamingAcquisition>(type, devices);
                foreach (var initialize in new[] { true, false })
                {
                    await group.AcquisitionStartAsync(initialize);
                    for (int call = 0; call < 4; call++)
                    {
                        var before = Inputs(devices).Select(channel => channel.DataIn.Count).ToList();
                        await group.ReadDataAsync();
                        Assert.All(Inputs(devices).Zip(before), pair => Assert.True(pair.First.DataIn.Count > pair.Second));
                    }
                    await group.AcquisitionStopAsync();
                }
            }, one, two);
        }

        // No devices; a model the class does not take; Synchronized3 with a unit on its external
        // clock; and where the class checks it, firmware below 110 with firmware from 110 on
        // (five units, so that the mixed group has two DI1120).
        [Theory, MemberData(nameof(Classes))]
        public async Task RefusesWhatItCannotSynchronize(Type type, string models)
        {
            var empty = Group<ISynchronized>(type, new IDevice[0]);
            Assert.Equal("No devices.", (await Assert.ThrowsAsync<InvalidOperationException>(() => empty.InitializeAsync())).Message);
            await On(models, new[] { 1, 1, 1, 1, 1 }, async (units, devices) =>
            {
                var other = Unit.Create("2108", "2108SYNX");
                using (UsbBus.Attach(other))
                {
                    var foreign = await DeviceTests.Open(other);
                    var mixed = Group<ISynchronized>(type, devices.Append(foreign));
                    Assert.Equal("Unsupported device type.", (await Assert.ThrowsAsync<NotSupportedException>(() => mixed.InitializeAsync())).Message);
                    ((IDisposable)foreign).Dispose();
                }
                var group = Group<ISynchronized>(type, devices);
                if (type == typeof(Synchronized3))
                {
                    ((IExternalClock)devices[1]).UseExternalClock = true;
                    Assert.Equal("Use of external clock is unsupported.", (await Assert.ThrowsAsync<NotSupportedException>(() => group.InitializeAsync())).Message);
                }
                // The numbered classes check firmware, Synchronized3 that of DI1120 units only.
                if (type.Namespace != "Pribero.Devices") return;
                units[1].Firmware = 0x6D;
                await devices[1].QueryDeviceAsync();
                Assert.Equal("Unsupported combination of firmware revisions.", (await Assert.ThrowsAsync<NotSupportedException>(() => group.InitializeAsync())).Message);
            });
        }
    }
}
