/*
 * These tests run the acquisition jobs of models 1110, 2450, 4108 and 4208 on simulated units
 * attached to the simulated USB bus. Every test goes through With, which builds the unit, attaches
 * it, opens its device and disposes the device before the unit is detached. A test sets the unit's
 * inputs (Volts, Inputs, Frequency, Pulses, Celsius), adds channels through AcquisitionTests.Add
 * and sets the rate with SetSampleRateOnChannels. It then acquires or initializes, and checks each
 * channel's DataIn against the inputs within one count. The "usb" collection keeps these tests
 * from running in parallel with other tests in that collection.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using LibUsbDotNet.Simulation;
using Pribero.Collections;
using Pribero.Devices;
using Xunit;

namespace Pribero.Tests
{
    // The acquisition jobs of DI1110, DI245, DI4108 and DI4208, driven through their Device classes
    // on simulated units whose inputs each test sets.
    [Collection("usb")]
    public class Acquisition4Tests
    {
        // Runs test on a device opened over a fresh unit of the model, and releases both after.
        static async Task With(string model, Func<Unit, IDevice, Task> test)
        {
            // Every test passes the same serial, so each call builds its own unit here and a
            // test's inputs are set on that unit.
            var unit = Unit.Create(model, "A4C4Q4T4Z4");
            // Disposing the attachment ends only after the finally block below, so the device is
            // always released while its unit is still on the bus.
            using (UsbBus.Attach(unit))
            {
                var device = await DeviceTests.Open(unit);
                // The finally block disposes the device even when an assertion inside the test
                // throws.
                try
                {
                    await test(unit, device);
                }
                finally
                {
                    ((IDisposable)device).Dispose();
                }
            }
        }

        // The exception InitializeAsync or another call throws, by its message.
        static async Task Fails<T>(string message, Func<Task> act) where T : Exception
        {
            // Assert.ThrowsAsync<T> accepts only exactly T, not a derived type, and the message
            // must then match character for character.
            Assert.Equal(message, (await Assert.ThrowsAsync<T>(act)).Message);
        }

        // Three inputs on each range, within one count of the unit's volts.
        [Theory, InlineData("1110"), InlineData("2450"), InlineData("4108"), InlineData("4208")]
        public async Task StreamsAnalogVoltagesOnEachRange(string model)
        {
            await With(model, async (unit, device) =>
            {
                var inputs = Enumerable.Range(1, 3).Select(n => AcquisitionTests.Add<IAnalogVoltage>(device, "AnalogVoltageIn", n)).ToList();
                // The one rate set here stays on the channels for every range round below; the
                // 2450 gets a lower one than the other models.
                device.SetSampleRateOnChannels(model == "2450" ? 200 : 1000);
                // All three inputs take input 1's list of ranges, so each round puts the same
                // range on every input.
                foreach (var range in inputs[0].SupportedHardwareRanges)
                {
                    // The fractions put each input at a different point of the range, one of them
                    // negative; with a Maximum of 10 the inputs get 8, −5.5 and 3 volts.
                    var fractions = new[] { 0.8, -0.55, 0.3 };
                    for (int i = 0; i < 3; i++)
                    {
                        // Each input gets its own copy of the range rather than sharing one
                        // instance.
                        inputs[i].HardwareRange = new Range<double>(range);
                        ((IChannelIn)inputs[i]).DataIn.Clear();
                        unit.Volts[i] = range.Maximum * fractions[i];
                    }
                    await AcquisitionTests.Acquire(device, 5);
                    // One count is the span over the converter's steps; a −10 to 10 range on a
                    // 65535-step model gives 20 / 65535 ≈ 0.000305 V.
                    double count = (range.Maximum - range.Minimum) / (model == "1110" ? 4095 : 65535);
                    // Every stored value is checked, not only the last.
                    for (int i = 0; i < 3; i++)
                        Assert.All(((IChannelIn)inputs[i]).DataIn, volts => Assert.InRange(volts, unit.Volts[i] - count, unit.Volts[i] + count));
                }
            });
        }

        // Digital lines in the scan word, and where the model has them the rate and counter inputs,
        // with a counter reset while idle and one while streaming. DI245 lists digital inputs
        // only, which it pads with analog input 1.
        [Theory, InlineData("1110"), InlineData("2450"), InlineData("4108"), InlineData("4208")]
        public async Task StreamsDigitalFrequencyAndCounterInputs(string model)
        {
            await With(model, async (unit, device) =>
            {
                var low = AcquisitionTests.Add<IChannelIn>(device, "DigitalIn", 0);
                var high = AcquisitionTests.Add<IChannelIn>(device, "DigitalIn", 5);
                unit.Inputs[5] = true;
                unit.Frequency = 730;
                unit.Pulses = 1234;
                // Models that list no CounterIn leave frequency and counter null, and the test
                // stops after the digital checks.
                bool counts = device.SupportedChannels.Keys.Any(t => t.Name == "CounterIn");
                var frequency = counts ? AcquisitionTests.Add<IFrequencyRanges>(device, "FrequencyIn", 1) : null;
                var counter = counts ? AcquisitionTests.Add<ICounter>(device, "CounterIn", 1) : null;
                if (counts)
                    frequency.FrequencyRange = new Range<double>(0, 1000);
                device.SetSampleRateOnChannels(model == "2450" ? 2000 : 1000);
                await AcquisitionTests.Acquire(device, 5);
                Assert.All(low.DataIn, value => Assert.Equal(0, value));
                Assert.All(high.DataIn, value => Assert.Equal(1, value));
                if (!counts)
                    return;
                // The tolerance is one count of the 0 to 1000 Hz range set above: 1000 / 65535 ≈
                // 0.0153 Hz either side of 730.
                Assert.All(((IChannelIn)frequency).DataIn, hz => Assert.InRange(hz, 730 - 1000 / 65535.0, 730 + 1000 / 65535.0));
                // Before any reset the counter reports the unit's full pulse count of 1234.
                Assert.All(((IChannelIn)counter).DataIn, pulses => Assert.Equal(1234, pulses));
                // A reset while idle makes the counter count from there, so three more pulses read
                // as 3.
                await counter.ResetAsync(device);
                unit.Pulses += 3;
                var acquisition = (IStreamingAcquisition)device;
                await acquisition.AcquisitionStartAsync(false);
                await acquisition.ReadDataAsync();
                // DataIn still holds the earlier 1234 values, so only the last value is checked.
                Assert.Equal(3, ((IChannelIn)counter).DataIn.Last());
                await counter.ResetAsync(device);
                unit.Pulses += 4;
                // Two reads are taken after the reset while streaming, and only the last value, 4,
                // is compared, because earlier entries may come from scans before the reset.
                await acquisition.ReadDataAsync();
                await acquisition.ReadDataAsync();
                await acquisition.AcquisitionStopAsync();
                Assert.Equal(4, ((IChannelIn)counter).DataIn.Last());
            });
        }

        // Temperatures on each thermocouple type, two inputs at a time, then an open thermocouple
        // and a cold-junction fault: each fault keeps a value in DataIn and its exception in
        // ExceptionsIn.
        [Fact]
        public async Task Di245StreamsThermocoupleTemperaturesAndFaults()
        {
            await With("2450", async (unit, device) =>
            {
                var k = AcquisitionTests.Add<Devices.DI245.ThermocoupleIn>(device, "ThermocoupleIn", 1);
                var j = AcquisitionTests.Add<Devices.DI245.ThermocoupleIn>(device, "ThermocoupleIn", 2);
                // With exceptions enabled, each sample adds one entry to ExceptionsIn, null when
                // the reading has no fault.
                k.IsExceptionsInEnabled = j.IsExceptionsInEnabled = true;
                // Celsius is indexed by channel number minus one, so index 0 feeds input 1 (k) and
                // index 1 feeds input 2 (j).
                unit.Celsius[0] = 250.5;
                unit.Celsius[1] = 370;
                device.SetSampleRateOnChannels(200);
                // Four rounds cover eight types: k takes types 0 to 3 and j takes types 4 to 7,
                // both from k's list, which needs at least eight entries.
                for (int type = 0; type < 4; type++)
                {
                    k.ThermocoupleType = (IThermocoupleType)Activator.CreateInstance(k.SupportedThermocoupleTypes[type]);
                    j.ThermocoupleType = (IThermocoupleType)Activator.CreateInstance(k.SupportedThermocoupleTypes[type + 4]);
                    await AcquisitionTests.Acquire(device, 5);
                    foreach (var tc in new[] { k, j })
                    {
                        // One count is the type's data span over 16381 steps; a span of 1000 °C
                        // gives about 0.061 °C.
                        double count = (tc.DataRange.Maximum - tc.DataRange.Minimum) / 16381;
                        Assert.All(tc.DataIn, celsius => Assert.InRange(celsius, unit.Celsius[tc.Number - 1] - count, unit.Celsius[tc.Number - 1] + count));
                        Assert.All(tc.ExceptionsIn, Assert.Null);
                        // Clearing both lists lets the next type's round check only its own
                        // samples.
                        tc.DataIn.Clear();
                        tc.ExceptionsIn.Clear();
                    }
                }
                // j gets type J for the fault round, and k keeps the last type from the loop.
                j.ThermocoupleType = new Devices.DI245.ThermocoupleTypeJ();
                ((Unit245)unit).Open[0] = true;
                ((Unit245)unit).ColdJunctionFault = true;
                await AcquisitionTests.Acquire(device, 5);
                Assert.All(k.DataIn, celsius => Assert.InRange(celsius, -200 - 0.1, -200 + 0.1));
                Assert.All(k.ExceptionsIn, e => Assert.IsType<Exceptions.ThermocoupleException>(e));
                Assert.All(j.DataIn, celsius => Assert.InRange(celsius, 1200 - 0.1, 1200 + 0.1));
                Assert.All(j.ExceptionsIn, e => Assert.IsType<Exceptions.ThermocoupleCjcException>(e));
                // One exception entry per value keeps a fault at the same index as its sample.
                Assert.Equal(j.DataIn.Count, j.ExceptionsIn.Count);
            });
        }

        // din and dout for the digital channels, idle and (outputs only) while streaming.
        [Theory, InlineData("1110"), InlineData("4108"), InlineData("4208")]
        public async Task ReadsAndWritesDigitalLinesInSingleScans(string model)
        {
            await With(model, async (unit, device) =>
            {
                var low = AcquisitionTests.Add<IChannelIn>(device, "DigitalIn", 0);
                var high = AcquisitionTests.Add<IChannelIn>(device, "DigitalIn", 4);
                unit.Inputs[4] = true;
                await ((ISingleScanIn)device).SingleScanInAsync();
                // A single scan in adds exactly one value to each digital input.
                Assert.Equal((0, 1), (low.DataIn.Single(), high.DataIn.Single()));
                var one = AcquisitionTests.Add<IChannelOut>(device, "DigitalOut", 1);
                var six = AcquisitionTests.Add<IChannelOut>(device, "DigitalOut", 6);
                // Each output queues two values; the first single scan out takes the first of
                // each, and the next one takes the second.
                one.DataOut.Add(1);
                one.DataOut.Add(0);
                six.DataOut.Add(0);
                six.DataOut.Add(1);
                await ((ISingleScanOut)device).SingleScanOutAsync();
                Assert.Equal(0x42, unit.Directions);
                Assert.Equal(0x02, unit.Outputs);
                var acquisition = (IStreamingAcquisition)device;
                await acquisition.AcquisitionStartAsync();
                await ((ISingleScanOut)device).SingleScanOutAsync();
                Assert.Equal(0x40, unit.Outputs);
                Assert.Empty(one.DataOut);
                await acquisition.ReadDataAsync();
                await acquisition.AcquisitionStopAsync();
            });
        }

        // Each analog input in another acquisition mode: the modes reach the unit as filters and
        // the shared samples count as its decimation; values still match the inputs.
        [Theory, InlineData("4108"), InlineData("4208")]
        public async Task AcquisitionModesReachTheUnitAsFiltersAndDecimation(string model)
        {
            await With(model, async (unit, device) =>
            {
                var inputs = Enumerable.Range(1, 4).Select(n => AcquisitionTests.Add<IAcquisitionMode>(device, "AnalogVoltageIn", n)).ToList();
                for (int i = 0; i < 4; i++)
                {
                    // Input i takes the i-th supported mode, so the four inputs use four different
                    // modes.
                    inputs[i].AcquisitionMode = (IAcquisitionModeType)Activator.CreateInstance(inputs[i].SupportedAcquisitionModes[i]);
                    // The inputs get −1.875, −0.625, 0.625 and 1.875 volts.
                    unit.Volts[i] = 1.25 * (i - 1.5);
                }
                var counter = AcquisitionTests.Add<IAcquisitionMode>(device, "CounterIn", 1);
                // The counter refuses an analog input's mode type.
                Assert.Throws<ArgumentOutOfRangeException>(() => counter.AcquisitionMode = inputs[1].AcquisitionMode);
                device.SetSampleRateOnChannels(100);
                // At 100 Hz every channel, the counter included, is given the same 400 samples.
                Assert.Equal(new[] { 400, 400, 400, 400, 400 }, inputs.Append(counter).Select(c => c.AcquisitionMode.Samples));
                await device.InitializeAsync();
                Assert.Equal(400, unit.Dec);
                // Each input's filter follows the index of its mode: 0, 1, 2, 3.
                Assert.Equal(new[] { 0, 1, 2, 3 }, unit.Filters.Take(4));
                Assert.Equal(100, ((IChannelSampleRate)counter).GetSampleRate(device));
                await AcquisitionTests.Acquire(device, 5);
                for (int i = 0; i < 4; i++)
                    Assert.All(((IChannelIn)inputs[i]).DataIn, volts => Assert.InRange(volts, unit.Volts[i] - 200 / 65535.0, unit.Volts[i] + 200 / 65535.0));
                inputs[2].AcquisitionMode.Samples = 513;
                // 513 samples are refused outright; 200 is a valid count but differs from the
                // others' 400, so it is refused as an independent rate.
                await Fails<NotSupportedException>("Invalid acquisition mode samples.", device.InitializeAsync);
                inputs[2].AcquisitionMode.Samples = 200;
                await Fails<NotSupportedException>("Independent sample rates not supported.", device.InitializeAsync);
            });
        }

        // With the external clock the unit is started in mode 2, and DIO 6 cannot be an output.
        [Theory, InlineData("4108"), InlineData("4208")]
        public async Task ExternalClockStartsTheUnitInModeTwo(string model)
        {
            await With(model, async (unit, device) =>
            {
                AcquisitionTests.Add<IChannel>(device, "AnalogVoltageIn", 1);
                var external = (IExternalClock)device;
                external.UseExternalClock = true;
                await AcquisitionTests.Acquire(device, 5);
                Assert.Equal(2, unit.StartMode);
                // This output stays in the channel list; once the external clock is off, the same
                // list acquires without error.
                AcquisitionTests.Add<IChannel>(device, "DigitalOut", 6);
                await Fails<NotSupportedException>("Channel input/output conflict.", device.InitializeAsync);
                external.UseExternalClock = false;
                await AcquisitionTests.Acquire(device, 5);
                Assert.Equal(0, unit.StartMode);
            });
        }

        // No channels, a range the input lacks, the same channel twice, an output on a line an
        // input uses, a bad frequency input, and a configuration change while acquiring.
        [Theory, InlineData("1110"), InlineData("2450"), InlineData("4108"), InlineData("4208")]
        public async Task RefusesWhatTheDeviceChecks(string model)
        {
            await With(model, async (unit, device) =>
            {
                var acquisition = (IStreamingAcquisition)device;
                await Fails<InvalidOperationException>("No channels enabled.", device.InitializeAsync);
                // Starting with the default argument refuses the empty list as InitializeAsync
                // does, while passing false gives a different message.
                await Fails<InvalidOperationException>("No channels enabled.", acquisition.AcquisitionStartAsync);
                await Fails<InvalidOperationException>("No input channels.", () => acquisition.AcquisitionStartAsync(false));
                var analog = AcquisitionTests.Add<IAnalogVoltage>(device, "AnalogVoltageIn", 1);
                analog.HardwareRange = new Range<double>(-3, 3);
                await Fails<NotSupportedException>("Unsupported hardware range.", device.InitializeAsync);
                analog.HardwareRange = new Range<double>(analog.SupportedHardwareRanges[0]);
                // The pairs name a channel and its duplicate on input 1: a voltage and a
                // thermocouple on the 2450, two voltages or two outputs on the other models.
                var twins = model == "2450" ? new[] { "AnalogVoltageIn", "ThermocoupleIn" } : new[] { "AnalogVoltageIn", "AnalogVoltageIn", "DigitalOut", "DigitalOut" };
                for (int i = 0; i < twins.Length; i += 2)
                {
                    AcquisitionTests.Add<IChannel>(device, twins[i], 1);
                    // The second of each pair is built with Activator and put straight into
                    // Channels instead of going through ChannelFactory.
                    device.Channels.Add((IChannel)Activator.CreateInstance(device.SupportedChannels.Keys.First(t => t.Name == twins[i + 1]), 1));
                    await Fails<NotSupportedException>("Duplicate channels.", device.InitializeAsync);
                    device.Channels.RemoveAt(device.Channels.Count - 1);
                }
                if (model != "2450")
                {
                    var frequency = AcquisitionTests.Add<IFrequencyRanges>(device, "FrequencyIn", 1);
                    AcquisitionTests.Add<IChannel>(device, "CounterIn", 1);
                    foreach (int line in new[] { 2, 3 })
                    {
                        AcquisitionTests.Add<IChannel>(device, "DigitalOut", line);
                        await Fails<NotSupportedException>("Channel input/output conflict.", device.InitializeAsync);
                        device.Channels.RemoveAt(device.Channels.Count - 1);
                    }
                    // A range ending at 300 Hz is refused and one ending at 500 Hz is accepted;
                    // the averaging factor is accepted at 64 but not at 65.
                    frequency.FrequencyRange = new Range<double>(0, 300);
                    await Fails<NotSupportedException>("Unsupported frequency range.", device.InitializeAsync);
                    frequency.FrequencyRange = new Range<double>(0, 500);
                    ((IMovingAverage)frequency).AveragingFactor = 65;
                    await Fails<NotSupportedException>("Invalid averaging factor.", device.InitializeAsync);
                    ((IMovingAverage)frequency).AveragingFactor = 64;
                }
                await acquisition.AcquisitionStartAsync(true);
                // While acquiring, ChannelFactory refuses a new channel, and InitializeAsync,
                // QueryDeviceAsync and single scans refuse to run.
                Assert.Throws<InvalidOperationException>(() => device.ChannelFactory(analog.GetType(), 2));
                await Fails<InvalidOperationException>("Invalid device state.", device.InitializeAsync);
                await Fails<InvalidOperationException>("Invalid device state.", device.QueryDeviceAsync);
                if (device is ISingleScanIn single)
                    await Fails<InvalidOperationException>("Invalid device state.", single.SingleScanInAsync);
                // A second start leaves the acquisition running.
                await acquisition.AcquisitionStartAsync();
                Assert.True(acquisition.IsAcquiring);
                await acquisition.AcquisitionStopAsync();
                Assert.False(unit.Streaming);
            });
        }

        // The closest divisor (and samples count, as dec) reach the unit and GetSampleRate reports
        // their rate; rates outside the range, which narrows with more inputs, are refused, and so
        // are divisors outside theirs.
        [Theory, InlineData("1110", 900), InlineData("4108", 1.7), InlineData("4208", 1.7)]
        public async Task SetsTheClosestSampleRateOnTheUnit(string model, double tooSlow)
        {
            await With(model, async (unit, device) =>
            {
                var analog = AcquisitionTests.Add<IChannelSampleRate>(device, "AnalogVoltageIn", 1);
                var clock = (IClockDivisors)device;
                foreach (double rate in model == "1110" ? new[] { 159000.0 } : new[] { 159000.0, 10.5 })
                {
                    device.SetSampleRateOnChannels(rate);
                    await device.InitializeAsync();
                    // Channels without an acquisition mode count as one sample per reading.
                    int samples = (analog as IAcquisitionMode)?.AcquisitionMode.Samples ?? 1;
                    Assert.Equal(clock.ClockDivisors[0], unit.Srate);
                    Assert.Equal(samples, model == "1110" ? 1 : unit.Dec);
                    double actual = analog.GetSampleRate(device);
                    // On the 1110 at 159000 Hz, 6e7 / 159000 ≈ 377.4, so divisor 377 gives ≈
                    // 159151 Hz; 378 would give ≈ 158730, which is further away.
                    Assert.Equal(6e7 / clock.ClockDivisors[0] / samples, actual);
                    foreach (int next in new[] { -1, 1 })
                        Assert.True(Math.Abs(actual - rate) <= Math.Abs(6e7 / (clock.ClockDivisors[0] + next) / samples - rate));
                }
                // 160001 Hz is above the range and tooSlow is below it.
                Assert.Throws<ArgumentOutOfRangeException>(() => device.SetSampleRateOnChannels(160001));
                Assert.Throws<ArgumentOutOfRangeException>(() => device.SetSampleRateOnChannels(tooSlow));
                AcquisitionTests.Add<IChannel>(device, "AnalogVoltageIn", 2);
                // With a second input the fastest allowed rate drops below 150000.
                Assert.Throws<ArgumentOutOfRangeException>(() => device.SetSampleRateOnChannels(150000));
                if (analog is IAcquisitionMode mode)
                    mode.AcquisitionMode.Samples = 1;
                clock.ClockDivisors[0] = 375;
                await Fails<NotSupportedException>("Unsupported channel sample rate.", device.InitializeAsync);
                clock.ClockDivisors[0] = 374;
                await Fails<NotSupportedException>("Invalid device clock divisor.", device.InitializeAsync);
            });
        }

        // DI245's divisor table: the nearest rate's x-rate pair reaches the unit, a tenth of the
        // rate with more than one input; the calibration date comes with the identity.
        [Fact]
        public async Task Di245SetsXRateDivisorsAndReadsItsCalibrationDate()
        {
            await With("2450", async (unit, device) =>
            {
                var x = (Unit245)unit;
                // InitializeAsync reads the unit's calibration date, so it is set before
                // initializing.
                x.CalibrationDate = new DateTime(2023, 7, 14);
                var first = AcquisitionTests.Add<IChannelSampleRate>(device, "AnalogVoltageIn", 1);
                var clock = (IClockDivisors)device;
                device.SetSampleRateOnChannels(333);
                await device.InitializeAsync();
                Assert.Equal(new DateTime(2023, 7, 14), ((Devices.DI245.Device)device).CalibrationDate);
                // A request of 333 gives the pair 0 and 23, which ClockDivisors also holds, and a
                // rate of 8000 / 24 ≈ 333.33.
                Assert.Equal((0, 23), (x.XRateAF, x.XRateSF));
                Assert.Equal((0.0, 23.0), (clock.ClockDivisors[0], clock.ClockDivisors[1]));
                Assert.Equal(8000 / 24.0, first.GetSampleRate(device));
                device.SetSampleRateOnChannels(0.5);
                await device.InitializeAsync();
                Assert.Equal(0.5, first.GetSampleRate(device));
                // At 0.5 Hz the chosen pair satisfies (AF + 3) × (SF + 1) = 16000.
                Assert.Equal(16000, (x.XRateAF + 3) * (x.XRateSF + 1));
                Assert.Throws<ArgumentOutOfRangeException>(() => device.SetSampleRateOnChannels(2001));
                Assert.Throws<ArgumentOutOfRangeException>(() => device.SetSampleRateOnChannels(0.12));
                AcquisitionTests.Add<IChannel>(device, "ThermocoupleIn", 2);
                // With a second input the same pair gives a tenth of the rate: a request of 33.3
                // yields 800 / 24 ≈ 33.33.
                device.SetSampleRateOnChannels(33.3);
                await device.InitializeAsync();
                Assert.Equal((0, 23), (x.XRateAF, x.XRateSF));
                Assert.Equal(800 / 24.0, first.GetSampleRate(device), 9);
                // With two inputs the limit drops to 200 Hz.
                Assert.Throws<ArgumentOutOfRangeException>(() => device.SetSampleRateOnChannels(201));
                clock.ClockDivisors[0] = 0;
                clock.ClockDivisors[1] = 2;
                // The pair 0 and 2 is refused as a rate, and an SF of 256 is refused as a divisor.
                await Fails<NotSupportedException>("Unsupported sample rate.", device.InitializeAsync);
                clock.ClockDivisors[1] = 256;
                await Fails<NotSupportedException>("Invalid device clock divisor.", device.InitializeAsync);
            });
        }
    }
}
