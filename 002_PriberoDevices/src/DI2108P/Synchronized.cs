/*
 * Coordinates a set of DI-2108-P devices so they share a timing constant, start together and are
 * polled at rates that match their channels. InitializeAsync initializes every device
 * concurrently, averages a timing value reported by each device, and writes that average back to
 * all devices when a resync is forced or any device's active value differs from it.
 * AcquisitionStartAsync can run that initialization first, turns each device's fastest channel
 * rate into a read period, and starts all devices with one shared restart value. ReadDataAsync
 * moves a virtual clock forward by the shortest period on each call and reads only the devices
 * that are due. A SynchronizationException during reading makes the next initialization take the
 * forced-resync path.
 */
using Pribero.Collections;
using Pribero.Exceptions;
using Pribero.Protocols.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Pribero.Devices.DI2108P
{
    /// <summary>
    /// Represents a synchronized DI-2108-P device.
    /// </summary>
    /// <seealso cref="Pribero.Devices.IDevice" />
    public class Synchronized : ISynchronized, IStreamingAcquisition
    {
        /// <summary>
        /// Set by ReadDataAsync when a read fails with SynchronizationException. InitializeAsync
        /// then takes the forced-resync path and clears the flag once the new value has been
        /// applied.
        /// </summary>
        private bool _ForceResync;

        /// <summary>
        /// Filled in AcquisitionStartAsync, first with each device's highest channel sample rate
        /// and then with its reciprocal. During reads it therefore holds each device's read period,
        /// in the same units as the virtual clock.
        /// </summary>
        private double[] _DeviceMaxSampleRate;
        /// <summary>
        /// Virtual-clock time at which each device is next due to be read; its length also records
        /// how many devices existed at start.
        /// </summary>
        private double[] _DeviceNextRead;

        /// <summary>
        /// Virtual clock for ReadDataAsync, reset to 0 at start and advanced by _MaxSampleRate on
        /// every call.
        /// </summary>
        private double _CurrentRead;
        /// <summary>
        /// After start this holds the reciprocal of the highest rate across all devices, the
        /// shortest period, which is how far the clock moves per ReadDataAsync call.
        /// </summary>
        private double _MaxSampleRate;

        /// <summary>
        /// Initializes a new instance of the <see cref="Synchronized"/> class.
        /// </summary>
        public Synchronized()
        {
            // Only the concrete Device type is accepted; ValidateDevicesType enforces this before
            // the code casts each entry to Device.
            SupportedDeviceTypes = new ReadOnlyIndexerProperty<Type>(
                new List<Type>
                {
                    typeof(Device)
                });

            Devices = new List<IDevice>();
            IsAcquiring = false;
            _ForceResync = false;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Synchronized"/> class.
        /// </summary>
        /// <param name="devices">The devices.</param>
        public Synchronized(IEnumerable<IDevice> devices)
        {
            SupportedDeviceTypes = new ReadOnlyIndexerProperty<Type>(
                new List<Type>
                {
                    typeof(Device)
                });

            // Copies the sequence into a new list, so later changes to the caller's collection do
            // not affect this instance.
            Devices = new List<IDevice>(devices);
            IsAcquiring = false;
            _ForceResync = false;
        }

        /// <summary>
        /// Gets the devices.
        /// </summary>
        /// <value>
        /// The devices.
        /// </value>
        public IList<IDevice> Devices { get; private set; }

        /// <summary>
        /// Initializes this instance asynchronously.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task InitializeAsync()
        {
            await InitializeAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Initializes this instance asynchronously.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            // validate state
            cancellationToken.ThrowIfCancellationRequested();

            // validate state
            if (this.IsAcquiring) throw new InvalidOperationException("Invalid state.");

            // validate any devices?
            if (this.Devices.Count == 0) throw new InvalidOperationException("No devices.");

            // make sure all devices are supported
            this.ValidateDevicesType();

            // The same arrays are reused for each round of device calls. Each round starts every
            // device call before awaiting any, so the devices work concurrently; sync first
            // accumulates a sum and then holds the average.
            var initializeTasks = new ConfiguredTaskAwaitable[this.Devices.Count];
            var syncTasks = new ConfiguredTaskAwaitable<int[]>[this.Devices.Count];
            int sync = 0;
            bool resync = false;

            for (int x = 0; x < this.Devices.Count; x++)
            {
                initializeTasks[x] = this.Devices[x].InitializeAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }

            // wait for all
            for (int x = 0; x < this.Devices.Count; x++)
            {
                await initializeTasks[x];
            }

            // The forced path skips the comparison and always writes the averaged value, because a
            // SynchronizationException during reading already set this flag.
            if (_ForceResync)
            {
                // average the sync values of all devices
                for (int x = 0; x < this.Devices.Count; x++)
                {
                    syncTasks[x] = ((Device)this.Devices[x]).Protocol.SyncGetAsync(SyncGetDetail1.ForcedResync, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }

                for (int x = 0; x < this.Devices.Count; x++)
                {
                    sync += (await syncTasks[x])[0];
                }

                // Integer division truncates: values 10, 11 and 11 sum to 32 and average to 10.
                // The count is non-zero here because an empty list was rejected above.
                sync /= this.Devices.Count;
                resync = true;
            }
            else
            {
                // average the sync values of all devices
                for (int x = 0; x < this.Devices.Count; x++)
                {
                    // Only the first element of each returned array is used as that device's
                    // value.
                    syncTasks[x] = ((Device)this.Devices[x]).Protocol.SyncGetAsync(SyncGetDetail1.PreferredTimingConstant, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }

                for (int x = 0; x < this.Devices.Count; x++)
                {
                    sync += (await syncTasks[x])[0];
                }

                sync /= this.Devices.Count;

                // check whether any device differs from the average
                for (int x = 0; x < this.Devices.Count; x++)
                {
                    syncTasks[x] = ((Device)this.Devices[x]).Protocol.SyncGetAsync(SyncGetDetail1.ActiveTimingConstant, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }

                for (int x = 0; x < this.Devices.Count; x++)
                {
                    // Any device whose active constant differs from the truncated average triggers
                    // a resync of all devices. With preferred values 10, 11 and 11 the average is
                    // 10, so the two devices at 11 would force one.
                    if (sync != (await syncTasks[x])[0])
                    {
                        resync = true;
                    }
                }
            }

            if (resync)
            {
                // apply the sync value to all devices
                for (int x = 0; x < this.Devices.Count; x++)
                {
                    // Every device receives the same averaged value; the initialization task array
                    // is reused for these calls.
                    initializeTasks[x] = ((Device)this.Devices[x]).Protocol.SyncSetAsync(sync, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                }

                // wait for all
                for (int x = 0; x < this.Devices.Count; x++)
                {
                    await initializeTasks[x];
                }
                // Cleared only after all set calls have completed. If one throws, the flag stays
                // set and the next initialization forces again.
                _ForceResync = false;

                // give the devices time to settle
                await Task.Delay(1000, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// Gets the supported device types.
        /// </summary>
        /// <value>
        /// The supported device types.
        /// </value>
        public IReadOnlyIndexerProperty<Type> SupportedDeviceTypes { get; private set; }

        /// <summary>
        /// Starts acquisition asynchronously.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task AcquisitionStartAsync()
        {
            // The parameterless and token-only overloads pass initialize as true, so a default
            // start always runs the full synchronization in InitializeAsync.
            await AcquisitionStartAsync(initialize: true, cancellationToken: CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Starts acquisition asynchronously.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task AcquisitionStartAsync(CancellationToken cancellationToken)
        {
            await AcquisitionStartAsync(initialize: true, cancellationToken: cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Starts acquisition asynchronously.
        /// </summary>
        /// <param name="initialize">if set to <c>true</c> [initialize].</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task AcquisitionStartAsync(bool initialize)
        {
            await AcquisitionStartAsync(initialize: initialize, cancellationToken: CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Starts acquisition asynchronously.
        /// </summary>
        /// <param name="initialize">if set to <c>true</c> [initialize].</param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task AcquisitionStartAsync(bool initialize, CancellationToken cancellationToken)
        {
            // validate state
            cancellationToken.ThrowIfCancellationRequested();

            // validate state
            if (this.IsAcquiring) return;

            // A call made while already acquiring has returned silently above, whereas
            // InitializeAsync throws in that state. With initialize false, devices are only
            // checked for count and type, and no timing constants are read or written.
            if (initialize)
            {
                // initialize all devices
                await InitializeAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }
            else
            {
                // validate any devices?
                if (this.Devices.Count == 0) throw new InvalidOperationException("No devices.");

                // make sure all devices are supported
                this.ValidateDevicesType();
            }

            // reset
            _MaxSampleRate = 0;
            _CurrentRead = 0;
            // Fresh arrays sized to the current device count. ReadDataAsync compares against this
            // length to detect devices added or removed after start.
            _DeviceMaxSampleRate = new double[Devices.Count];
            _DeviceNextRead = new double[Devices.Count];

            for (int x = 0; x < Devices.Count; x++)
            {
                _DeviceMaxSampleRate[x] = _DeviceNextRead[x] = 0;

                var device = Devices[x];

                for (int c = 0; c < device.Channels.Count; c++)
                {
                    var channel = device.Channels[c];
                    // Only channels implementing IChannelSampleRate count toward a device's rate,
                    // and the highest rate reported for that device is kept.
                    if (channel is IChannelSampleRate &&
                        ((IChannelSampleRate)channel).GetSampleRate(Devices[x]) > _DeviceMaxSampleRate[x])
                    {
                        _DeviceMaxSampleRate[x] = ((IChannelSampleRate)channel).GetSampleRate(Devices[x]);
                    }
                }

                // Tracks the highest rate among all devices before the per-device value is
                // converted to a period below.
                if (_MaxSampleRate < _DeviceMaxSampleRate[x])
                {
                    _MaxSampleRate = _DeviceMaxSampleRate[x];
                }

                // Converts the rate to a period. A device whose fastest channel runs at 50 gets
                // 0.02, and one at 100 gets 0.01.
                _DeviceMaxSampleRate[x] = 1 / _DeviceMaxSampleRate[x];
            }

            // With the rates above, the overall maximum of 100 becomes a clock step of 0.01 per
            // read call.
            _MaxSampleRate = 1 / _MaxSampleRate;

            // start
            var tasks = new ConfiguredTaskAwaitable[Devices.Count];

            // get restart
            int restart = (await ((Device)Devices[0]).Protocol.SyncGetAsync(SyncGetDetail1.TimeParameter, cancellationToken))[0];
            // The time parameter comes from the first device only, and bit 0x0400 is toggled: 5
            // becomes 0x0405, and 0x0400 becomes 0.
            restart = (restart ^ 0x0400);
            // A zero result is replaced by 1, so the value passed to SyncStartAsync is never 0.
            if (restart == 0) restart = 1;

            // start
            for (int x = 0; x < Devices.Count; x++)
            {
                // All devices get the same restart value and are started concurrently.
                tasks[x]=
                    ((Device)Devices[x]).Protocol.SyncStartAsync(restart, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }

            // wait
            for (int x = 0; x < Devices.Count; x++)
            {
                await tasks[x];
            }

            // Set only after every start call has completed; if any call throws, the instance
            // stays not acquiring.
            IsAcquiring = true;
        }

        /// <summary>
        /// Stops acquisition asynchronously.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task AcquisitionStopAsync()
        {
            await AcquisitionStopAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Stops acquisition asynchronously.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task AcquisitionStopAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Each device is cast to IStreamingAcquisition and asked to stop concurrently. An
            // exception from one await propagates at once and leaves IsAcquiring true.
            var tasks = new ConfiguredTaskAwaitable[Devices.Count];
            for (int x = 0; x < Devices.Count; x++)
            {
                tasks[x] =
                    ((IStreamingAcquisition)Devices[x]).AcquisitionStopAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
            }

            // wait
            for (int x = 0; x < Devices.Count; x++)
            {
                await tasks[x];
            }

            IsAcquiring = false;
        }

        /// <summary>
        /// Gets a value indicating whether this instance is acquiring data.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is acquiring data; otherwise, <c>false</c>.
        /// </value>
        public bool IsAcquiring { get; protected set; }

        /// <summary>
        /// Reads the data asynchronously.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task ReadDataAsync()
        {
            await ReadDataAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
        }

        /// <summary>
        /// Reads the data asynchronously.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task ReadDataAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // validate
            if (!this.IsAcquiring) throw new InvalidOperationException("Invalid state.");

            // Devices is a mutable list. If its count differs from the arrays built at start, the
            // per-device schedule no longer lines up, so the read is refused.
            if (_DeviceNextRead.Length != this.Devices.Count)
            {
                throw new IndexOutOfRangeException("Number of devices changed since start.");
            }

            // track exceptions
            List<Exception> exceptions_read = null;

            // Devices that are not due on this call get a null entry and are skipped when
            // awaiting.
            var readTasks = new Task[Devices.Count];
            for (int x = 0; x < Devices.Count; x++)
            {
                // A device is read once the clock has reached its due time, and its due time then
                // moves forward by its own period. With periods 0.01 and 0.02 and a step of 0.01,
                // call 1 at clock 0 reads both devices, call 2 at 0.01 reads only the faster one,
                // and call 3 at 0.02 reads both again.
                if (_DeviceNextRead[x] >= 0 &&
                    _DeviceNextRead[x] <= _CurrentRead)
                {
                    readTasks[x] = ((IStreamingAcquisition)Devices[x]).ReadDataAsync(cancellationToken);
                    _DeviceNextRead[x] = _DeviceNextRead[x] + _DeviceMaxSampleRate[x];
                }
                else
                {
                    readTasks[x] = null;
                }
            }

            // The clock advances after the due checks, so the first call after start runs at time
            // 0 and reads every device.
            _CurrentRead += _MaxSampleRate;
            if (_CurrentRead < 0)
            {
                // prevent overflow
                _CurrentRead *= -1;
                for (int x = 0; x < Devices.Count; x++)
                {
                    if (_DeviceNextRead[x] < 0)
                    {
                        _DeviceNextRead[x] *= -1;
                    }
                }
            }

            for (int x = 0; x < Devices.Count; x++)
            {
                // Each read is awaited separately and its failure is collected, so one failing
                // device does not stop the others from being awaited.
                try
                {
                    if (readTasks[x] != null) await readTasks[x].ConfigureAwait(continueOnCapturedContext: false);
                }
                catch (Exception ex)
                {
                    if (exceptions_read == null)
                    {
                        exceptions_read = new List<Exception>();
                    }

                    exceptions_read.Add(ex);

                    // check for synchronization exception
                    if (!_ForceResync && ex is SynchronizationException)
                    {
                        // force resynchronization on next poll
                        _ForceResync = true;
                    }
                }
            }

            // All collected failures are rethrown together only after every scheduled read has
            // finished. The schedule has already advanced by then, so a failed read is not
            // repeated on the next call.
            if (exceptions_read != null)
            {
                throw new AggregateException(exceptions_read);
            }
        }

        /// <summary>
        /// Validates the type of the devices.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="NotSupportedException"></exception>
        protected void ValidateDevicesType()
        {
            // Stops at the first entry that is not a Device. An empty list passes, which is why
            // callers check the count first.
            for (int x = 0; x < this.Devices.Count; x++)
            {
                if (!(this.Devices[x] is Device))
                {
                    throw new NotSupportedException("Unsupported device type.");
                }
            }
        }
    }
}
