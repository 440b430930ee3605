using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using LibUsbDotNet.Simulation;
using Pribero.Collections;
using Pribero.Exceptions;
using Pribero.Misc;
using Pribero.Protocols.Enums;
using Xunit;

namespace Pribero.Tests
{
    // Every test that touches the simulated bus is in the "usb" collection, which xunit runs one
    // test at a time: the bus is one per process. The path is unit -> LibUsbDotNet stand-in ->
    // LibusbStream -> Protocol.
    [Collection("usb")]
    public class UsbTests
    {
        internal static LibusbStream Open(Unit unit)
        {
            var found = UsbDevice.AllLibUsbDevices.FindAll(new UsbDeviceFinder(1667));
            // The unit a test attached is the last of its product id (PRIBERO_SIM_USB's come first).
            for (int i = found.Count - 1; ; i--)
            {
                if (found[i].Pid == unit.Pid && found[i].Open(out UsbDevice device))
                    return new LibusbStream(device);
            }
        }

        // Any of the five protocols on the unit, clocked at its fastest.
        static async Task<dynamic> Connect(Unit unit)
        {
            var stream = Open(unit);
            switch (unit.Name)
            {
                case "1100": var p1100 = new Protocols.DI1100.Protocol(stream); await p1100.SetScanRateAsync(1500); return p1100;
                case "1120": var p1120 = new Protocols.DI1120.Protocol(stream); await p1120.SetScanRateAsync(375); return p1120;
                case "2008": var p2008 = new Protocols.DI2008.Protocol(stream); await p2008.SetScanRateAsync(4); return p2008;
                case "2108": var p2108 = new Protocols.DI2108.Protocol(stream); await p2108.SetScanRateAsync(375); return p2108;
                default: var p2109 = new Protocols.DI2108P.Protocol(stream); await p2109.SetSampleRateAsync(750); return p2109;
            }
        }

        static Task Start(dynamic protocol)
        {
            if (protocol is Protocols.DI1100.Protocol) return protocol.AcquisitionStartAsync(AcquisitionStartMode1.Normal);
            if (protocol is Protocols.DI1120.Protocol || protocol is Protocols.DI2108.Protocol) return protocol.AcquisitionStartAsync(AcquisitionStartMode2.Normal);
            return protocol.AcquisitionStartAsync();
        }

        // Stop drains up to the unit's "stop\r"; without it the drain would end only at its 8 s timeout.
        internal static async Task Stop(dynamic protocol, Unit unit)
        {
            var watch = Stopwatch.StartNew();
            await protocol.AcquisitionStopAsync(CancellationToken.None);
            Assert.InRange(watch.ElapsedMilliseconds, 0, 4000);
            Assert.False((bool)protocol.IsAcquiring);
            Assert.False(unit.Streaming);
        }

        // Identity as the devices query it: info 0, 1, 6, 2.
        internal static async Task Identify(dynamic protocol, string name, string serial)
        {
            Assert.Equal("PRIBERO", (string)await protocol.QueryDeviceManufacturerAsync(CancellationToken.None));
            Assert.Equal(name, (string)await protocol.QueryDeviceNameAsync(CancellationToken.None));
            Assert.Equal(serial, (string)await protocol.QuerySerialAsync(CancellationToken.None));
            Assert.Equal(0x70, (int)await protocol.QueryFirmwareRevisionAsync(CancellationToken.None));
        }

        static async Task<short[]> Scans(Func<short[], int, int, Task<int>> read, int entries, int scans)
        {
            var words = new short[entries * scans];
            for (int n = 0; n < scans; )
                n += await read(words, n * entries, scans - n);
            return words;
        }

        // Converts a count as the device classes of 002 do (counts [min, max] onto [low, high])
        // and checks it is within one count of the input the unit was given.
        internal static void Near(double input, double count, double min, double max, double low, double high)
        {
            double value = new ReadOnlyRange<double>(min, max).TransposeValueBetweenRanges(count, new ReadOnlyRange<double>(low, high));
            Assert.InRange(value, input - (high - low) / (max - min), input + (high - low) / (max - min));
        }

