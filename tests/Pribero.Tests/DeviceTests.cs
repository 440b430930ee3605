/*
 * Opens each model's simulated USB unit as its device class. It then checks discovery, connecting
 * and identifying, refusal of a unit that answers as another model, and channel creation. Models
 * is the table every theory draws on: the device type, whether Discovery finds the model, the
 * sorted names of its supported channel types, and its analog input count. Open chooses between
 * Discovery and a protocol built directly over a LibusbStream. OpenAs is also called on its own,
 * to pair a protocol with a unit of the wrong model. The xUnit collection "usb" keeps these tests
 * from running in parallel with the others sharing the simulated bus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LibUsbDotNet;
using LibUsbDotNet.Main;
using LibUsbDotNet.Simulation;
using Pribero.Devices;
using Pribero.Misc;
using Xunit;

namespace Pribero.Tests
{
    // Finding, connecting and identifying each model, and creating its channels (the device part).
    [Collection("usb")]
    public class DeviceTests
    {
        // The device class each model's unit is opened as, and whether Discovery finds it.
        static readonly Dictionary<string, (Type Device, bool Discovered, string Channels, int Analog)> Models = new Dictionary<string, (Type, bool, string, int)>
        {
            // Keys are unit names. "2109" opens as DI2108P and "2450" as DI245, and the Channels
            // string must equal the sorted type names joined by spaces.
            ["1100"] = (typeof(Devices.DI1100.Device), true, "AnalogVoltageIn DigitalIn", 4),
            ["1120"] = (typeof(Devices.DI1120.Device), true, "AnalogVoltageIn CounterIn DigitalIn DigitalOut FrequencyIn", 4),
            ["2008"] = (typeof(Devices.DI2008.Device), true, "AnalogVoltageIn CounterIn DigitalIn DigitalOut FrequencyIn ThermocoupleIn", 8),
            ["2108"] = (typeof(Devices.DI2108.Device), true, "AnalogVoltageIn CounterIn DigitalIn DigitalOut FrequencyIn", 8),
            ["2109"] = (typeof(Devices.DI2108P.Device), true, "AnalogVoltageIn CounterIn DigitalIn DigitalOut FrequencyIn", 8),
            ["1110"] = (typeof(Devices.DI1110.Device), true, "AnalogVoltageIn CounterIn DigitalIn DigitalOut FrequencyIn", 4),
            ["2450"] = (typeof(Devices.DI245.Device), false, "AnalogVoltageIn DigitalIn ThermocoupleIn", 4),
            ["4108"] = (typeof(Devices.DI4108.Device), false, "AnalogVoltageIn CounterIn DigitalIn DigitalOut FrequencyIn", 8),
            ["4208"] = (typeof(Devices.DI4208.Device), false, "AnalogVoltageIn CounterIn DigitalIn DigitalOut FrequencyIn", 8),
        };

        // A device over the unit: through Discovery where it finds the model, else through its
        // Device(Protocol) constructor over a LibusbStream opened on the simulated bus.
        internal static async Task<IDevice> Open(Unit unit)
        {
            // The discovery test asserts that Discovery lists devices in attach order. When
            // several units of one model are attached, Last therefore picks the one attached most
            // recently.
            if (Models[unit.Name].Discovered)
                return (await Discovery.AllDevicesAsync()).Last(device => device.GetType() == Models[unit.Name].Device);
            return OpenAs(unit.Name, UsbTests.Open(unit));
        }

        static IDevice OpenAs(string model, LibusbStream stream)
        {
            // Any name not listed, in practice "2109", opens as DI2108P.
            switch (model)
            {
                case "1100": return new Devices.DI1100.Device(new Protocols.DI1100.Protocol(stream));
                case "1120": return new Devices.DI1120.Device(new Protocols.DI1120.Protocol(stream));
                case "2008": return new Devices.DI2008.Device(new Protocols.DI2008.Protocol(stream));
                case "2108": return new Devices.DI2108.Device(new Protocols.DI2108.Protocol(stream));
                case "1110": return new Devices.DI1110.Device(new Protocols.DI1110.Protocol(stream));
                case "2450": return new Devices.DI245.Device(new Protocols.DI245.Protocol(stream));
                case "4108": return new Devices.DI4108.Device(new Protocols.DI4108.Protocol(stream));
                case "4208": return new Devices.DI4208.Device(new Protocols.DI4208.Protocol(stream));
                default: return new Devices.DI2108P.Device(new Protocols.DI2108P.Protocol(stream));
            }
        }

        [Fact]
        public async Task DiscoveryFindsAttachedUnitsByModelAndSerial()
        {
            // The index counts only discovered models. "2008" is third, so its unit gets serial
            // "SN2X4Y5Z6W7" and reports the first eight characters, "SN2X4Y5Z".
            var units = Models.Where(m => m.Value.Discovered).Select((m, i) => Unit.Create(m.Key, "SN" + i + "X4Y5Z6W7")).ToList();
            var plugs = units.Select(UsbBus.Attach).ToList();
            try
            {
                var all = await Discovery.AllDevicesAsync();
                Assert.Equal(units.Select(u => Models[u.Name].Device), all.Select(d => d.GetType()));
                Assert.Equal(new[] { typeof(Devices.DI2008.Device) }, (await Discovery.ByModelAsync(typeof(Devices.DI2008.Device))).Select(d => d.GetType()));
                // A device interface selects every series that implements it.
                var every = await Discovery.ByModelAsync(typeof(IReadOnlyDeviceBaseClock));
                // Every discovered model implements IReadOnlyDeviceBaseClock, so the interface
                // query returns one device per unit.
                Assert.Equal(units.Count, every.Count);
                var bySerial = await Discovery.BySerialAsync("SN2X4Y5Z");
                Assert.IsType<Devices.DI2008.Device>(bySerial);
                Assert.Equal("SN2X4Y5Z", bySerial.Serial);
                Assert.Null(await Discovery.BySerialAsync("NOSUCHSN"));
                // The other units stay open only through all and every, not through the searches.
                Assert.All(units.Where((u, i) => i != 2), u => Assert.Equal(2, u.Handles));
                // Unplugging the only DI2008 unit leaves ByModelAsync with nothing to return.
                plugs[2].Dispose();
                Assert.Empty(await Discovery.ByModelAsync(typeof(Devices.DI2008.Device)));
                // IExternalClock is refused as a selector with ArgumentOutOfRangeException, and
                // null is refused with ArgumentNullException.
                await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => Discovery.ByModelAsync(typeof(IExternalClock)));
                await Assert.ThrowsAsync<ArgumentNullException>(() => Discovery.ByModelAsync(null));
            }
            finally
            {
                // All plugs are unplugged even when an assertion fails, and the final check then
                // finds an empty bus.
                plugs.ForEach(plug => plug.Dispose());
            }
            Assert.Empty(await Discovery.AllDevicesAsync());
        }

        public static IEnumerable<object[]> ModelNames() { return Models.Keys.Select(name => new object[] { name }); }

        [Theory, MemberData(nameof(ModelNames))]
        public async Task ConnectsIdentifiesAndDisconnects(string model)
        {
            var unit = Unit.Create(model, "Q1W2E3R4T5Y6");
            // FirmwareRevision is read through dynamic because IDevice does not expose it.
            unit.Firmware = 0x6A;
            using (UsbBus.Attach(unit))
            {
                var device = await Open(unit);
                var connection = (IConnection)device;
                await connection.ConnectAsync();
                Assert.True(connection.IsConnected);
                await device.QueryDeviceAsync();
                // The model string is "DI-" plus the unit name, except "2109" gives "DI-2108-P"
                // and "2450" gives "DI-245". The serial is the first eight characters of the
                // unit's.
                Assert.Equal(("Pribero Instruments, Inc.", "DI-" + (model == "2109" ? "2108-P" : model == "2450" ? "245" : model), "Q1W2E3R4"), (device.Manufacturer, device.Model, device.Serial));
                Assert.Equal(0x6A, (int)((dynamic)device).FirmwareRevision);
                await connection.DisconnectAsync();
                Assert.False(connection.IsConnected);
                ((IDisposable)device).Dispose();
            }
        }

        [Theory, MemberData(nameof(ModelNames))]
        public async Task RefusesAUnitThatAnswersAnotherModel(string model)
        {
            // The 2008 test uses a 1100 unit and every other model uses a 2008 unit, so the unit
            // never matches the protocol.
            var other = Unit.Create(model == "2008" ? "1100" : "2008", "Q1W2E3R4T5Y6");
            using (UsbBus.Attach(other))
            {
                // The unit is opened through the finder rather than Discovery, so OpenAs can put
                // the requested model's protocol on it.
                var found = UsbDevice.AllLibUsbDevices.FindAll(new UsbDeviceFinder(1667));
                Assert.True(found[found.Count - 1].Open(out UsbDevice usb));
                var device = OpenAs(model, new LibusbStream(usb));
                // Identification, not construction or opening, is what detects the mismatch.
                await Assert.ThrowsAsync<NotSupportedException>(() => device.QueryDeviceAsync());
                ((IDisposable)device).Dispose();
            }
        }

        [Theory, MemberData(nameof(ModelNames))]
        public async Task ChannelFactoryMakesEachSupportedChannelOnce(string model)
        {
            var unit = Unit.Create(model, "Q1W2E3R4T5Y6");
            using (UsbBus.Attach(unit))
            {
                var device = await Open(unit);
                Assert.Equal(Models[model].Channels, string.Join(" ", device.SupportedChannels.Keys.Select(t => t.Name).OrderBy(n => n)));
                // The first supported type numbers its channels from 1, and the analog type's
                // maximum equals the table's analog count.
                Assert.Equal((1, Models[model].Analog), (device.SupportedChannels.Values.First().Minimum, device.SupportedChannels.First(c => c.Key.Name == "AnalogVoltageIn").Value.Maximum));
                foreach (var supported in device.SupportedChannels)
                {
                    // Asking again for the same type and number returns the same instance, and one
                    // past the maximum throws.
                    var channel = device.ChannelFactory(supported.Key, supported.Value.Maximum);
                    Assert.IsType(supported.Key, channel);
                    Assert.Equal(supported.Value.Maximum, channel.Number);
                    Assert.Same(channel, device.ChannelFactory(supported.Key, supported.Value.Maximum));
                    Assert.Throws<ArgumentOutOfRangeException>(() => device.ChannelFactory(supported.Key, supported.Value.Maximum + 1));
                }
                // Repeated requests add nothing, so exactly one channel exists per supported type.
                Assert.Equal(device.SupportedChannels.Count, device.Channels.Count);
                // An interface is not one of the supported concrete types, so it is refused with
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => device.ChannelFactory(typeof(IAnalogVoltage), 1));
                Assert.Throws<ArgumentNullException>(() => device.ChannelFactory(null, 1));
                ((IDisposable)device).Dispose();
            }
        }
    }
}
