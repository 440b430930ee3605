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

        // Converts a count as the device classes of 002 do (counts [min, max] onto [low, high])
        // and checks it is within one count of the input the unit was given.
        internal static void Near(double input, double count, double min, double max, double low, double high)
        {
            double value = new ReadOnlyRange<double>(min, max).TransposeValueBetweenRanges(count, new ReadOnlyRange<double>(low, high));
            Assert.InRange(value, input - (high - low) / (max - min), input + (high - low) / (max - min));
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
