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
    // The DI4108, DI4208 and DI245 protocols on their simulated units, by the path of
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
                case "4108": return new Protocols.DI4108.Protocol(stream);
                case "4208": return new Protocols.DI4208.Protocol(stream);
                default: return new Protocols.DI245.Protocol(stream);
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