        [Fact]
        public async Task Di1100StreamsTwelveBitCountsWithInvertedDigitalInputs()
        {
            var unit = new Unit1100("11000001");
            unit.Volts[3] = -7.25;
            unit.Volts[1] = 1.5;
            unit.Inputs[1] = true;
            using (UsbBus.Attach(unit))
            using (var protocol = new Protocols.DI1100.Protocol(Open(unit)))
            {
                await Identify(protocol, "1100", "11000001");
                protocol.ScanListReset();
                protocol.ScanListAppendChannel(3);
                protocol.ScanListAppendChannel(1);
                await protocol.SendScanListAsync();
                await protocol.SetScanRateAsync(3000);
                await protocol.SetPacketSizeAsync(64);
                await protocol.AcquisitionStartAsync(AcquisitionStartMode1.Normal);
                var words = await Scans(protocol.ReadDataAsync, 2, 100);
                await Stop(protocol, unit);
                for (int i = 0; i < words.Length; i += 2)
                {
                    Near(-7.25, words[i] / 16, -2048, 2047, -10, 10);
                    Near(1.5, words[i + 1] / 16, -2048, 2047, -10, 10);
                    Assert.Equal(2, ~words[i] & 3);
                }
            }
        }

        [Fact]
        public async Task Di1120StreamsGainsDigitalRateAndCounterWords()
        {
            var unit = new Unit1120("1120A1B2C3");
            unit.Volts[0] = 42.5;
            unit.Volts[2] = -3.3;
            unit.Inputs[0] = true;
            unit.Frequency = 1234;
            unit.Pulses = 1000;
            var line5 = new[] { false, false, false, false, false, true, false };
            using (UsbBus.Attach(unit))
            using (var protocol = new Protocols.DI1120.Protocol(Open(unit)))
            {
                await Identify(protocol, "1120", "1120A1B2C3");
                protocol.ScanListReset();
                protocol.ScanListAppendChannel(ChannelType2.Analog, 0, AnalogRange2.Bipolar100000);
                protocol.ScanListAppendChannel(ChannelType2.Analog, 2, AnalogRange2.Bipolar5000);
                protocol.ScanListAppendChannel(ChannelType2.Digital);
                protocol.ScanListAppendChannel(ChannelType2.Rate, RateRange1.Rate5000);
                protocol.ScanListAppendChannel(ChannelType2.Counter);
                await protocol.SendScanListAsync();
                await protocol.SetFilterAsync(2, FilterMode1.CicFilter);
                await protocol.SetRateChannelMovingAverageAsync(8);
                await protocol.SetScanRateAsync(375);
                await protocol.SetDecimationFactorAsync(4);
                // Line 5 made an output and driven high; din answers line i in bit 7 - i.
                await protocol.SetDioStatesAsync(line5);
                await protocol.SetDioOutputValuesAsync(line5);
                Assert.Equal(new[] { true, false, false, false, false, true, false }, await protocol.QueryDioValuesAsync());
                await protocol.SendResetCounterAsync();
                unit.Pulses = 1321;
                await protocol.AcquisitionStartAsync(AcquisitionStartMode2.Normal);
                var words = await Scans(protocol.ReadDataAsync, 5, 300);
                await Stop(protocol, unit);
                for (int i = 0; i < words.Length; i += 5)
                {
                    Near(42.5, words[i], -32768, 32767, -100, 100);
                    Near(-3.3, words[i + 1], -32768, 32767, -5, 5);
                    Assert.Equal(0x2100, words[i + 2]);
                    Near(1234, words[i + 3] + 32768, 0, 65535, 0, 5000);
                    Assert.Equal(321, words[i + 4] + 32768);
                }
            }
        }

