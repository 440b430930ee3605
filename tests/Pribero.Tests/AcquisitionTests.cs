using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LibUsbDotNet.Simulation;
using Pribero.Collections;
using Pribero.Devices;
using Pribero.Exceptions;
using Pribero.Misc;
using Xunit;

namespace Pribero.Tests
{
    // The acquisition jobs end to end: a simulated unit on the bus, found by Discovery, driven
    // through the device classes, values read back from each channel's DataIn. Models are named
    // as info 1 answers them (2109 is the DI2108P).
    [Collection("usb")]
    public class AcquisitionTests
    {
        // Plugs the unit in, finds it through Discovery and runs the job on its device.
        static async Task On(Unit unit, Func<IDevice, Task> job)
        {
            using (UsbBus.Attach(unit))
            {
                var device = await Discovery.BySerialAsync(unit.Serial);
                Assert.NotNull(device);
                using ((IDisposable)device) await job(device);
            }
        }

        // The model's channel class of that name, null if it has none.
        static Type Kind(IDevice device, string kind)
        {
            return device.SupportedChannels.Keys.SingleOrDefault(type => type.Name == kind);
        }

        internal static T Add<T>(IDevice device, string kind, int number)
        {
            return (T)device.ChannelFactory(Kind(device, kind), number);
        }

        // One channel of the kind for each number the model offers.
        static List<T> AddAll<T>(IDevice device, string kind)
        {
            var numbers = device.SupportedChannels[Kind(device, kind)];
            return Enumerable.Range(numbers.Minimum, numbers.Maximum - numbers.Minimum + 1).Select(number => Add<T>(device, kind, number)).ToList();
        }

        // Starts (which initializes), reads until every input holds at least scans values, and
        // stops.
        internal static async Task Acquire(IDevice device, int scans)
        {
            var acquisition = (IStreamingAcquisition)device;
            await acquisition.AcquisitionStartAsync();
            Assert.True(acquisition.IsAcquiring);
            while (device.Channels.OfType<IChannelIn>().Any(channel => channel.DataIn.Count < scans))
                await acquisition.ReadDataAsync();
            await acquisition.AcquisitionStopAsync();
            Assert.False(acquisition.IsAcquiring);
        }

        // Every value within one count of the input, with span counts over the channel's range.
        static void Near(double input, IChannelIn channel, double span)
        {
            double count = (channel.DataRange.Maximum - channel.DataRange.Minimum) / span;
            Assert.All(channel.DataIn, value => Assert.InRange(value, input - count, input + count));
        }

        // InitializeAsync refuses the configuration for that reason.
        static async Task Refused(IDevice device, string message)
        {
            Assert.Equal(message, (await Assert.ThrowsAsync<NotSupportedException>(() => device.InitializeAsync())).Message);
        }

        // Just under the fastest rate the inputs allow, so the closest divisor stays within it.
        static double Fastest(IDevice device)
        {
            var channel = (Devices.Dynamic.IReadOnlyChannelSampleRate)device.Channels.OfType<IChannelIn>().First();
            return channel.GetSupportedSampleRateRange(device).Maximum * 0.99;
        }

        [Theory]
        [InlineData("1100")]
        [InlineData("1120")]
        [InlineData("2008")]
        [InlineData("2108")]
        [InlineData("2109")]
        public async Task AnalogVoltagesStreamOnEveryHardwareRange(string model)
        {
            var unit = Unit.Create(model, model + "A0V1");
            await On(unit, async device =>
            {
                var analog = AddAll<IAnalogVoltage>(device, "AnalogVoltageIn");
                var ranges = analog[0].SupportedHardwareRanges;
                // Each round puts the next ranges on the channels, until every range was used.
                for (int first = 0; first < ranges.Count; first += analog.Count)
                {
                    for (int i = 0; i < analog.Count; i++)
                    {
                        var range = ranges[(first + i) % ranges.Count];
                        analog[i].HardwareRange = new Range<double>(range);
                        unit.Volts[analog[i].Number - 1] = range.Minimum + (0.137 + 0.101 * i) * (range.Maximum - range.Minimum);
                        ((IChannelIn)analog[i]).DataIn.Clear();
                    }
                    device.SetSampleRateOnChannels(Fastest(device));
                    await Acquire(device, 8);
                    foreach (IChannelIn channel in analog)
                        Near(unit.Volts[channel.Number - 1], channel, model == "1100" ? 4095 : 65535);
                }
            });
        }

