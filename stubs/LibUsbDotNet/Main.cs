// Stand-in for the LibUsbDotNet package, not the real library: the LibUsbDotNet.Main types
// that 004_Pribero/src/Misc uses, over the simulated bus of LibUsbDotNet.Simulation.
using System;
using LibUsbDotNet.Simulation;

namespace LibUsbDotNet.Main
{
    public enum ErrorCode
    {
        Success = 0,
        IoTimedOut,
        IoCancelled,
        DeviceNotOpen
    }

    public enum ReadEndpointID : byte
    {
        Ep01 = 0x81
    }

    public enum WriteEndpointID : byte
    {
        Ep01 = 0x01
    }

    /// <summary>
    /// Selects the devices of one vendor id.
    /// </summary>
    public class UsbDeviceFinder
    {
        public UsbDeviceFinder(int vid) { Vid = vid; }

        public int Vid { get; private set; }
    }

    /// <summary>
    /// One device seen on the bus, not yet opened.
    /// </summary>
    public class UsbRegistry
    {
        internal readonly Unit Unit;

        internal UsbRegistry(Unit unit) { Unit = unit; }

        public int Pid { get { return Unit.Pid; } }

        /// <summary>
        /// Opens a handle; fails once the unit has been detached.
        /// </summary>
        public bool Open(out UsbDevice usbDevice)
        {
            usbDevice = Array.IndexOf(UsbBus.Units, Unit) < 0 ? null : new UsbDevice(Unit);
            return usbDevice != null;
        }
    }

    /// <summary>
    /// A fixed list of devices seen on the bus.
    /// </summary>
    public class UsbRegDeviceList
    {
        readonly UsbRegistry[] items;

        internal UsbRegDeviceList(UsbRegistry[] items) { this.items = items; }

        public int Count { get { return items.Length; } }

        public UsbRegistry this[int index] { get { return items[index]; } }

        public UsbRegDeviceList FindAll(UsbDeviceFinder usbDeviceFinder)
        {
            return new UsbRegDeviceList(Array.FindAll(items, item => item.Unit.Vid == usbDeviceFinder.Vid));
        }
    }
}
