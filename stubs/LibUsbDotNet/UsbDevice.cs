// Stand-in for the LibUsbDotNet package, not the real library: only the members that
// 004_Pribero/src/Misc calls, working on the simulated instruments of LibUsbDotNet.Simulation.
using System;
using System.Collections.Generic;
using System.Threading;
using LibUsbDotNet.Main;
using LibUsbDotNet.Simulation;

namespace LibUsbDotNet
{
    /// <summary>
    /// Configuration and interface calls on an opened device.
    /// </summary>
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);
        bool ClaimInterface(int interfaceID);
        bool ReleaseInterface(int interfaceID);
    }

    /// <summary>
    /// An open handle on one unit of the simulated bus; UsbRegistry.Open makes one.
    /// </summary>
    public class UsbDevice : IUsbDevice
    {
        static readonly List<UsbDevice> Opened = new List<UsbDevice>();
        [ThreadStatic] static string lastError;

        internal readonly Unit Unit;

        internal UsbDevice(Unit unit)
        {
            Unit = unit;
            lock (Opened) Opened.Add(this);
        }

        /// <summary>
        /// The units attached to the simulated bus now.
        /// </summary>
        public static UsbRegDeviceList AllLibUsbDevices
        {
            get { return new UsbRegDeviceList(Array.ConvertAll(UsbBus.Units, unit => new UsbRegistry(unit))); }
        }

        /// <summary>
        /// Text of the last failed transfer on this thread.
        /// </summary>
        public static string LastErrorString { get { return lastError; } }

        internal static ErrorCode Fail(ErrorCode code, string text)
        {
            lastError = code + ": " + text;
            return code;
        }

        /// <summary>
        /// Closes every handle still open, as the driver does when the process leaves it.
        /// </summary>
        public static void Exit()
        {
            UsbDevice[] open;
            lock (Opened) open = Opened.ToArray();
            foreach (var device in open) device.Close();
        }

        public bool IsOpen { get { lock (Opened) return Opened.Contains(this); } }

        internal static int Handles(Unit unit) { lock (Opened) return Opened.FindAll(device => device.Unit == unit).Count; }

        public bool Close()
        {
            bool open;
            lock (Opened) open = Opened.Remove(this);
            Unit.Wake();
            return open;
        }

        // A unit has configuration 1 with interface 0 only.
        public bool SetConfiguration(byte config) { return config == 1; }
        public bool ClaimInterface(int interfaceID) { return interfaceID == 0; }
        public bool ReleaseInterface(int interfaceID) { return interfaceID == 0; }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID) { return new UsbEndpointReader(this); }
        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID) { return new UsbEndpointWriter(this); }
    }

    /// <summary>
    /// The bulk IN endpoint: each Read returns bytes of one transfer the unit sent.
    /// </summary>
    public class UsbEndpointReader : IDisposable
    {
        readonly UsbDevice device;
        int aborts;

        internal UsbEndpointReader(UsbDevice device) { this.device = device; }

        /// <summary>
        /// Waits up to timeout ms for a transfer and copies at most count bytes of it.
        /// </summary>
        public ErrorCode Read(byte[] buffer, int offset, int count, int timeout, out int transferLength)
        {
            int seen = aborts;
            var code = device.Unit.Receive(buffer, offset, count, timeout, () => seen != aborts || !device.IsOpen, out transferLength);
            return code == ErrorCode.Success ? code : UsbDevice.Fail(code, "read of " + count + " bytes within " + timeout + " ms");
        }

        /// <summary>
        /// Drops the transfers the unit has sent and nobody read.
        /// </summary>
        public bool ReadFlush() { device.Unit.Discard(); return true; }

        // Nothing is held on the host side between transfers.
        public bool Flush() { return true; }

        /// <summary>
        /// Ends the reads waiting now with IoCancelled; later reads wait again.
        /// </summary>
        public bool Abort()
        {
            Interlocked.Increment(ref aborts);
            device.Unit.Wake();
            return true;
        }

        public void Dispose() { Abort(); }
    }

    /// <summary>
    /// The bulk OUT endpoint: each Write hands its bytes to the unit at once.
    /// </summary>
    public class UsbEndpointWriter : IDisposable
    {
        readonly UsbDevice device;

        internal UsbEndpointWriter(UsbDevice device) { this.device = device; }

        public ErrorCode Write(byte[] buffer, int offset, int count, int timeout, out int transferLength)
        {
            transferLength = 0;
            if (!device.IsOpen) return UsbDevice.Fail(ErrorCode.DeviceNotOpen, "write to a closed device");
            device.Unit.Take(buffer, offset, count);
            transferLength = count;
            return ErrorCode.Success;
        }

        // Writes reach the unit within Write, so nothing is pending to flush or abort.
        public bool Flush() { return true; }
        public bool Abort() { return true; }
        public void Dispose() { }
    }
}