        [Fact]
        public async Task Di2008StreamsBothVoltageTablesAndThermocouplesAtItsClock()
        {
            var unit = new Unit2008("2008F00D00");
            unit.Volts[0] = 7.77;
            unit.Volts[1] = -0.123;
            unit.Celsius[2] = 100.5;
            using (UsbBus.Attach(unit))
            using (var protocol = new Protocols.DI2008.Protocol(Open(unit)))
            {
                await Identify(protocol, "2008", "2008F00D00");
                protocol.ScanListReset();
                protocol.ScanListAppendChannel(ChannelType1.Analog, 0, AnalogRange1.Bipolar10000);
                protocol.ScanListAppendChannel(ChannelType1.Analog, 1, AnalogRange1.Bipolar250);
                protocol.ScanListAppendChannel(ChannelType1.Thermocouple, 2, ThermocoupleRange1.K);
                await protocol.SendScanListAsync();
                await protocol.SetFilterAsync(1, FilterMode2.Average);
                await protocol.SetScanRateAsync(4);
                await protocol.SetDecimationFactorAsync(1);
                await protocol.SetPacketSizeAsync(16);
                var watch = Stopwatch.StartNew();
                await protocol.AcquisitionStartAsync();
                var words = await Scans(protocol.ReadDataAsync, 3, 10);
                // Three inputs share the 800 Hz clock: 800 / 4 / 1 / 3 scans per second.
                Assert.True(watch.Elapsed.TotalSeconds >= 10 / (800.0 / 4 / 3));
                await Stop(protocol, unit);
                for (int i = 0; i < words.Length; i += 3)
                {
                    Near(7.77, words[i], -32768, 32767, -10, 10);
                    Near(-0.123, words[i + 1], -32768, 32767, -0.25, 0.25);
                    Near(100.5, words[i + 2], -32767, 32766, -200, 1372);
                }
            }
        }

        [Fact]
        public async Task Di2108StreamsTenVoltWords()
        {
            var unit = new Unit2108("2108BEEF01");
            unit.Volts[7] = -9.99;
            unit.Volts[5] = 0.001;
            using (UsbBus.Attach(unit))
            using (var protocol = new Protocols.DI2108.Protocol(Open(unit)))
            {
                await Identify(protocol, "2108", "2108BEEF01");
                protocol.ScanListReset();
                protocol.ScanListAppendChannel(ChannelType2.Analog, 7);
                protocol.ScanListAppendChannel(ChannelType2.Analog, 5);
                await protocol.SendScanListAsync();
                await protocol.SetScanRateAsync(375);
                await protocol.AcquisitionStartAsync(AcquisitionStartMode2.Normal);
                var words = await Scans(protocol.ReadDataAsync, 2, 300);
                await Stop(protocol, unit);
                for (int i = 0; i < words.Length; i += 2)
                {
                    Near(-9.99, words[i], -32768, 32767, -10, 10);
                    Near(0.001, words[i + 1], -32768, 32767, -10, 10);
                }
            }
        }

        [Fact]
        public async Task Di2108PStreamsBipolarAndUnipolarRanges()
        {
            var unit = new Unit2108P("2109CAFE01");
            unit.Volts[3] = 4.2;
            unit.Volts[6] = 7.5;
            unit.Volts[0] = 0.3;
            using (UsbBus.Attach(unit))
            using (var protocol = new Protocols.DI2108P.Protocol(Open(unit)))
            {
                await Identify(protocol, "2109", "2109CAFE01");
                protocol.ScanListReset();
                protocol.ScanListAppendChannel(ChannelType2.Analog, 3, AnalogRange3.Bipolar5000);
                protocol.ScanListAppendChannel(ChannelType2.Analog, 6, AnalogRange3.Unipolar10000);
                protocol.ScanListAppendChannel(ChannelType2.Analog, 0, AnalogRange3.Unipolar5000);
                await protocol.SendScanListAsync();
                await protocol.SetSampleRateAsync(750);
                await protocol.AcquisitionStartAsync();
                var words = await Scans(protocol.ReadDataAsync, 3, 300);
                await Stop(protocol, unit);
                for (int i = 0; i < words.Length; i += 3)
                {
                    Near(4.2, words[i], -32768, 32767, -5, 5);
                    Near(7.5, words[i + 1], -32768, 32767, 0, 10);
                    Near(0.3, words[i + 2], -32768, 32767, 0, 5);
                }
            }
        }

