using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LibUsbDotNet.Simulation;
using Pribero.Exceptions;
using Pribero.Protocols.Enums;
using Xunit;

namespace Pribero.Tests
{
    // The DI1110, DI4108, DI4208 and DI245 protocols on their simulated units, by the path of
    // UsbTests: unit -> LibUsbDotNet stand-in -> LibusbStream -> Protocol. These protocols have
    // only the CancellationToken overloads their devices call.
    [Collection("usb")]
    public class NewProtocolTests
    {
        static readonly CancellationToken None = CancellationToken.None;

        static dynamic Connect(Unit unit)
        {
            var stream = UsbTests.Open(unit);
            switch (unit.Name)
            {
                case "1110": return new Protocols.DI1110.Protocol(stream);
                case "4108": return new Protocols.DI4108.Protocol(stream);
                case "4208": return new Protocols.DI4208.Protocol(stream);
                default: return new Protocols.DI245.Protocol(stream);
            }
        }

        static async Task<short[]> Scans(dynamic protocol, int entries, int scans)
        {
            var words = new short[entries * scans];
            for (int n = 0; n < scans; )
                n += (int)await protocol.ReadDataAsync(words, n * entries, scans - n, None);
            return words;
        }

        [Fact]
        public async Task Di1110StreamsTwelveBitDigitalRateAndCounterWords()
        {
            var unit = new Unit1110("1110A0B1C2");
            unit.Volts[3] = -7.25;
            unit.Volts[1] = 1.5;
            unit.Inputs[4] = true;
            unit.Frequency = 321;
            unit.Pulses = 50;
            var line5 = new[] { false, false, false, false, false, true, false };
            using (UsbBus.Attach(unit))
            using (var protocol = (Protocols.DI1110.Protocol)Connect(unit))
            {
                await UsbTests.Identify(protocol, unit.Name, unit.Serial);
                protocol.ScanListReset();
                protocol.ScanListAppendChannel(ChannelType2.Analog, 3);
                protocol.ScanListAppendChannel(ChannelType2.Analog, 1);
                protocol.ScanListAppendChannel(ChannelType2.Digital);
                protocol.ScanListAppendChannel(ChannelType2.Rate, RateRange1.Rate500);
                protocol.ScanListAppendChannel(ChannelType2.Counter);
                await protocol.SendScanListAsync(None);
                await protocol.SetRateChannelMovingAverageAsync(4, None);
                await protocol.SetScanRateAsync(375, None);
                await protocol.SetPacketSizeAsync(128, None);
                // Line 5 made an output and driven high; din answers line i in bit 7 - i.
                await protocol.SetDioStatesAsync(line5, None);
                await protocol.SetDioOutputValuesAsync(line5, None);
                Assert.Equal(new[] { false, false, false, false, true, true, false }, await protocol.QueryDioValuesAsync(None));
                await protocol.SendResetCounterAsync(None);
                unit.Pulses = 127;
                await protocol.AcquisitionStartAsync(AcquisitionStartMode1.Normal, None);
                var words = await Scans(protocol, 5, 300);
                await UsbTests.Stop(protocol, unit);
                for (int i = 0; i < words.Length; i += 5)
                {
                    UsbTests.Near(-7.25, words[i] / 16, -2048, 2047, -10, 10);
                    UsbTests.Near(1.5, words[i + 1] / 16, -2048, 2047, -10, 10);
                    Assert.Equal(0x3000, words[i + 2]);
                    UsbTests.Near(321, words[i + 3] + 32768, 0, 65535, 0, 500);
                    Assert.Equal(77, words[i + 4] + 32768);
                }
            }
        }

