using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LibUsbDotNet.Simulation;
using Pribero.Devices;
using Xunit;

namespace Pribero.Tests
{
    // The sample-rate helpers on real devices: the clock divisor written to the device, the
    // samples count written to the channels, and the rate each channel then reports,
    // BaseClock / (samples * divisor), divided by the scanned channels on the DI2008 and DI2108P.
    [Collection("usb")]
    public class SampleRateTests
    {
        // The two overloads of each helper: every input of a device, and one input.
        static readonly Dictionary<string, (Action<IDevice, double> All, Action<IDevice, IChannelIn, double> One)> Helpers = new Dictionary<string, (Action<IDevice, double>, Action<IDevice, IChannelIn, double>)>
        {
            ["ClosestMatch1"] = (ClosestMatchSampleRate1.SetSampleRateOnInputChannels, ClosestMatchSampleRate1.SetSampleRateOnInputChannel),
            ["ClosestMatch2"] = (ClosestMatchSampleRate2.SetSampleRateOnInputChannels, ClosestMatchSampleRate2.SetSampleRateOnInputChannel),
            ["HigherAcquisitionMode1"] = (HigherAcquisitionModeSampleRate1.SetSampleRateOnInputChannels, HigherAcquisitionModeSampleRate1.SetSampleRateOnInputChannel),
            ["HigherAcquisitionMode2"] = (HigherAcquisitionModeSampleRate2.SetSampleRateOnInputChannels, HigherAcquisitionModeSampleRate2.SetSampleRateOnInputChannel),
        };

        // Plugs in a unit of each model, opens their devices and runs the job on them.
        static async Task On(string[] models, Func<List<Unit>, List<IDevice>, Task> job)
        {
            var units = models.Select(model => Unit.Create(model, model + "RATE")).ToList();
            var plugs = new List<IDisposable>();
            var devices = new List<IDevice>();
            try
            {
                foreach (var unit in units)
                {
                    plugs.Add(UsbBus.Attach(unit));
                    devices.Add(await DeviceTests.Open(unit));
                }
                await job(units, devices);
            }
            finally
            {
                foreach (var device in devices) ((IDisposable)device).Dispose();
                foreach (var plug in plugs) plug.Dispose();
            }
        }

        static IChannel Add(IDevice device, string kind, int number)
        {
            return device.ChannelFactory(device.SupportedChannels.Keys.Single(type => type.Name == kind), number);
        }

        // The device runs at divisor, its inputs with these samples counts and rates.
        static void Chose(IDevice device, double divisor, int[] samples, double[] rates)
        {
            var inputs = device.Channels.OfType<IChannelIn>().ToList();
            Assert.Equal(divisor, ((IClockDivisors)device).ClockDivisors[0]);
            Assert.Equal(samples, inputs.Select(input => ((IAcquisitionMode)input).AcquisitionMode.Samples));
            for (int i = 0; i < inputs.Count; i++)
                Assert.Equal(rates[i], ((IReadOnlyChannelSampleRate)inputs[i]).GetSampleRate(device), 9);
        }

        // Of its two searches (samples first, then divisor; divisor first, then samples) the
        // nearer result wins, each search stepping to the neighbour that comes nearer.
        [Fact]
        public async Task HigherAcquisitionModeSampleRate1ChoosesSamplesThenDivisor()
        {
            await On(new[] { "1120" }, async (units, devices) =>
            {
                var device = devices[0];
                var first = (IChannelIn)Add(device, "AnalogVoltageIn", 1);
                // One sample; divisor 499 gives 120240 Hz, nearer than 120000 Hz at 500.
                HigherAcquisitionModeSampleRate1.SetSampleRateOnInputChannels(device, 120200);
                Chose(device, 499, new[] { 1 }, new[] { 6e7 / 499 });
                // Every input gets the samples: the most, 512, at the divisor nearest 100 Hz.
                Add(device, "AnalogVoltageIn", 2);
                HigherAcquisitionModeSampleRate1.SetSampleRateOnInputChannels(device, 100);
                Chose(device, 1172, new[] { 512, 512 }, new[] { 6e7 / 512 / 1172, 6e7 / 512 / 1172 });
                // One input: the divisor for the device, the samples for that input only.
                HigherAcquisitionModeSampleRate1.SetSampleRateOnInputChannel(device, first, 1000);
                Chose(device, 375, new[] { 160, 512 }, new[] { 1000, 312.5 });
                await Task.CompletedTask;
            });
        }

        // The same searches with each rate divided by the DI2008's analog inputs, here two on its
        // 800 Hz clock.
        [Fact]
        public async Task HigherAcquisitionModeSampleRate2DividesByTheAnalogInputs()
        {
            await On(new[] { "2008" }, async (units, devices) =>
            {
                var device = devices[0];
                Add(device, "AnalogVoltageIn", 1);
                var second = (IChannelIn)Add(device, "AnalogVoltageIn", 2);
                // 800 / 5 / 2 = 80 Hz is nearer 78 Hz than 66.7 Hz at divisor 6.
                HigherAcquisitionModeSampleRate2.SetSampleRateOnInputChannels(device, 78);
                Chose(device, 5, new[] { 1, 1 }, new[] { 80.0, 80.0 });
                HigherAcquisitionModeSampleRate2.SetSampleRateOnInputChannel(device, second, 1);
                Chose(device, 4, new[] { 1, 100 }, new[] { 100.0, 1.0 });
                await Task.CompletedTask;
            });
        }

        // A device the helper does not list, an input of another model, a rate out of range, and
        // a device with no input channel.
        [Theory]
        [InlineData("ClosestMatch1", "1120", "2008")]
        [InlineData("ClosestMatch2", "2008", "1120")]
        [InlineData("HigherAcquisitionMode1", "1120", "1100")]
        [InlineData("HigherAcquisitionMode2", "2008", "1120")]
        public async Task RefusesWhatItCannotSet(string helper, string model, string other)
        {
            var (all, one) = Helpers[helper];
            await On(new[] { model, other }, async (units, devices) =>
            {
                var input = (IChannelIn)Add(devices[0], "AnalogVoltageIn", 1);
                var foreign = (IChannelIn)Add(devices[1], "AnalogVoltageIn", 1);
                Assert.Equal("Unsupported device.", Assert.Throws<NotSupportedException>(() => all(devices[1], 10)).Message);
                Assert.Equal("Unsupported device.", Assert.Throws<NotSupportedException>(() => one(devices[1], foreign, 10)).Message);
                Assert.Equal("Unsupported channel.", Assert.Throws<NotSupportedException>(() => one(devices[0], foreign, 10)).Message);
                Assert.Throws<ArgumentOutOfRangeException>(() => all(devices[0], 1e9));
                Assert.Throws<ArgumentOutOfRangeException>(() => one(devices[0], input, 1e9));
                devices[0].Channels.Remove(input);
                Add(devices[0], "DigitalOut", 4);
                Assert.Equal("No supported channels found.", Assert.Throws<NotSupportedException>(() => all(devices[0], 10)).Message);
                await Task.CompletedTask;
            });
        }
    }
}