        [Fact]
        public async Task LedColourReachesTheUnitIdleAndWhileAReadWaits()
        {
            var unit = new Unit2108("2108LED001");
            unit.Volts[0] = 2.5;
            using (UsbBus.Attach(unit))
            using (var protocol = new Protocols.DI2108.Protocol(Open(unit)))
            {
                await protocol.SetLedColorAsync(LedColor1.Magenta);
                Assert.Equal(5, unit.Led);
                // One 16-byte packet of 8 scans every half second: 60 MHz / 65535 / 57.
                await protocol.SetPacketSizeAsync(16);
                await protocol.SetScanRateAsync(65535);
                await protocol.SetDecimationFactorAsync(57);
                await protocol.AcquisitionStartAsync(AcquisitionStartMode2.Normal);
                var words = new short[8];
                var read = protocol.ReadDataAsync(words, 0, 8);
                // The write is not queued behind the waiting read, nor echoed into the stream.
                await protocol.SetLedColorAsync(LedColor1.Cyan);
                Assert.Equal(3, unit.Led);
                Assert.False(read.IsCompleted);
                Assert.Equal(8, await read);
                await Stop(protocol, unit);
                foreach (var word in words)
                    Near(2.5, word, -32768, 32767, -10, 10);
            }
        }

        [Fact]
        public async Task Di2008CjcOffsetsAreReadFromAndStoredInTheUnit()
        {
            var unit = new Unit2008("2008C1C2C3");
            unit.CjcDelta[0] = -100;
            unit.CjcDelta[7] = 37;
            var offsets = new[] { 1, -2, 3, -4, 5, -6, 7, 100 };
            using (UsbBus.Attach(unit))
            using (var protocol = new Protocols.DI2008.Protocol(Open(unit)))
            {
                Assert.Equal(new[] { -100, 0, 0, 0, 0, 0, 0, 37 }, await protocol.QueryCjcDeltaOffsetsAsync());
                await protocol.SetCjcDeltaOffsetsAsync(offsets);
                Assert.Equal(offsets, unit.CjcDelta);
            }
        }

        [Theory]
        [InlineData("1100")]
        [InlineData("1120")]
        [InlineData("2008")]
        [InlineData("2108")]
        [InlineData("2109")]
        public async Task StaleReplyOddDataAndQueriesWhileAcquiringAreRefused(string model)
        {
            var unit = Unit.Create(model, "0DDC0DE0");
            var info0 = Encoding.ASCII.GetBytes("info 0\r");
            using (UsbBus.Attach(unit))
            {
                dynamic protocol = await Connect(unit);
                using ((IDisposable)protocol)
                {
                    var stream = (LibusbStream)protocol.Connection;
                    // A 15-byte reply left unread is the first transfer after start.
                    stream.Write(info0, 0, info0.Length);
                    await Start(protocol);
                    await Assert.ThrowsAsync<DataMisalignedException>(() => (Task)protocol.ReadDataAsync(new short[1024], 0, 1024));
                    await Assert.ThrowsAsync<InvalidOperationException>(() => (Task)protocol.QueryDeviceNameAsync());
                    await Stop(protocol, unit);
                    // A reply left unread does not echo the next command.
                    stream.Write(info0, 0, info0.Length);
                    await Assert.ThrowsAsync<InvalidDataException>(() => (Task)protocol.QueryDeviceNameAsync());
                }
            }
        }

        [Theory]
        [InlineData("1120")]
        [InlineData("2008")]
        [InlineData("2109")]
        public async Task StopTrailerEndsTheRead(string model)
        {
            var unit = Unit.Create(model, "5709AB01");
            var words = new short[1024];
            using (UsbBus.Attach(unit))
            {
                dynamic protocol = await Connect(unit);
                using ((IDisposable)protocol)
                {
                    await Start(protocol);
                    foreach (var (n, error) in new[] { (1, typeof(OverflowException)), (2, typeof(IOException)), (3, typeof(SynchronizationException)) })
                    {
                        unit.Trailer = n;
                        await Assert.ThrowsAsync(error, () => (Task)protocol.ReadDataAsync(words, 0, words.Length));
                        // Takes the scans of the failed packet, so the next read fetches a new one.
                        await protocol.ReadDataAsync(words, 0, words.Length);
                    }
                    await Stop(protocol, unit);
                }
            }
        }
    }
}