        [Theory]
        [InlineData("4108", AnalogRange4.Bipolar1000, 1.0, AnalogRange4.Bipolar200, 0.2)]
        [InlineData("4208", AnalogRange2.Bipolar50000, 50.0, AnalogRange2.Bipolar2000, 2.0)]
        public async Task Di4x08StreamsGainsDigitalRateAndCounterWords(string model, object gain0, double range0, object gain2, double range2)
        {
            var unit = Unit.Create(model, model + "F1F2F3");
            unit.Volts[0] = -0.6 * range0;
            unit.Volts[2] = 0.3 * range2;
            unit.Inputs[1] = true;
            unit.Frequency = 4321;
            unit.Pulses = 9000;
            var line0 = new[] { true, false, false, false, false, false, false };
            using (UsbBus.Attach(unit))
            {
                dynamic protocol = Connect(unit);
                using ((IDisposable)protocol)
                {
                    await UsbTests.Identify(protocol, unit.Name, unit.Serial);
                    protocol.ScanListReset();
                    protocol.ScanListAppendChannel(ChannelType2.Analog, 0, (dynamic)gain0);
                    await protocol.SetFilterAsync(0, FilterMode1.CicFilter, None);
                    protocol.ScanListAppendChannel(ChannelType2.Analog, 2, (dynamic)gain2);
                    await protocol.SetFilterAsync(2, FilterMode1.Maximum, None);
                    protocol.ScanListAppendChannel(ChannelType2.Digital);
                    protocol.ScanListAppendChannel(ChannelType2.Rate, RateRange1.Rate5000);
                    protocol.ScanListAppendChannel(ChannelType2.Counter);
                    await protocol.SetRateChannelMovingAverageAsync(16, None);
                    await protocol.SendScanListAsync(None);
                    await protocol.SetDioStatesAsync(line0, None);
                    await protocol.SetScanRateAsync(375, None);
                    await protocol.SetDecimationFactorAsync(2, None);
                    await protocol.SetPacketSizeAsync(512, None);
                    await protocol.SetDioOutputValuesAsync(line0, None);
                    Assert.Equal(new[] { true, true, false, false, false, false, false }, (bool[])await protocol.QueryDioValuesAsync(None));
                    await protocol.SendResetCounterAsync(None);
                    unit.Pulses = 9100;
                    await protocol.AcquisitionStartAsync(AcquisitionStartMode2.Normal, None);
                    short[] words = await Scans(protocol, 5, 300);
                    await UsbTests.Stop(protocol, unit);
                    for (int i = 0; i < words.Length; i += 5)
                    {
                        UsbTests.Near(-0.6 * range0, words[i], -32768, 32767, -range0, range0);
                        UsbTests.Near(0.3 * range2, words[i + 1], -32768, 32767, -range2, range2);
                        Assert.Equal(0x0300, words[i + 2]);
                        UsbTests.Near(4321, words[i + 3] + 32768, 0, 65535, 0, 5000);
                        Assert.Equal(100, words[i + 4] + 32768);
                    }
                }
            }
        }

        [Theory]
        [InlineData("4108")]
        [InlineData("4208")]
        public async Task Di4x08SyncCommandsReachTheUnit(string model)
        {
            var unit = Unit.Create(model, "5YNC" + model);
            unit.SyncConstant = 1234;
            using (UsbBus.Attach(unit))
            {
                dynamic protocol = Connect(unit);
                using ((IDisposable)protocol)
                {
                    Assert.Equal(new[] { 1234 }, (int[])await protocol.SyncGetAsync(SyncGetDetail1.PreferredTimingConstant, None));
                    await protocol.SyncSetAsync(4321, None);
                    Assert.Equal(4321, unit.SyncConstant);
                    await protocol.SetScanRateAsync(375, None);
                    await protocol.SyncStartAsync(0x401, None);
                    Assert.True(unit.Streaming);
                    await Scans(protocol, 1, 100);
                    await UsbTests.Stop(protocol, unit);
                    Assert.Equal(new[] { 4321 }, (int[])await protocol.SyncGetAsync(SyncGetDetail1.ForcedResync, None));
                    Assert.Equal(new[] { 0x401 }, (int[])await protocol.SyncGetAsync(SyncGetDetail1.TimeParameter, None));
                    Assert.Equal(new[] { 4321 }, (int[])await protocol.SyncGetAsync(SyncGetDetail1.ActiveTimingConstant, None));
                    Assert.Equal(new[] { 4321, 0x401 }, (int[])await protocol.SyncGetAsync(SyncGetDetail1.PerformanceCharacteristics, None));
                }
            }
        }

