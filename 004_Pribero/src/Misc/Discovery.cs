/*
 * Finds attached Pribero USB hardware and wraps each opened unit as a model-specific device, built
 * over its protocol and a libusb stream. AllDevicesAsync does the enumeration, while ByModelAsync
 * and BySerialAsync each call it and then filter the result. Devices that a method does not return
 * are disposed, so the caller owns only what comes back. Each overload without a token passes
 * CancellationToken.None.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Pribero.Devices;
using Pribero.Protocols;
using LibUsbDotNet;
using LibUsbDotNet.Main;

namespace Pribero.Misc
{
    /// <summary>
    /// Holds only static members, so callers never create an instance.
    /// </summary>
    public sealed class Discovery
    {
        /// <summary>
        /// Private so the class cannot be instantiated.
        /// </summary>
        private Discovery ()
        { }

        //------------------------------------------------------
        //
        //  Public Static Methods
        //
        //------------------------------------------------------

        #region Public Static Methods

        public static Task<IReadOnlyList<IDevice>> AllDevicesAsync ()
        { return Discovery.AllDevicesAsync(CancellationToken.None); }

        public static async Task<IReadOnlyList<IDevice>> AllDevicesAsync (CancellationToken cancellationToken)
        {
            // Fails fast before any USB work is queued.
            cancellationToken.ThrowIfCancellationRequested();

            // Enumerating and opening devices blocks, so the work runs on Task.Run;
            // ConfigureAwait(false) lets the continuation resume on any thread.
            return await Task.Run<IReadOnlyList<IDevice>>(() =>
                {
                    // Assemble a collection of all Pribero devices found
                    var devices = new List<IDevice>();

                    // We only support the USB class of Pribero hardware, so filter our query
                    var matches = UsbDevice.AllLibUsbDevices.FindAll(new UsbDeviceFinder(1667));
                    cancellationToken.ThrowIfCancellationRequested();

                    // One out variable serves every Open call; each successful open hands its
                    // current value to a new LibusbStream.
                    UsbDevice usbDevice = null;

                    // A match whose product ID has no case is skipped without being opened, and a
                    // match whose Open returns false is also skipped. The result can therefore be
                    // shorter than matches.Count, and it is empty when nothing matches.
                    for (int next = 0; next < matches.Count; next++)
                    {
                        // Based on the product ID, adjudicate the hardware type
                        switch (matches[next].Pid)
                        {
                            // DI-1100 series
                            case 4352:
                                if (matches[next].Open(out usbDevice) == true)
                                { devices.Add(new Devices.DI1100.Device(new Protocols.DI1100.Protocol(new LibusbStream(usbDevice)))); }
                                break;

                            // DI-1110 series
                            case 4368:
                                if (matches[next].Open(out usbDevice) == true)
                                { devices.Add(new Devices.DI1110.Device(new Protocols.DI1110.Protocol(new LibusbStream(usbDevice)))); }
                                break;

                            // DI-1120 series
                            case 4384:
                                if (matches[next].Open(out usbDevice) == true)
                                { devices.Add(new Devices.DI1120.Device(new Protocols.DI1120.Protocol(new LibusbStream(usbDevice)))); }
                                break;

                            // DI-2008 series
                            case 8200:
                                if (matches[next].Open(out usbDevice) == true)
                                { devices.Add(new Devices.DI2008.Device(new Protocols.DI2008.Protocol(new LibusbStream(usbDevice)))); }
                                break;

                            // DI-2108 series
                            case 8456:
                                if (matches[next].Open(out usbDevice) == true)
                                { devices.Add(new Devices.DI2108.Device(new Protocols.DI2108.Protocol(new LibusbStream(usbDevice)))); }
                                break;

                            // DI-2108-P series
                            case 8457:
                                if (matches[next].Open(out usbDevice) == true)
                                { devices.Add(new Devices.DI2108P.Device(new Protocols.DI2108P.Protocol(new LibusbStream(usbDevice)))); }
                                break;
                        }

                        // Checked after each device so a cancelled search stops between opens;
                        // devices already opened in this pass are closed before it throws.
                        if (cancellationToken.IsCancellationRequested == true)
                        { devices.ForEach(device => ((IDisposable)device).Dispose()); }
                        cancellationToken.ThrowIfCancellationRequested();
                    }

                    // Every device in the list is open, and the caller is responsible for
                    // disposing them.
                    return devices;
                }).ConfigureAwait(false);
        }

        public static Task<IReadOnlyList<IDevice>> ByModelAsync (Type model)
        { return Discovery.ByModelAsync(model, CancellationToken.None); }

        /// <summary>
        /// The model is tested with IsAssignableFrom, so passing typeof(IDevice) keeps every found
        /// device, while a concrete device class keeps that class and anything derived from it.
        /// </summary>
        public static async Task<IReadOnlyList<IDevice>> ByModelAsync (Type model, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (model == null) throw new ArgumentNullException("model");
            // A type that is not IDevice or assignable to it cannot match any device, so it is
            // rejected before any USB work is done.
            if (typeof(IDevice).IsAssignableFrom(model) == false) throw new ArgumentOutOfRangeException("model");

            var devices = new List<IDevice>();
            var collection = await Discovery.AllDevicesAsync(cancellationToken).ConfigureAwait(false);

            foreach (var device in collection)
            {
                // Devices that do not match are disposed here because the caller never receives a
                // reference to them.
                if (model.IsAssignableFrom(device.GetType()) == true)
                { devices.Add(device); }
                else
                { ((IDisposable)device).Dispose(); }
            }

            return devices;
        }
        
        public static Task<IDevice> BySerialAsync (string serial)
        { return Discovery.BySerialAsync(serial, CancellationToken.None); }

        /// <summary>
        /// Returns the first device whose serial matches, or null when none does.
        /// </summary>
        public static async Task<IDevice> BySerialAsync (string serial, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (serial == null) throw new ArgumentNullException("serial");

            var collection = await Discovery.AllDevicesAsync(cancellationToken).ConfigureAwait(false);
            IDevice found = null;
            try
            {
                foreach (var device in collection)
                {
                    // The serial is available only after the query, so devices are queried one at
                    // a time in enumeration order, and the loop stops at the first match. Devices
                    // after the match are never queried.
                    await device.QueryDeviceAsync(cancellationToken).ConfigureAwait(false);
                    // An ordinal comparison is case-sensitive and culture-independent, so "abc"
                    // does not match "ABC".
                    if (device.Serial.Equals(serial, StringComparison.Ordinal) == true)
                    { found = device; break; }
                }
            }
            finally
            {
                // All but the device returned are closed, also when a query fails or is cancelled.
                foreach (var device in collection)
                {
                    // Reference comparison keeps only the returned instance open; when found is
                    // null, every device is disposed.
                    if (device != found)
                    { ((IDisposable)device).Dispose(); }
                }
            }
            return found;
        }

        #endregion // Public Static Methods
    }
}
