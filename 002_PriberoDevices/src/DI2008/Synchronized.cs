/*
 * Coordinates a group of DI2008 devices so they start together and are read on a shared schedule.
 * InitializeAsync initializes every device, agrees on a common timing constant and sends it to
 * every device when needed. AcquisitionStartAsync then works out per-device read intervals from
 * channel sample rates and starts all devices with one shared start value. ReadDataAsync reads
 * only the devices whose turn has come. A SynchronizationException seen during a read sets a flag,
 * and the next InitializeAsync then forces a resync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Pribero.Collections;

namespace Pribero.Devices.DI2008
{
    /// <summary>
    /// Holds the group state shared by its methods: the device list, the acquiring flag, the resync
    /// flag and the read-timing fields set by AcquisitionStartAsync.
    /// </summary>
    public class Synchronized
        :ISynchronized
        ,IStreamingAcquisition
    {
        /// <summary>
        /// Starts with an empty device list, so InitializeAsync and a non-initializing start throw
        /// until devices are added.
        /// </summary>
        public Synchronized()
        {
            SupportedDeviceTypes = new ReadOnlyIndexerProperty<Type>(new List<Type> { typeof(Device) });
            Devices = new List<IDevice>();
            IsAcquiring = false;
            _ForceResync = false;
        }

        /// <summary>
        /// Copies the sequence into a new list, so later changes to the caller's collection do not
        /// affect the group.
        /// </summary>
        public Synchronized(IEnumerable<IDevice> devices)
        {
            SupportedDeviceTypes = new ReadOnlyIndexerProperty<Type>(new List<Type> { typeof(Device) });
            Devices = new List<IDevice>(devices);
            IsAcquiring = false;
            _ForceResync = false;
        }

        #region ISynchronized
        /// <summary>
        /// The list is public and can still be changed after a start; ReadDataAsync detects only a
        /// change in the device count.
        /// </summary>
        public IList<IDevice> Devices { get; private set; }
        public async Task InitializeAsync()
        {
            await InitializeAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
        }
        /// <summary>
        /// Throws while acquiring or with no devices. Initialization has three phases: initialize
        /// all devices, settle a common timing constant, then send that constant if needed.
        /// </summary>
        public async Task InitializeAsync(System.Threading.CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (IsAcquiring)
            {
                throw new System.InvalidOperationException("Invalid state.");
            }

            if (Devices.Count == 0)
            {
                throw new InvalidOperationException("No devices.");
            }

            // The protocol calls below cast each entry to Device, so this check must run before
            // them.
            ValidateDevicesType();

            //  Initialize devices
            System.Runtime.CompilerServices.ConfiguredTaskAwaitable[] Configured = new System.Runtime.CompilerServices.ConfiguredTaskAwaitable[Devices.Count];
            System.Runtime.CompilerServices.ConfiguredTaskAwaitable<int[]>[] ConfiguredResult = new System.Runtime.CompilerServices.ConfiguredTaskAwaitable<int[]>[Devices.Count];
            int err = 0;
            bool senderr = false;
            // Every device's initialization is started before any is awaited, so the devices
            // initialize concurrently.
            for (int i = 0; i < Devices.Count; i++)
            {
                Configured[i] = Devices[i].InitializeAsync(cancellationToken).ConfigureAwait(false);
            }
            for (int i = 0; i < Devices.Count; i++)
            {
                await Configured[i];
            }

            //  Force re-synchronization snapshot
            if (_ForceResync)
            {
                for (int i = 0; i < Devices.Count; i++)
                {
                    // Taken only after a read reported a SynchronizationException. The resync is
                    // always sent in this case, and the flag is cleared once that set succeeded, so
                    // the next initialization takes the normal path.
                    ConfiguredResult[i] = ((Device)Devices[i]).Protocol.SyncGetAsync(Protocols.Enums.SyncGetDetail1.ForcedResync, cancellationToken).ConfigureAwait(false);
                }
                for (int i = 0; i < Devices.Count; i++)
                {
                    err += (await ConfiguredResult[i])[0];
                }
                // Integer division truncates: preferred constants 100, 101 and 103 sum to 304 and
                // average to 101, which becomes the value sent to every device.
                err = err / Devices.Count;
                senderr = true;
            }
            else
            {
                for (int i = 0; i < Devices.Count; i++)
                {
                    ConfiguredResult[i] = ((Device)Devices[i]).Protocol.SyncGetAsync(Protocols.Enums.SyncGetDetail1.PreferredTimingConstant, cancellationToken).ConfigureAwait(false);
                }
                for (int i = 0; i < Devices.Count; i++)
                {
                    err += (await ConfiguredResult[i])[0];
                }
                err = err / Devices.Count;

                // A set is sent only if some device's active constant differs from the average. If
                // all devices already report 101, nothing is sent and the pause below is skipped.
                for (int i = 0; i < Devices.Count; i++)
                {
                    ConfiguredResult[i] = ((Device)Devices[i]).Protocol.SyncGetAsync(Protocols.Enums.SyncGetDetail1.ActiveTimingConstant, cancellationToken).ConfigureAwait(false);
                }
                for (int i = 0; i < Devices.Count; i++)
                {
                    var val = (await ConfiguredResult[i])[0];
                    if (err != val)
                    {
                        senderr = true;
                    }
                }
            }

            //  Send Synchronization
            if (senderr)
            {
                for (int i = 0; i < Devices.Count; i++)
                {
                    // Every device receives the same averaged value, including devices that
                    // already matched it.
                    Configured[i] = ((Device)Devices[i]).Protocol.SyncSetAsync(err, cancellationToken).ConfigureAwait(false);
                }

                for (int i = 0; i < Devices.Count; i++)
                {
                    await Configured[i];
                }
                // The flag is cleared only after every set has been awaited; if a set throws, the
                // forced path runs again next time.
                _ForceResync = false;

                await System.Threading.Tasks.Task.Delay(1000, cancellationToken).ConfigureAwait(false); //  Pause to allow for pass-phase out 
            }
        }

        public IReadOnlyIndexerProperty<Type> SupportedDeviceTypes { get; private set; }

        public async Task AcquisitionStartAsync()
        {
            await AcquisitionStartAsync(true, System.Threading.CancellationToken.None).ConfigureAwait(false);
        }
        public async Task AcquisitionStartAsync(System.Threading.CancellationToken cancellationToken)
        {
            await AcquisitionStartAsync(true, cancellationToken).ConfigureAwait(false);
        }
        public async Task AcquisitionStartAsync(bool initialize)
        {
            await AcquisitionStartAsync(initialize, System.Threading.CancellationToken.None).ConfigureAwait(false);
        }
        /// <summary>
        /// With initialize false, device initialization and timing synchronization are skipped.
        /// Only the device count and types are checked.
        /// </summary>
        public async Task AcquisitionStartAsync(bool initialize, System.Threading.CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A call made while already acquiring does nothing and returns without an error.
            if (!IsAcquiring)
            {
                if (initialize)
                {
                    await InitializeAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    //  Initialize Check
                    if (Devices.Count == 0)
                    {
                        throw new InvalidOperationException("No devices.");
                    }

                    ValidateDevicesType();
                }

                //  Verify sample rate and initialize timing information
                _MaxSampleRate = 0;
                _CurrentRead = 0;
                // These arrays are sized to the current device count. ReadDataAsync compares
                // against that size to detect added or removed devices.
                _DeviceMaxSampleRate = new double[Devices.Count];
                _DeviceNextRead = new double[Devices.Count];
                for(int i = 0; i < Devices.Count; i++)
                {
                    _DeviceMaxSampleRate[i] = _DeviceNextRead[i] = 0;
                    for(int j = 0; j < Devices[i].Channels.Count; j++)
                    {
                        var chan = Devices[i].Channels[j];
                        if((chan is Pribero.Devices.IChannelSampleRate)
                            && (((Pribero.Devices.IChannelSampleRate)chan).GetSampleRate(Devices[i]) > _DeviceMaxSampleRate[i]))
                        {
                            _DeviceMaxSampleRate[i] = ((Pribero.Devices.IChannelSampleRate)chan).GetSampleRate(Devices[i]);
                        }
                    }
                    if(_MaxSampleRate < _DeviceMaxSampleRate[i])
                    {
                        _MaxSampleRate = _DeviceMaxSampleRate[i];
                    }
                    // Rates are turned into periods. With devices at 100 and 25 samples per
                    // second, the group step becomes 0.01 and the device periods become 0.01 and
                    // 0.04.
                    _DeviceMaxSampleRate[i] = 1 / _DeviceMaxSampleRate[i];
                }
                _MaxSampleRate = 1 / _MaxSampleRate;

                //  Start
                int dual = 0;
                System.Runtime.CompilerServices.ConfiguredTaskAwaitable[] consynced = new System.Runtime.CompilerServices.ConfiguredTaskAwaitable[Devices.Count];
                // The start value comes from the first device only and is then shared by all
                // devices.
                dual = (await ((Device)Devices[0]).Protocol.SyncGetAsync(Protocols.Enums.SyncGetDetail1.TimeParameter, cancellationToken))[0];
                dual = dual ^ 1024;
                // Bit 1024 of the reported value is toggled, and a zero result is replaced by 1.
                // For example, 1024 becomes 0 and then 1, while 1025 becomes 1.
                if (dual == 0) dual = 1;
 
                for (int i = 0; i < Devices.Count; i++)
                {
                    consynced[i] = ((Device)Devices[i]).Protocol.SyncStartAsync(dual, cancellationToken).ConfigureAwait(false);
                }

                for (int i = 0; i < Devices.Count; i++)
                {
                    await consynced[i];
                }

                // Set only after every device's start call has completed, so a failed start leaves
                // the group not acquiring.
                IsAcquiring = true;
            }
        }

        public async Task AcquisitionStopAsync()
        {
            await AcquisitionStopAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
        }
        /// <summary>
        /// Casts each device to IStreamingAcquisition and stops all devices concurrently. It does
        /// not check IsAcquiring first.
        /// </summary>
        public async Task AcquisitionStopAsync(System.Threading.CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            System.Runtime.CompilerServices.ConfiguredTaskAwaitable[] ConfiguredTask = new System.Runtime.CompilerServices.ConfiguredTaskAwaitable[Devices.Count];

            // Stop acquisition
            for (int i = 0; i < Devices.Count; i++)
            {
                ConfiguredTask[i] = ((IStreamingAcquisition)Devices[i]).AcquisitionStopAsync(cancellationToken).ConfigureAwait(false);
            }

            for (int i = 0; i < Devices.Count; i++)
            {
                await ConfiguredTask[i];
            }

            IsAcquiring = false;
        }

        public bool IsAcquiring { get; protected set; }
        #endregion

        #region IStreamingAcquisition
        public async Task ReadDataAsync()
        {
            await ReadDataAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
        }
        /// <summary>
        /// Each call advances a shared clock by one group step and reads only the devices that are
        /// due. Failures from all devices are collected before they are reported.
        /// </summary>
        public async Task ReadDataAsync(System.Threading.CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!IsAcquiring)
            {
                throw new System.InvalidOperationException("Invalid state.");
            }
            
                        // The timing arrays were sized at start, so indexing them with a changed
                        // device count would be invalid.
                        if (_DeviceNextRead.Length != Devices.Count)
            {
                throw new System.IndexOutOfRangeException("Number of devices changed since start.");
            }

            //  Acquire data from devices
            System.Collections.Generic.List<Exception> exList = null;
            System.Threading.Tasks.Task[] tasks = new System.Threading.Tasks.Task[Devices.Count];
            for (int i = 0; i < Devices.Count; i++)
            {
                // A device is read when its next-read time has been reached, and that time then
                // moves forward by its own period. With steps of 0.01 and periods of 0.01 and
                // 0.04, the first device is read on every call and the second on every fourth
                // call.
                if ((_DeviceNextRead[i] >= 0) && (_DeviceNextRead[i] <= _CurrentRead))
                {
                    tasks[i] = ((IStreamingAcquisition)Devices[i]).ReadDataAsync(cancellationToken);
                    _DeviceNextRead[i] += _DeviceMaxSampleRate[i];
                }
                else
                {
                    tasks[i] = null;
                }
            }

            //  Update CurrentRead
            _CurrentRead += _MaxSampleRate;
            // If the clock value ever becomes negative, it is made positive again, along with any
            // negative next-read times.
            if (_CurrentRead < 0)  //  Prevent rollover
            {
                _CurrentRead = -_CurrentRead;
                for (int i = 0; i < Devices.Count; i++)
                {
                    if (_DeviceNextRead[i] < 0)
                    {
                        _DeviceNextRead[i] = -_DeviceNextRead[i];
                    }
                }
            }

            // Every started read is awaited even after an earlier one fails, so no device read is
            // left unobserved.
            for (int i = 0; i < Devices.Count; i++)
            {
                try
                {
                    if (tasks[i] != null)
                    {
                        await tasks[i].ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    if (exList == null)
                    {
                        exList = new List<Exception>();
                    }
                    exList.Add(ex);
                    // The flag is read by the next InitializeAsync, which then sends a forced
                    // resync. AcquisitionStartAsync reaches InitializeAsync only when initialize
                    // is true.
                    if ((_ForceResync == false) && (ex is Exceptions.SynchronizationException))
                    {
                        _ForceResync = true;  //  Force sync on next read
                    }
                }

            }
            if (exList != null)
            {
                // All failures from this read are reported together; successful reads from other
                // devices in the same call have already completed.
                throw new AggregateException(exList);
            }
        }
        #endregion

        #region Supporting members
        /// <summary>
        /// Throws on the first entry that is not a Device and accepts an empty list.
        /// </summary>
        protected void ValidateDevicesType()
        {
            for (int i = 0; i < Devices.Count; i++)
            {
                if (!(Devices[i] is Device))
                {
                    throw new System.NotSupportedException("Unsupported device type.");
                }
            }
        }
        private bool _ForceResync;
        /// <summary>
        /// Per-device periods, the reciprocal of each device's highest channel sample rate, indexed
        /// like Devices.
        /// </summary>
        private double[] _DeviceMaxSampleRate;
        /// <summary>
        /// Per-device times at which the next read is due, measured on the same scale as
        /// _CurrentRead.
        /// </summary>
        private double[] _DeviceNextRead;
        /// <summary>
        /// The shared clock, which starts at 0 and advances by _MaxSampleRate on each ReadDataAsync
        /// call.
        /// </summary>
        private double _CurrentRead;
        /// <summary>
        /// After the start this holds the group step, the reciprocal of the highest sample rate
        /// across all devices.
        /// </summary>
        private double _MaxSampleRate;
        #endregion
    }
}