        [Fact]
        public async Task Di245StreamsAnalogAndThermocoupleWordsWithTheDigitalWordLast()
        {
            var unit = new Unit245("2450D1E2F3");
            unit.CalibrationDate = new DateTime(2025, 11, 30);
            unit.Volts[0] = -12.5;
            unit.Celsius[1] = 250.25;
            unit.Volts[3] = 0.0421;
            unit.Inputs[0] = unit.Inputs[6] = true;
            using (UsbBus.Attach(unit))
            using (var protocol = (Protocols.DI245.Protocol)Connect(unit))
            {
                await UsbTests.Identify(protocol, unit.Name, unit.Serial);
                Assert.Equal(new DateTime(2025, 11, 30), await protocol.QueryCalibrationDateAsync(None));
                protocol.ScanListReset();
                // Appended first, the digital entry still ends the scan.
                protocol.ScanListAppendChannel(ChannelType1.Digital);
                protocol.ScanListAppendChannel(ChannelType1.Analog, 0, AnalogRange1.Bipolar25000);
                protocol.ScanListAppendChannel(ChannelType1.Thermocouple, 1, ThermocoupleRange1.K);
                protocol.ScanListAppendChannel(ChannelType1.Analog, 3, AnalogRange1.Bipolar50);
                await protocol.SendScanListAsync(None);
                // 8000 Hz / ((2 + 3) * (0 + 1)), a tenth of it for three inputs: 160 scans per second.
                await protocol.SetXRateAsync(2, 0, None);
                Assert.Equal((2, 0), (unit.XRateAF, unit.XRateSF));
                await protocol.AcquisitionStartAsync(None);
                var words = await Scans(protocol, 4, 20);
                await UsbTests.Stop(protocol, unit);
                for (int i = 0; i < words.Length; i += 4)
                {
                    UsbTests.Near(-12.5, words[i], -32768, 32767, -25, 25);
                    UsbTests.Near(250.25, words[i + 1] >> 2, -8191, 8190, -200, 1372);
                    UsbTests.Near(0.0421, words[i + 2], -32768, 32767, -0.05, 0.05);
                    Assert.Equal(0x4100, words[i + 3]);
                }
            }
        }

        // The "stop 0N" trailer that ends a packet: 1 overflow, 2 unstable link, and on DI4x08
        // 3 a synchronization error.
        [Theory]
        [InlineData("4108", 3)]
        [InlineData("4208", 3)]
        [InlineData("2450", 2)]
        public async Task StopTrailerEndsTheRead(string model, int codes)
        {
            var unit = Unit.Create(model, "5709AB01");
            var errors = new[] { typeof(OverflowException), typeof(IOException), typeof(SynchronizationException) };
            var words = new short[1024];
            using (UsbBus.Attach(unit))
            {
                dynamic protocol = Connect(unit);
                using ((IDisposable)protocol)
                {
                    if (model == "2450")
                    {
                        await protocol.SetXRateAsync(0, 3, None);
                        await protocol.AcquisitionStartAsync(None);
                    }
                    else
                    {
                        await protocol.SetScanRateAsync(375, None);
                        await protocol.AcquisitionStartAsync(AcquisitionStartMode2.Normal, None);
                    }
                    for (int n = 1; n <= codes; n++)
                    {
                        unit.Trailer = n;
                        await Assert.ThrowsAsync(errors[n - 1], () => (Task)protocol.ReadDataAsync(words, 0, words.Length, None));
                        // Takes the scans of the failed packet, so the next read fetches a new one.
                        await protocol.ReadDataAsync(words, 0, words.Length, None);
                    }
                    await UsbTests.Stop(protocol, unit);
                }
            }
        }
    }
}