        // Digital lines in the scans; where the model has them, the rate and counter inputs too,
        // the counter counting from its reset.
        [Theory]
        [InlineData("1100")]
        [InlineData("1120")]
        [InlineData("2008")]
        [InlineData("2108")]
        [InlineData("2109")]
        public async Task DigitalFrequencyAndCounterInputsStream(string model)
        {
            var unit = Unit.Create(model, model + "D1F2");
            unit.Volts[0] = -3.3;
            unit.Inputs[0] = unit.Inputs[3] = true;
            unit.Frequency = 1234;
            unit.Pulses = 1000;
            await On(unit, async device =>
            {
                var analog = Add<IChannelIn>(device, "AnalogVoltageIn", 1);
                var digital = AddAll<IChannelIn>(device, "DigitalIn");
                IFrequency frequency = null;
                ICounter counter = null;
                if (Kind(device, "CounterIn") != null)
                {
                    frequency = Add<IFrequency>(device, "FrequencyIn", 1);
                    frequency.FrequencyRange = new Range<double>(0, 5000);
                    counter = Add<ICounter>(device, "CounterIn", 1);
                    await counter.ResetAsync(device);
                    unit.Pulses += 321;
                }
                device.SetSampleRateOnChannels(Fastest(device));
                await Acquire(device, 40);
                Near(-3.3, analog, model == "1100" ? 4095 : 65535);
                foreach (var line in digital)
                    Assert.All(line.DataIn, value => Assert.Equal(unit.Inputs[line.Number] ? 1 : 0, value));
                if (counter == null) return;
                Near(1234, (IChannelIn)frequency, 65535);
                Assert.All(((IChannelIn)counter).DataIn, value => Assert.Equal(321, value));
            });
        }

        // din reads the unit's lines, dout drives its output lines, also while acquiring.
        [Theory]
        [InlineData("1120")]
        [InlineData("2008")]
        [InlineData("2108")]
        [InlineData("2109")]
        public async Task SingleScanDigitalInAndOut(string model)
        {
            var unit = Unit.Create(model, model + "S1S2");
            unit.Inputs[1] = true;
            await On(unit, async device =>
            {
                var line0 = Add<IChannelIn>(device, "DigitalIn", 0);
                var line1 = Add<IChannelIn>(device, "DigitalIn", 1);
                device.SetSampleRateOnChannels(Fastest(device));
                // Each single scan initializes first, so the outputs added after the first count.
                await ((ISingleScanIn)device).SingleScanInAsync();
                Assert.Equal(new double[] { 0 }, line0.DataIn);
                Assert.Equal(new double[] { 1 }, line1.DataIn);
                var out4 = Add<IChannelOut>(device, "DigitalOut", 4);
                var out5 = Add<IChannelOut>(device, "DigitalOut", 5);
                out4.DataOut.Add(1);
                out5.DataOut.Add(0);
                await ((ISingleScanOut)device).SingleScanOutAsync();
                Assert.Equal(0x30, unit.Directions);
                Assert.Equal(0x10, unit.Outputs);
                Assert.Empty(out4.DataOut);

                var acquisition = (IStreamingAcquisition)device;
                await acquisition.AcquisitionStartAsync();
                await Assert.ThrowsAsync<InvalidOperationException>(() => ((ISingleScanIn)device).SingleScanInAsync());
                out4.DataOut.Add(0);
                out5.DataOut.Add(1);
                await ((ISingleScanOut)device).SingleScanOutAsync();
                Assert.Equal(0x20, unit.Outputs);
                await acquisition.ReadDataAsync();
                await acquisition.AcquisitionStopAsync();
                Assert.All(line1.DataIn, value => Assert.Equal(1, value));
            });
        }

        // Each acquisition mode of an analog input reaches the unit as its filter, its samples as
        // the decimation.
        [Theory]
        [InlineData("1120")]
        [InlineData("2008")]
        [InlineData("2108")]
        [InlineData("2109")]
        public async Task AcquisitionModesReachTheUnitAsFilterAndDecimation(string model)
        {
            var unit = Unit.Create(model, model + "M1M2");
            unit.Volts[2] = 0.5;
            await On(unit, async device =>
            {
                var analog = Add<IAcquisitionMode>(device, "AnalogVoltageIn", 3);
                device.SetSampleRateOnChannels(Fastest(device));
                foreach (var type in analog.SupportedAcquisitionModes)
                {
                    var mode = (IAcquisitionModeType)Activator.CreateInstance(type);
                    mode.Samples = 5;
                    analog.AcquisitionMode = mode;
                    ((IChannelIn)analog).DataIn.Clear();
                    await Acquire(device, 10);
                    Assert.Equal(mode is ILastSample ? 0 : mode is IMaximumSample ? 2 : mode is IMinimumSample ? 3 : 1, unit.Filters[2]);
                    Assert.Equal(5, unit.Dec);
                    Near(0.5, (IChannelIn)analog, 65535);
                }
            });
        }

