/*
 * Runs a group of DI2108P devices as one synchronized acquisition. InitializeAsync checks the
 * group, initializes each device, agrees on a shared timing constant and writes it when needed,
 * then builds a read schedule from each device's data rate. AcquisitionStartAsync sends one start
 * value, taken from the first device, to every device. ReadDataAsync then uses the schedule so
 * that devices producing more bytes per second are read on more calls. Each fan-out starts all
 * device tasks before awaiting any, collects the failures and throws them together as an
 * AggregateException, and a SynchronizationException during reading makes the next InitializeAsync
 * force a resync.
 */
using Pribero.Collections;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Pribero.Devices
{
    /// <summary>
    /// Calls are meant to go InitializeAsync (directly or through AcquisitionStartAsync), then
    /// AcquisitionStartAsync, then ReadDataAsync; the schedule arrays are assigned only at the end
    /// of InitializeAsync.
    /// </summary>
    public class Synchronized1 : ISynchronized, IStreamingAcquisition, Dynamic.ISynchronized
    {
        #region Fields

        /// <summary>
        /// Set by ReadDataAsync when a device read fails with a SynchronizationException, and
        /// cleared by InitializeAsync only once the timing set has succeeded on every device.
        /// </summary>
        private bool _ForceResync = false;
        /// <summary>
        /// After InitializeAsync, holds per device the reciprocal of its byte rate; this step is
        /// added to that device's next-read time after each read.
        /// </summary>
        private double[] _DeviceMaxBandwidthRate;
        /// <summary>
        /// Per-device schedule time at or after which the device is read again; zeroed at start so
        /// every device is read on the first call.
        /// </summary>
        private double[] _DeviceNextRead;
        /// <summary>
        /// Schedule clock, advanced by _MaxBandwidthRate on every ReadDataAsync call.
        /// </summary>
        private double _CurrentRead;
        /// <summary>
        /// Reciprocal of the highest device byte rate, so the clock moves by the shortest device
        /// step and the fastest device comes due on every call.
        /// </summary>
        private double _MaxBandwidthRate;

        #endregion Fields

        #region Constructors

        public Synchronized1()
        {
            // Only devices assignable to DI2108P.Device pass ValidateDevicesType, and the methods
            // below cast every device to that type.
            SupportedDeviceTypes = new ReadOnlyIndexerProperty<Type>
            (
                new[]
                {
                    typeof(Devices.DI2108P.Device),
                }
            );
            // Created as a List, and because the setter is private it stays one, which the
            // AddRange cast in the other constructor relies on.
            Devices = new System.Collections.Generic.List<IDevice>();
            IsAcquiring = false;
            _ForceResync = false;
        }

        public Synchronized1
        (
            System.Collections.Generic.IEnumerable<IDevice> devices
        ) : this()
        {
            if(devices == null)
            {
                throw new ArgumentNullException(nameof(devices));
            }
            (Devices as System.Collections.Generic.List<IDevice>).AddRange(devices);
        }

        #endregion Constructors

        #region Properties

        public System.Collections.Generic.IList<IDevice> Devices { get; private set; }

        /// <summary>
        /// Reads through the protected property, so both views return the same SupportedDeviceTypes
        /// collection.
        /// </summary>
        IReadOnlyIndexerProperty<Type> Dynamic.ISynchronized.SupportedDeviceTypes
        {
            get
            {
                return DynamicSupportedDeviceTypes;
            }
        }

        protected IReadOnlyIndexerProperty<Type> DynamicSupportedDeviceTypes
        {
            get
            {
                return SupportedDeviceTypes;
            }
        }

        #endregion Properties

        #region Methods

        public async Task InitializeAsync()
        {
            await InitializeAsync(CancellationToken.None)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Each stage fans out to all devices, waits for every task, and throws the collected
        /// failures before the next stage begins, so no timing query is sent when any device failed
        /// to initialize.
        /// </summary>
        public async Task InitializeAsync
        (
            CancellationToken cancellationToken
        )
        {
            var aggExc = new System.Collections.Generic.List<Exception>();
            // vtasks holds the calls without a result (initialize, later the timing set) and tasks
            // the calls returning int arrays; both are reused across stages.
            var vtasks = new ConfiguredTaskAwaitable[Devices.Count];
            var tasks = new ConfiguredTaskAwaitable<int[]>[Devices.Count];
            var timingValue = 0;
            var doSyncSet = false;

            cancellationToken.ThrowIfCancellationRequested();
            // Refused while acquiring; AcquisitionStartAsync only reaches this call when not
            // acquiring.
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid state.");
            }
            if (Devices.Count == 0)
            {
                throw new InvalidOperationException("No devices.");
            }

            // Runs before any device is initialized, so a wrong type or a firmware mix throws
            // without initializing the devices.
            await ValidateDevicesType(cancellationToken);

            // All initializations start first and are awaited afterwards, so devices initialize
            // concurrently and every failure is reported, not only the first.
            for(var i = 0; i < Devices.Count; i++)
            {
                vtasks[i] = Devices[i].InitializeAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            for (var i = 0; i < Devices.Count; i++)
            {
                try
                {
                    await vtasks[i];
                }
                catch (Exception e)
                {
                    aggExc.Add(e);
                }
            }
            if (aggExc.Count != 0)
            {
                throw new AggregateException(aggExc);
            }

            // Forced path: each device returns a resync value, their integer mean is taken, and
            // the set below always runs.
            if(_ForceResync)
            {
                for (var i = 0; i < Devices.Count; i++)
                {
                    tasks[i] = ((Devices.DI2108P.Device)Devices[i])
                        .Protocol.SyncGetAsync
                        (
                            Protocols.Enums.SyncGetDetail1.ForcedResync,
                            cancellationToken
                        )
                        .ConfigureAwait(false);
                }
                for (var i = 0; i < Devices.Count; i++)
                {
                    try
                    {
                        timingValue = timingValue + (await tasks[i])[0];
                    }
                    catch (Exception e)
                    {
                        aggExc.Add(e);
                    }
                }
                if (aggExc.Count != 0)
                {
                    throw new AggregateException(aggExc);
                }

                // Integer division truncates: replies 100 and 103 give 203 / 2 = 101.
                timingValue = timingValue / Devices.Count;
                doSyncSet = true;
            }
            else
            {
                // Normal path: average the preferred constants, then set only if some device's
                // active constant differs from that average.
                for (var i = 0; i < Devices.Count; i++)
                {
                    tasks[i] = ((Devices.DI2108P.Device)Devices[i])
                        .Protocol.SyncGetAsync
                        (
                            Protocols.Enums.SyncGetDetail1.PreferredTimingConstant,
                            cancellationToken
                        )
                        .ConfigureAwait(false);
                }
                for (var i = 0; i < Devices.Count; i++)
                {
                    try
                    {
                        timingValue = timingValue + (await tasks[i])[0];
                    }
                    catch (Exception e)
                    {
                        aggExc.Add(e);
                    }
                }
                if (aggExc.Count != 0)
                {
                    throw new AggregateException(aggExc);
                }

                timingValue = timingValue / Devices.Count;
                for (var i = 0; i < Devices.Count; i++)
                {
                    tasks[i] = ((Devices.DI2108P.Device)Devices[i])
                        .Protocol.SyncGetAsync
                        (
                            Protocols.Enums.SyncGetDetail1.ActiveTimingConstant,
                            cancellationToken
                        )
                        .ConfigureAwait(false);
                }
                for (var i = 0; i < Devices.Count; i++)
                {
                    try
                    {
                        // One mismatch is enough: preferred 100 and 102 average to 101, and active
                        // values of 100 on both differ, so 101 is set; if every device already
                        // reports the average, nothing is written.
                        if(timingValue != (await tasks[i])[0])
                        {
                            doSyncSet = true;
                        }
                    }
                    catch (Exception e)
                    {
                        aggExc.Add(e);
                    }
                }
                if (aggExc.Count != 0)
                {
                    throw new AggregateException(aggExc);
                }
            }

            if(doSyncSet)
            {
                for (var i = 0; i < Devices.Count; i++)
                {
                    // Every device receives the same averaged value, including those that already
                    // matched it.
                    vtasks[i] = ((Devices.DI2108P.Device)Devices[i])
                        .Protocol.SyncSetAsync
                        (
                            timingValue,
                            cancellationToken
                        )
                        .ConfigureAwait(false);
                }
                for (var i = 0; i < Devices.Count; i++)
                {
                    try
                    {
                        await vtasks[i];
                    }
                    catch (Exception e)
                    {
                        aggExc.Add(e);
                    }
                }
                if (aggExc.Count != 0)
                {
                    throw new AggregateException(aggExc);
                }
                // Cleared only after every set succeeded, so a failed resync is tried again on
                // the next initialize.
                _ForceResync = false;

                // One-second pause after writing the timing, which also honors cancellation; it
                // happens only when a set was sent.
                await Task.Delay(1000, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Builds the schedule: a device's byte rate is the highest sample rate among its
            // IChannelSampleRate channels, times 2 bytes per sample, times the number of scanned
            // input channels.
            _DeviceMaxBandwidthRate = new double[Devices.Count];
            _DeviceNextRead = new double[Devices.Count];
            _MaxBandwidthRate = 0;
            for (var i = 0; i < Devices.Count; i++)
            {
                _DeviceMaxBandwidthRate[i] = _DeviceNextRead[i] = 0.0;
                foreach(var j in Devices[i].Channels)
                {
                    // Starts from 0 and keeps the highest rate among the channels that pass the
                    // type test.
                    if (j is IChannelSampleRate && ((IReadOnlyChannelSampleRate)j)
                        .GetSampleRate(Devices[i]) > _DeviceMaxBandwidthRate[i])
                    {
                        _DeviceMaxBandwidthRate[i] = ((IReadOnlyChannelSampleRate)j)
                            .GetSampleRate(Devices[i]);
                    }
                }
                // A top rate of 1000 with 4 scanned channels gives 1000 * 2 * 4 = 8000 bytes per
                // second.
                _DeviceMaxBandwidthRate[i] = _DeviceMaxBandwidthRate[i]
                    * 2 /*sizeof(short)*/
                    * ((Devices.DI2108P.Device)Devices[i]).CountScanChannelsIn();
                // The largest byte rate is taken before the value is inverted on the next line.
                if(_MaxBandwidthRate < _DeviceMaxBandwidthRate[i])
                {
                    _MaxBandwidthRate = _DeviceMaxBandwidthRate[i];
                }
                // Turns the rate into the per-device step: 1 / 8000 = 0.000125 in the example
                // above.
                _DeviceMaxBandwidthRate[i] = 1.0 / _DeviceMaxBandwidthRate[i];
            }
            // Clock step: with devices at 8000 and 2000 this is 0.000125, while the slower
            // device's step is 0.0005.
            _MaxBandwidthRate = 1.0 / _MaxBandwidthRate;
        }

        public IReadOnlyIndexerProperty<Type> SupportedDeviceTypes { get; protected set; }

        /// <summary>
        /// The overloads without a flag initialize before starting.
        /// </summary>
        public async Task AcquisitionStartAsync()
        {
            await AcquisitionStartAsync(true, CancellationToken.None).ConfigureAwait(false);
        }

        public async Task AcquisitionStartAsync
        (
            CancellationToken cancellationToken
        )
        {
            await AcquisitionStartAsync(true, cancellationToken).ConfigureAwait(false);
        }

        public async Task AcquisitionStartAsync
        (
            bool initialize
        )
        {
            await AcquisitionStartAsync(initialize, CancellationToken.None)
                .ConfigureAwait(false);
        }

        public async Task AcquisitionStartAsync
        (
            bool initialize,
            CancellationToken cancellationToken
        )
        {
            var aggExc = new System.Collections.Generic.List<Exception>();
            var tasks = new ConfiguredTaskAwaitable[Devices.Count];
            var value = 0;

            cancellationToken.ThrowIfCancellationRequested();
            // A second start while acquiring returns without error and sends nothing.
            if(IsAcquiring)
            {
                return;
            }

            // With initialize false, the schedule and timing from an earlier InitializeAsync are
            // reused.
            if (initialize)
            {
                await InitializeAsync(cancellationToken).ConfigureAwait(false);
            }

            // Resets the schedule clock and every device's next read, so every device is read on
            // the first call, also on a start without initialize.
            _CurrentRead = 0;
            // The null check skips clearing when InitializeAsync has never built the array.
            if (_DeviceNextRead != null) Array.Clear(_DeviceNextRead, 0, _DeviceNextRead.Length);
            // The start value is read only from the first device, XORed with 1024, and sent
            // unchanged to all devices so they share one value.
            value = (await ((Devices.DI2108P.Device)Devices[0]).Protocol.SyncGetAsync
            (
                Protocols.Enums.SyncGetDetail1.TimeParameter, 
                cancellationToken)
            )[0] ^ 1024;
            // A result of 0 becomes 1, so the value sent is never zero.
            if(value == 0)
            {
                value = 1;
            }

            // All starts are sent before any is awaited, so the requests go out together.
            for (var i = 0; i < Devices.Count; i++)
            {
                tasks[i] = ((Devices.DI2108P.Device)Devices[i]).Protocol.SyncStartAsync(value, cancellationToken)
                    .ConfigureAwait(false);
            }
            for (var i = 0; i < Devices.Count; i++)
            {
                try
                {
                    await tasks[i];
                }
                catch (Exception e)
                {
                    aggExc.Add(e);
                }
            }
            if (aggExc.Count != 0)
            {
                throw new AggregateException(aggExc);
            }

            // Set only after every device started; if any start fails the group stays marked as
            // not acquiring, although other devices may have started.
            IsAcquiring = true;
        }

        public async Task AcquisitionStopAsync()
        {
            await AcquisitionStopAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Has no state check; stop is sent to every device through IStreamingAcquisition, and
        /// IsAcquiring is cleared only if every stop succeeded.
        /// </summary>
        public async Task AcquisitionStopAsync
        (
            CancellationToken cancellationToken
        )
        {
            var aggExc = new System.Collections.Generic.List<Exception>();
            var tasks = new ConfiguredTaskAwaitable[Devices.Count];

            cancellationToken.ThrowIfCancellationRequested();

            for (var i = 0; i < Devices.Count; i++)
            {
                tasks[i] = ((IStreamingAcquisition)Devices[i]).AcquisitionStopAsync(cancellationToken)
                    .ConfigureAwait(false);
            }
            for (var i = 0; i < Devices.Count; i++)
            {
                try
                {
                    await tasks[i];
                }
                catch (Exception e)
                {
                    aggExc.Add(e);
                }
            }
            if (aggExc.Count != 0)
            {
                throw new AggregateException(aggExc);
            }

            IsAcquiring = false;
        }

        public bool IsAcquiring { get; protected set; }

        public async Task ReadDataAsync()
        {
            await ReadDataAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads only the devices whose next-read time has come, then advances the clock. With
        /// steps 0.000125 (A) and 0.0005 (B): call 1 at clock 0 reads both, calls 2 to 4 read only
        /// A, and call 5, at a clock of about 0.0005, reads both, so B is read on about one call in
        /// four.
        /// </summary>
        public async Task ReadDataAsync
        (
            CancellationToken cancellationToken
        )
        {
            System.Collections.Generic.List<Exception> aggExc = null;
            var tasks = new Task[Devices.Count];

            cancellationToken.ThrowIfCancellationRequested();

            if (!IsAcquiring)
            {
                throw new InvalidOperationException("Invalid state.");
            }

            // Stops reading when devices were added or removed after InitializeAsync sized the
            // schedule arrays.
            if(_DeviceNextRead.Length != Devices.Count)
            {
                throw new IndexOutOfRangeException("Number of devices changed since start.");
            }

            for (var i = 0; i < Devices.Count; i++)
            {
                // A negative next-read time is never due; a due device moves forward by its own
                // step from its previous time, not from the clock.
                if (_DeviceNextRead[i] >= 0 && _DeviceNextRead[i] <= _CurrentRead)
                {
                    // Reads start without being awaited here, so due devices are read
                    // concurrently; the loop below awaits them.
                    tasks[i] = ((IStreamingAcquisition)Devices[i]).ReadDataAsync(cancellationToken);
                    _DeviceNextRead[i] = _DeviceNextRead[i] + _DeviceMaxBandwidthRate[i];
                }
                else
                {
                    tasks[i] = null;
                }
            }
            _CurrentRead += _MaxBandwidthRate;
            // If the clock becomes negative, it and every negative next-read time are made
            // positive.
            if (_CurrentRead < 0)
            {
                _CurrentRead = _CurrentRead * -1;
                for (var i = 0; i < Devices.Count; i++)
                {
                    if (_DeviceNextRead[i] < 0)
                    {
                        _DeviceNextRead[i] = _DeviceNextRead[i] * -1;
                    }
                }
            }
            for (var i = 0; i < Devices.Count; i++)
            {
                try
                {
                    if (tasks[i] != null)
                    {
                        await tasks[i].ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    // The list is created on the first failure only, so a call without errors
                    // allocates none.
                    if(aggExc == null)
                    {
                        aggExc = new System.Collections.Generic.List<Exception>();
                    }
                    aggExc.Add(e);
                    // A synchronization failure on any device marks the group for a forced resync
                    // on the next InitializeAsync; other errors are only reported.
                    if(!_ForceResync && e is Pribero.Exceptions.SynchronizationException)
                    {
                        _ForceResync = true;
                    }
                }
            }
            if (aggExc != null)
            {
                throw new AggregateException(aggExc);
            }
        }

        /// <summary>
        /// Requires every device to be a DI2108P and rejects a group that mixes firmware below 110
        /// with firmware 110 or above.
        /// </summary>
        protected async Task ValidateDevicesType
        (
            CancellationToken cancellationToken
        )
        {
            var oldFirmware = 0;
            var newFirmware = 0;

            cancellationToken.ThrowIfCancellationRequested();

            // The first unsupported device throws before later devices are queried or counted.
            foreach (var i in Devices)
            {
                var device = i as Devices.DI2108P.Device;
                var supported = false;

                for (var j = 0; j < SupportedDeviceTypes.Count; j++)
                {
                    if (SupportedDeviceTypes[j].GetTypeInfo()
                        .IsAssignableFrom(i.GetType().GetTypeInfo()))
                    {
                        supported = true;
                        break;
                    }
                }
                if (!supported)
                {
                    throw new NotSupportedException("Unsupported device type.");
                }

                // A revision of 0 triggers a device query before counting, so the count uses the
                // revision after that query.
                if (device.FirmwareRevision == 0)
                {
                    await device.QueryDeviceAsync(cancellationToken)
                        .ConfigureAwait(false);
                }

                if (device.FirmwareRevision < 110)
                {
                    oldFirmware++;
                }
                else
                {
                    newFirmware++;
                }
            }

            // All-old and all-new groups pass; revisions 105 and 112 together throw.
            if (oldFirmware != 0 && newFirmware != 0)
            {
                throw new NotSupportedException("Unsupported combination of firmware revisions.");
            }
        }

        #endregion Methods
    }
}
