/*
 * Runs a group of DI2008 devices as one synchronized acquisition. InitializeAsync checks the group
 * and initializes each device, brings them to one timing constant, and derives a per-device read
 * interval from sample rates and scanned channel counts. AcquisitionStartAsync sends all devices
 * the same start value, read from the first device, and ReadDataAsync reads each device only when
 * its interval has elapsed on a shared clock. Each stage sends to all devices before awaiting any
 * and rethrows every collected failure as one AggregateException. A SynchronizationException
 * during a read leaves a flag that turns the next InitializeAsync into a forced resync.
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
    /// InitializeAsync must complete before ReadDataAsync, since only it allocates the schedule
    /// arrays that reading indexes.
    /// </summary>
    public class Synchronized2 : ISynchronized, IStreamingAcquisition, Dynamic.ISynchronized
    {
        #region Fields

        /// <summary>
        /// Raised by a read that failed with a SynchronizationException, and lowered by
        /// InitializeAsync once the timing has been written to every device.
        /// </summary>
        private bool _ForceResync = false;
        /// <summary>
        /// After InitializeAsync, each entry is one divided by the device's byte rate and serves as
        /// that device's read interval.
        /// </summary>
        private double[] _DeviceMaxBandwidthRate;
        /// <summary>
        /// Clock value at which each device is read next; all zero after a start.
        /// </summary>
        private double[] _DeviceNextRead;
        /// <summary>
        /// Shared clock, moved forward by _MaxBandwidthRate once per ReadDataAsync call.
        /// </summary>
        private double _CurrentRead;
        /// <summary>
        /// One divided by the highest byte rate in the group, which is the smallest device
        /// interval.
        /// </summary>
        private double _MaxBandwidthRate;

        #endregion Fields

        #region Constructors

        public Synchronized2()
        {
            // ValidateDevicesType accepts only devices assignable to DI2008.Device, the type every
            // later cast uses.
            SupportedDeviceTypes = new ReadOnlyIndexerProperty<Type>
            (
                new[]
                {
                    typeof(Devices.DI2008.Device),
                }
            );
            // The private setter keeps this a List, which the AddRange cast in the other
            // constructor needs.
            Devices = new System.Collections.Generic.List<IDevice>();
            IsAcquiring = false;
            _ForceResync = false;
        }

        public Synchronized2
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
        /// Returns the same collection as the public SupportedDeviceTypes, reached through the
        /// protected property.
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
        /// Stages run one after another: validate, initialize, read timing, set timing if needed,
        /// build the schedule; any stage with failures throws before the next starts.
        /// </summary>
        public async Task InitializeAsync
        (
            CancellationToken cancellationToken
        )
        {
            var aggExc = new System.Collections.Generic.List<Exception>();
            // vtasks carries calls that return no value and tasks those returning int arrays; both
            // are reused in later stages.
            var vtasks = new ConfiguredTaskAwaitable[Devices.Count];
            var tasks = new ConfiguredTaskAwaitable<int[]>[Devices.Count];
            var timingValue = 0;
            var doSyncSet = false;

            cancellationToken.ThrowIfCancellationRequested();
            // Not allowed during acquisition; AcquisitionStartAsync calls this only when stopped.
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid state.");
            }
            if (Devices.Count == 0)
            {
                throw new InvalidOperationException("No devices.");
            }

            // Type and firmware checks run before any device is initialized.
            await ValidateDevicesType(cancellationToken);

            // Initializations run concurrently; all are awaited so that every failure ends up in
            // the AggregateException.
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

            // After a synchronization failure, the resync values are averaged and always written
            // back.
            if(_ForceResync)
            {
                for (var i = 0; i < Devices.Count; i++)
                {
                    tasks[i] = ((Devices.DI2008.Device)Devices[i])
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

                // Truncating mean: three devices reporting 50, 50 and 52 give 152 / 3 = 50.
                timingValue = timingValue / Devices.Count;
                doSyncSet = true;
            }
            else
            {
                // Without a pending resync, the preferred constants are averaged and written only
                // if some active constant differs.
                for (var i = 0; i < Devices.Count; i++)
                {
                    tasks[i] = ((Devices.DI2008.Device)Devices[i])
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
                    tasks[i] = ((Devices.DI2008.Device)Devices[i])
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
                        // Any single device whose active constant differs from the mean causes the
                        // set; if all agree, no set is sent and no delay follows.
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
                    // The same mean goes to every device.
                    vtasks[i] = ((Devices.DI2008.Device)Devices[i])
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
                // Cleared only after a successful set, so a failed resync is retried on the next
                // initialize.
                _ForceResync = false;

                // Waits one second after the set; cancellation ends the wait early with an
                // exception.
                await Task.Delay(1000, cancellationToken)
                    .ConfigureAwait(false);
            }

            // Per device: highest channel sample rate, times 2 bytes, times scanned input
            // channels, gives bytes per second.
            _DeviceMaxBandwidthRate = new double[Devices.Count];
            _DeviceNextRead = new double[Devices.Count];
            _MaxBandwidthRate = 0;
            for (var i = 0; i < Devices.Count; i++)
            {
                _DeviceMaxBandwidthRate[i] = _DeviceNextRead[i] = 0.0;
                foreach(var j in Devices[i].Channels)
                {
                    // Only channels that are IChannelSampleRate count; a device starts at 0 and
                    // keeps the highest rate seen.
                    if (j is IChannelSampleRate && ((IReadOnlyChannelSampleRate)j)
                        .GetSampleRate(Devices[i]) > _DeviceMaxBandwidthRate[i])
                    {
                        _DeviceMaxBandwidthRate[i] = ((IReadOnlyChannelSampleRate)j)
                            .GetSampleRate(Devices[i]);
                    }
                }
                // For example 500 * 2 * 2 = 2000 bytes per second for a top rate of 500 on 2
                // scanned channels.
                _DeviceMaxBandwidthRate[i] = _DeviceMaxBandwidthRate[i]
                    * 2 /*sizeof(short)*/
                    * ((Devices.DI2008.Device)Devices[i]).CountScanChannelsIn();
                // Tracks the fastest device before the per-device value is inverted.
                if(_MaxBandwidthRate < _DeviceMaxBandwidthRate[i])
                {
                    _MaxBandwidthRate = _DeviceMaxBandwidthRate[i];
                }
                // 2000 bytes per second becomes an interval of 0.0005.
                _DeviceMaxBandwidthRate[i] = 1.0 / _DeviceMaxBandwidthRate[i];
            }
            // With a fastest device at 8000, the clock step is 0.000125, so that device is due on
            // every call.
            _MaxBandwidthRate = 1.0 / _MaxBandwidthRate;
        }

        public IReadOnlyIndexerProperty<Type> SupportedDeviceTypes { get; protected set; }

        /// <summary>
        /// Overloads without the flag always initialize first.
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

        /// <summary>
        /// The start value comes from the first device only, so every device starts with one shared
        /// value.
        /// </summary>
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
            // Starting an acquiring group is a no-op rather than an error.
            if(IsAcquiring)
            {
                return;
            }

            // Passing false skips initialization and keeps the schedule from the previous
            // InitializeAsync.
            if (initialize)
            {
                await InitializeAsync(cancellationToken).ConfigureAwait(false);
            }

            // Restarts the clock and zeroes every next-read time so each device is read on the
            // first call.
            _CurrentRead = 0;
            // Skipped when InitializeAsync has not yet allocated the array.
            if (_DeviceNextRead != null) Array.Clear(_DeviceNextRead, 0, _DeviceNextRead.Length);
            // Element 0 of the reply, XORed with 1024, is the value passed to every device's
            // start.
            value = (await ((Devices.DI2008.Device)Devices[0]).Protocol.SyncGetAsync
            (
                Protocols.Enums.SyncGetDetail1.TimeParameter, 
                cancellationToken)
            )[0] ^ 1024;
            // A zero result is replaced with 1.
            if(value == 0)
            {
                value = 1;
            }

            // Start requests go to all devices before any is awaited.
            for (var i = 0; i < Devices.Count; i++)
            {
                tasks[i] = ((Devices.DI2008.Device)Devices[i]).Protocol.SyncStartAsync(value, cancellationToken)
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

            // Only reached when every start succeeded.
            IsAcquiring = true;
        }

        public async Task AcquisitionStopAsync()
        {
            await AcquisitionStopAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends stop to all devices whether or not acquiring; a failed stop leaves IsAcquiring
        /// true.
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
        /// Due devices are those whose next-read time is not above the clock. With intervals
        /// 0.000125 and 0.0005, the faster device is read on every call and the slower one on about
        /// every fourth, since its next-read time moves 0.0005 per read while the clock moves
        /// 0.000125 per call.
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

            // The arrays were sized at initialize; a changed device count is rejected here.
            if(_DeviceNextRead.Length != Devices.Count)
            {
                throw new IndexOutOfRangeException("Number of devices changed since start.");
            }

            for (var i = 0; i < Devices.Count; i++)
            {
                // Negative times are skipped; a due device advances by its own interval from its
                // previous time.
                if (_DeviceNextRead[i] >= 0 && _DeviceNextRead[i] <= _CurrentRead)
                {
                    // Not awaited yet, so all due reads run at the same time.
                    tasks[i] = ((IStreamingAcquisition)Devices[i]).ReadDataAsync(cancellationToken);
                    _DeviceNextRead[i] = _DeviceNextRead[i] + _DeviceMaxBandwidthRate[i];
                }
                else
                {
                    tasks[i] = null;
                }
            }
            _CurrentRead += _MaxBandwidthRate;
            // A negative clock is made positive, along with any negative next-read times.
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
                    // Allocated on the first failure only.
                    if(aggExc == null)
                    {
                        aggExc = new System.Collections.Generic.List<Exception>();
                    }
                    aggExc.Add(e);
                    // Only SynchronizationException sets the resync flag; every failure is still
                    // rethrown.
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
        /// Requires DI2008 devices with all firmware below 110 or all at 110 and above.
        /// </summary>
        protected async Task ValidateDevicesType
        (
            CancellationToken cancellationToken
        )
        {
            var oldFirmware = 0;
            var newFirmware = 0;

            cancellationToken.ThrowIfCancellationRequested();

            // Checks stop at the first unsupported device, before later ones are queried.
            foreach (var i in Devices)
            {
                var device = i as Devices.DI2008.Device;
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

                // Queries the device when its revision reads 0, so the count below uses the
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

            // Revisions 100 and 120 in one group throw; 100 and 105 pass.
            if (oldFirmware != 0 && newFirmware != 0)
            {
                throw new NotSupportedException("Unsupported combination of firmware revisions.");
            }
        }

        #endregion Methods
    }
}