        // The external clock starts the unit in mode 2 and keeps its clock line, DIO 6, an input.
        [Theory]
        [InlineData("1120")]
        [InlineData("2108")]
        public async Task ExternalClockStartsTheUnitInExternalMode(string model)
        {
            var unit = Unit.Create(model, model + "E1C2");
            await On(unit, async device =>
            {
                Add<IChannelIn>(device, "AnalogVoltageIn", 1);
                var line6 = Add<IChannel>(device, "DigitalOut", 6);
                ((IExternalClock)device).UseExternalClock = true;
                await Refused(device, "Channel input/output conflict.");
                device.Channels.Remove(line6);
                await Acquire(device, 10);
                Assert.Equal(2, unit.StartMode);
            });
        }

        // The divisor and samples that the closest-match search picks are what the unit runs at,
        // no neighbouring divisor comes closer, and GetSampleRate is the unit's scan rate; on the
        // DI2008 and DI2108P, which divide their rate among the inputs, with two inputs.
        [Theory]
        [InlineData("1100", 12345)]
        [InlineData("1120", 77777)]
        [InlineData("2008", 78)]
        [InlineData("2108", 12345)]
        [InlineData("2109", 12345)]
        public async Task SampleRateReachesTheUnitAsDivisorAndDecimation(string model, double requested)
        {
            var unit = Unit.Create(model, model + "R1R2");
            await On(unit, async device =>
            {
                var channel = Add<IChannelSampleRate>(device, "AnalogVoltageIn", 1);
                if (model == "2008" || model == "2109")
                    Add<IChannel>(device, "AnalogVoltageIn", 2);
                var divisors = ((IClockDivisors)device).ClockDivisors;
                async Task Check(double wanted)
                {
                    await device.InitializeAsync();
                    Assert.Equal(divisors[0], unit.Srate);
                    Assert.Equal((channel as IAcquisitionMode)?.AcquisitionMode.Samples ?? 1, unit.Dec);
                    double rate = channel.GetSampleRate(device);
                    Assert.Equal(unit.ScanRate, rate, 6);
                    // The rate is inversely proportional to the divisor.
                    foreach (var neighbour in new[] { divisors[0] - 1, divisors[0] + 1 })
                        if (((IClockDivisors)device).SupportedClockDivisorsRange[0].ContainsValue(neighbour))
                            Assert.True(Math.Abs(rate - wanted) <= Math.Abs(rate * divisors[0] / neighbour - wanted));
                }
                device.SetSampleRateOnChannels(requested);
                await Check(requested);
                Assert.Throws<ArgumentOutOfRangeException>(() => device.SetSampleRateOnChannels(1e6));
                // A channel's own rate; the DI1100 only checks it against its range.
                if (model == "1100") return;
                channel.SetSampleRate(device, requested / 7);
                await Check(requested / 7);
            });
        }

        [Fact]
        public async Task Di2008ThermocouplesStreamTemperaturesAndFaults()
        {
            var unit = new Unit2008("2008T1C2");
            await On(unit, async device =>
            {
                // A voltage and a thermocouple input cannot share an input.
                var voltage = Add<IChannel>(device, "AnalogVoltageIn", 1);
                var thermocouples = Enumerable.Range(1, 8).Select(number => Add<IThermocouple>(device, "ThermocoupleIn", number)).ToList();
                await Refused(device, "Duplicate channels.");
                device.Channels.Remove(voltage);
                // One channel of each type, the input inside the type's range.
                for (int i = 0; i < 8; i++)
                {
                    var thermocouple = thermocouples[i];
                    thermocouple.ThermocoupleType = (IThermocoupleType)Activator.CreateInstance(thermocouple.SupportedThermocoupleTypes[i]);
                    var range = thermocouple.ThermocoupleType.EffectiveTemperatureRange;
                    unit.Celsius[i] = range.Minimum + (0.2 + 0.07 * i) * (range.Maximum - range.Minimum);
                    ((IExceptionsIn)thermocouple).IsExceptionsInEnabled = true;
                }
                device.SetSampleRateOnChannels(Fastest(device));
                await Acquire(device, 8);
                foreach (IExceptionsIn thermocouple in thermocouples)
                {
                    Near(unit.Celsius[thermocouple.Number - 1], thermocouple, 65533);
                    Assert.All(thermocouple.ExceptionsIn, Assert.Null);
                }

                // An open thermocouple, then a failed cold junction: a sample reads as the bottom
                // or the top of the range, with its fault at the same index of ExceptionsIn.
                var open = (IExceptionsIn)thermocouples[0];
                var good = (IExceptionsIn)thermocouples[1];
                foreach (var channel in thermocouples.Skip(2)) device.Channels.Remove(channel);
                foreach (var cjc in new[] { false, true })
                {
                    unit.Open[0] = !cjc;
                    unit.ColdJunctionFault = cjc;
                    foreach (var channel in new[] { open, good })
                    {
                        channel.DataIn.Clear();
                        channel.ExceptionsIn.Clear();
                    }
                    device.SetSampleRateOnChannels(Fastest(device));
                    await Acquire(device, 8);
                    foreach (var channel in cjc ? new[] { open, good } : new[] { open })
                    {
                        Assert.All(channel.DataIn, value => Assert.Equal(cjc ? channel.DataRange.Maximum : channel.DataRange.Minimum, value, 9));
                        Assert.Equal(channel.DataIn.Count, channel.ExceptionsIn.Count);
                        Assert.All(channel.ExceptionsIn, fault => Assert.IsType(cjc ? typeof(ThermocoupleCjcException) : typeof(ThermocoupleException), fault));
                    }
                    if (!cjc) Near(unit.Celsius[1], good, 65533);
                }
            });
        }

        // The rules InitializeAsync and the acquisition calls check.
        [Theory]
        [InlineData("1100")]
        [InlineData("1120")]
        [InlineData("2008")]
        [InlineData("2108")]
        [InlineData("2109")]
        public async Task ConfigurationRulesAreChecked(string model)
        {
            var unit = Unit.Create(model, model + "C1R2");
            await On(unit, async device =>
            {
                var acquisition = (IStreamingAcquisition)device;
                await Assert.ThrowsAsync<InvalidOperationException>(() => device.InitializeAsync());

                var analog = Add<IAnalogVoltage>(device, "AnalogVoltageIn", 1);
                analog.HardwareRange = new Range<double>(-3, 3);
                await Refused(device, "Unsupported hardware range.");
                analog.HardwareRange = new Range<double>(analog.SupportedHardwareRanges[0]);

                var twin = (IChannel)Activator.CreateInstance(analog.GetType(), 1);
                device.Channels.Add(twin);
                await Refused(device, "Duplicate channels.");
                device.Channels.Remove(twin);

                var divisors = ((IClockDivisors)device).ClockDivisors;
                divisors[0] = 1;
                await Refused(device, "Invalid device clock divisor.");
                device.SetSampleRateOnChannels(Fastest(device));
                // Where inputs share the scan clock, the fastest rate of one is too fast for two;
                // the DI2008 and DI2108P divide their clock among the inputs instead.
                var second = Add<IChannel>(device, "AnalogVoltageIn", 2);
                if (model == "1120" || model == "2108")
                    await Refused(device, "Unsupported channel sample rate.");
                device.Channels.Remove(second);

                if (Kind(device, "CounterIn") != null)
                {
                    foreach (var (input, line) in new[] { ("FrequencyIn", 2), ("CounterIn", 3) })
                    {
                        var inputChannel = Add<IChannel>(device, input, 1);
                        var output = Add<IChannel>(device, "DigitalOut", line);
                        device.SetSampleRateOnChannels(Fastest(device));
                        await Refused(device, "Channel input/output conflict.");
                        device.Channels.Remove(inputChannel);
                        device.Channels.Remove(output);
                    }
                }

                await device.InitializeAsync();
                await acquisition.AcquisitionStartAsync();
                // A second start leaves the acquisition running as it was.
                await acquisition.AcquisitionStartAsync();
                Assert.True(acquisition.IsAcquiring);
                await acquisition.ReadDataAsync();
                Assert.Throws<InvalidOperationException>(() => Add<IChannel>(device, "AnalogVoltageIn", 3));
                await Assert.ThrowsAsync<InvalidOperationException>(() => device.InitializeAsync());
                await acquisition.AcquisitionStopAsync();
                Assert.NotEmpty(((IChannelIn)analog).DataIn);
            });
        }
    }
}
