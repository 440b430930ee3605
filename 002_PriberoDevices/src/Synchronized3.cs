/*
 * Coordinates a group of DI1120, DI4108 and DI4208 devices so they acquire on a shared timing and
 * are read at a paced rate. InitializeAsync validates and initializes the devices and agrees on a
 * common timing constant, sending it with SyncSetAsync when needed. It then builds per-device read
 * intervals from channel sample rates. AcquisitionStartAsync sends one shared start state to all
 * devices, ReadDataAsync reads only devices whose scheduled time has come, and
 * AcquisitionStopAsync stops each device. A SynchronizationException during reading sets a flag
 * that makes the next initialization force a resync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;

using Pribero.Collections;
using Pribero.Exceptions;
using Pribero.Devices.Dynamic;
using Pribero.Devices.DI1120;
using Pribero.Devices.DI4108;
using Pribero.Devices.DI4208;
using Pribero.Protocols.Enums;

namespace Pribero.Devices
{
    public class Synchronized3 : ISynchronized, IStreamingAcquisition, Dynamic.ISynchronized
    {
        /// <summary>
        /// Set by ReadDataAsync on a SynchronizationException; makes InitializeAsync take the
        /// forced-resync branch and always send a timing, then cleared once every device accepted
        /// it.
        /// </summary>
        private bool _ForceResync;
        /// <summary>
        /// Per-device read interval in seconds per byte, the inverse of the device's estimated byte
        /// rate; added to _DeviceNextRead after each read of that device.
        /// </summary>
        private double[] _DeviceMaxBandwidthRate;
        /// <summary>
        /// Per-device point on the _CurrentRead clock at or after which that device is due for its
        /// next read.
        /// </summary>
        private double[] _DeviceNextRead;
        /// <summary>
        /// Shared read clock, advanced by _MaxBandwidthRate on every ReadDataAsync call and reset
        /// to zero on start.
        /// </summary>
        private double _CurrentRead;
        /// <summary>
        /// During InitializeAsync this holds the largest device byte rate; afterwards it holds that
        /// rate's inverse, the shortest interval among the devices, which paces _CurrentRead.
        /// </summary>
        private double _MaxBandwidthRate;

        public Synchronized3()
        {
            // Only these three device classes, or types derived from them, pass
            // ValidateDevicesType.
            SupportedDeviceTypes = new ReadOnlyIndexerProperty<Type>(new List<Type>() {typeof(DI1120.Device), typeof(DI4108.Device), typeof(DI4208.Device)});
            Devices = new List<IDevice>();
            
            IsAcquiring = false;
            _ForceResync = false;
        }

        /// <summary>
        /// A null sequence is rejected here, while an empty one is accepted and refused later by
        /// InitializeAsync.
        /// </summary>
        public Synchronized3(IEnumerable<IDevice> devices) : this()
        {
            if (devices == null)
            {
                throw new ArgumentNullException("devices");
            }

            ((List<IDevice>) Devices).AddRange(devices);
        }

        public IList<IDevice> Devices { get; private set; }

        public async Task InitializeAsync()
        {
            await InitializeAsync(CancellationToken.None).ConfigureAwait(false);
        }

        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Reinitializing while acquiring is refused, so acquisition must be stopped first.
            if (IsAcquiring)
            {
                throw new InvalidOperationException("Invalid state.");
            }

            if (Devices.Count == 0)
            {
                throw new InvalidOperationException("No devices.");
            }

            List<Exception> aggExc = new List<Exception>();
            // vtasks holds requests without a result (initialize, sync set) and tasks holds
            // requests returning timing values; slot i always belongs to Devices[i].
            ConfiguredTaskAwaitable[] vtasks = new ConfiguredTaskAwaitable[Devices.Count];
            ConfiguredTaskAwaitable<int[]>[] tasks = new ConfiguredTaskAwaitable<int[]>[Devices.Count];

            int timingValue = 0;
            bool doSyncSet = false;
            
            DI1120.Device di1120;
            Pribero.Devices.DI4108.Device di4108;
            Pribero.Devices.DI4208.Device di4208;

            // verify types of devices
            await ValidateDevicesType(cancellationToken);

            // start device initialization process
            for (int i = 0; i < Devices.Count; i++)
            {
                // All initializations start before any is awaited so the devices work in parallel;
                // the next loop awaits each one so every failure is collected, not only the first.
                vtasks[i] = Devices[i].InitializeAsync(cancellationToken).ConfigureAwait(false);
            }

            // wait for device initialization process
            for (int i = 0; i < Devices.Count; i++)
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

            // make sure no device is in use of external clock
            for (int i = 0; i < Devices.Count; i++)
            {
                // Every device must implement IExternalClock or the cast throws; any device using
                // an external clock aborts initialization.
                if (((IExternalClock)Devices[i]).UseExternalClock)
                {
                    throw new NotSupportedException("Use of external clock is unsupported.");
                }
            }

            // determine initial start point, determine if any device chanegd timing value and if set is required
            if (_ForceResync)
            {
                // Forced resync: the ForcedResync replies of all devices are averaged and always
                // written back, whether or not the devices already agree.
                for (int i = 0; i < Devices.Count; i++)
                {
                    di1120 = Devices[i] as DI1120.Device;
                    di4108 = Devices[i] as Pribero.Devices.DI4108.Device;
                    di4208 = Devices[i] as Pribero.Devices.DI4208.Device;

                    // fetch all device timings
                    if (di1120 != null)
                    {
                        tasks[i] = di1120.Protocol.SyncGetAsync(SyncGetDetail1.ForcedResync, cancellationToken).ConfigureAwait(false);
                    }
                    else if (di4108 != null)
                    {
                        tasks[i] = di4108.Protocol.SyncGetAsync(SyncGetDetail1.ForcedResync, cancellationToken).ConfigureAwait(false);
                    }
                    else if (di4208 != null)
                    {
                        tasks[i] = di4208.Protocol.SyncGetAsync(SyncGetDetail1.ForcedResync, cancellationToken).ConfigureAwait(false);
                    }
                }

                // wait for device timing replies
                for (int i = 0; i < Devices.Count; i++)
                {
                    try
                    {
                        // Only the first element of each reply is used; the sum is then divided by
                        // the device count, so replies 100, 102 and 104 give 102 with integer
                        // division.
                        timingValue += (await tasks[i])[0];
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

                // get common timing
                timingValue /= Devices.Count;

                // device timing should be thus set
                doSyncSet = true;
            }
            else
            {
                // Normal path: average the preferred timing constants, then compare each device's
                // active constant with that average to decide whether a set is needed.
                for (int i = 0; i < Devices.Count; i++)
                {
                    di1120 = Devices[i] as DI1120.Device;
                    di4108 = Devices[i] as Pribero.Devices.DI4108.Device;
                    di4208 = Devices[i] as Pribero.Devices.DI4208.Device;

                    // fetch all device timings
                    if (di1120 != null)
                    {
                        tasks[i] = di1120.Protocol.SyncGetAsync(SyncGetDetail1.PreferredTimingConstant, cancellationToken).ConfigureAwait(false);
                    }
                    else if (di4108 != null)
                    {
                        tasks[i] = di4108.Protocol.SyncGetAsync(SyncGetDetail1.PreferredTimingConstant, cancellationToken).ConfigureAwait(false);
                    }
                    else if (di4208 != null)
                    {
                        tasks[i] = di4208.Protocol.SyncGetAsync(SyncGetDetail1.PreferredTimingConstant, cancellationToken).ConfigureAwait(false);
                    }
                }

                // wait for device timing replies
                for (int i = 0; i < Devices.Count; i++)
                {
                    try
                    {
                        timingValue += (await tasks[i])[0];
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

                // get common timing
                timingValue /= Devices.Count;

                // start next fetch - get last sample
                for (int i = 0; i < Devices.Count; i++)
                {
                    di1120 = Devices[i] as DI1120.Device;
                    di4108 = Devices[i] as Pribero.Devices.DI4108.Device;
                    di4208 = Devices[i] as Pribero.Devices.DI4208.Device;

                    // fetch all device timings
                    if (di1120 != null)
                    {
                        // The tasks array can be reused here because every earlier entry was
                        // already awaited.
                        tasks[i] = di1120.Protocol.SyncGetAsync(SyncGetDetail1.ActiveTimingConstant, cancellationToken).ConfigureAwait(false);
                    }
                    else if (di4108 != null)
                    {
                        tasks[i] = di4108.Protocol.SyncGetAsync(SyncGetDetail1.ActiveTimingConstant, cancellationToken).ConfigureAwait(false);
                    }
                    else if (di4208 != null)
                    {
                        tasks[i] = di4208.Protocol.SyncGetAsync(SyncGetDetail1.ActiveTimingConstant, cancellationToken).ConfigureAwait(false);
                    }
                }

                // wait for device timing replies
                for (int i = 0; i < Devices.Count; i++)
                {
                        try
                        {
                            // One device whose active constant differs from the average is enough
                            // to set all of them; an average of 102 with active values 102, 102
                            // and 101 triggers a set.
                            if (timingValue != (await tasks[i])[0])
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


            // is sync set required?
            if (doSyncSet)
            {
                // Every device, including those that already match, receives the same averaged
                // timing so they all share one constant.
                for (int i = 0; i < Devices.Count; i++)
                {
                    di1120 = Devices[i] as DI1120.Device;
                    di4108 = Devices[i] as Pribero.Devices.DI4108.Device;
                    di4208 = Devices[i] as Pribero.Devices.DI4208.Device;

                    // start next sync set request
                    if (di1120 != null)
                    {
                        vtasks[i] = di1120.Protocol.SyncSetAsync(timingValue, cancellationToken).ConfigureAwait(false);
                    }
                    else if (di4108 != null)
                    {
                        vtasks[i] = di4108.Protocol.SyncSetAsync(timingValue, cancellationToken).ConfigureAwait(false);
                    }
                    else if (di4208 != null)
                    {
                        vtasks[i] = di4208.Protocol.SyncSetAsync(timingValue, cancellationToken).ConfigureAwait(false);
                    }
                }

                // wait for sync set process to finish
                for (int i = 0; i < Devices.Count; i++)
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

                // disassert resync flag once every device took the set
                _ForceResync = false;

                // A one-second pause follows a sync set, before rates are computed and before any
                // start command; it is skipped when no set was sent.
                await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
            }

            // build up device rates array
            _DeviceMaxBandwidthRate = new double[Devices.Count];
            // Rebuilt on each initialization so the array length matches Devices.Count, which
            // ReadDataAsync checks.
            _DeviceNextRead = new double[Devices.Count];

            _MaxBandwidthRate = 0.0;

            // for each device
            for (int i = 0; i < Devices.Count; i++)
            {
                // find max bandwidth at device and assume each are at max
                _DeviceMaxBandwidthRate[i] = _DeviceNextRead[i] = 0.0;

                // The highest sample rate among the device's channels that expose one is used for
                // the whole device; channels without a sample rate are ignored.
                foreach (IChannel ch in Devices[i].Channels)
                {
                    if (ch is IChannelSampleRate && ((IReadOnlyChannelSampleRate)((IChannelSampleRate)ch)).GetSampleRate(Devices[i]) > _DeviceMaxBandwidthRate[i])
                    {
                        _DeviceMaxBandwidthRate[i] = ((IReadOnlyChannelSampleRate) ((IChannelSampleRate) ch)).GetSampleRate(Devices[i]);
                    }
                }

                // adjust for max channels
                di1120 = Devices[i] as DI1120.Device;
                di4108 = Devices[i] as Pribero.Devices.DI4108.Device;
                di4208 = Devices[i] as Pribero.Devices.DI4208.Device;

                if (di1120 != null)
                {
                    // Scaled by twice the number of scanned input channels into the
                    // bytes-per-second unit used below; 128 samples/s on 4 channels gives 1024,
                    // which is later inverted to 1/1024 s.
                    _DeviceMaxBandwidthRate[i] *= 2*di1120.CountScanChannelsIn();
                }
                else if (di4108 != null)
                {
                    _DeviceMaxBandwidthRate[i] *= 2*di4108.CountScanChannelsIn();
                }
                else if (di4208 != null)
                {
                    _DeviceMaxBandwidthRate[i] *= 2*di4208.CountScanChannelsIn();
                }

                // continue search for overall max
                if (_MaxBandwidthRate < _DeviceMaxBandwidthRate[i])
                {
                    // The comparison runs before inversion, so the largest byte rate is kept.
                    _MaxBandwidthRate = _DeviceMaxBandwidthRate[i];
                }

                // convert to bytes/s to s/byte
                _DeviceMaxBandwidthRate[i] = 1.0 / _DeviceMaxBandwidthRate[i];
            }

            // Inverting the largest rate gives the shortest per-device interval, so the fastest
            // device is due on every ReadDataAsync call; rates 1024 and 256 give 1/1024 here and
            // intervals of 1/1024 and 1/256.
            _MaxBandwidthRate = 1.0/_MaxBandwidthRate;
        }

        public IReadOnlyIndexerProperty<Type> SupportedDeviceTypes { get; protected set; }
        public async Task AcquisitionStartAsync()
        {
            await AcquisitionStartAsync(true, CancellationToken.None).ConfigureAwait(false);
        }

        public async Task AcquisitionStartAsync(CancellationToken cancellationToken)
        {
            await AcquisitionStartAsync(true, cancellationToken).ConfigureAwait(false);
        }

        public async Task AcquisitionStartAsync(bool initialize)
        {
            await AcquisitionStartAsync(initialize, CancellationToken.None).ConfigureAwait(false);
        }

        public async Task AcquisitionStartAsync(bool initialize, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // prevent duplicate acquisition start commands
            if (IsAcquiring)
            {
                // A second start while acquiring returns without error and without contacting the
                // devices.
                return;
            }

            // if initialization flag set, call initialize method
            if (initialize)
            {
                // When initialize is false, the rate arrays from an earlier InitializeAsync are
                // reused as they are.
                await InitializeAsync(cancellationToken).ConfigureAwait(false);
            }
            
            List<Exception> aggExc = new List<Exception>();
            ConfiguredTaskAwaitable[] tasks = new ConfiguredTaskAwaitable[Devices.Count];
            int startState = 0;

            // The start state is derived from the first device only and then sent to every device;
            // the first element of that device's reply is XORed with a fixed mask.
            DI1120.Device di1120 = Devices[0] as DI1120.Device;
            Pribero.Devices.DI4108.Device di4108 = Devices[0] as Pribero.Devices.DI4108.Device;
            Pribero.Devices.DI4208.Device di4208 = Devices[0] as Pribero.Devices.DI4208.Device;

            // Resetting the clock and every next-read point makes all devices due on the first
            // ReadDataAsync call.
            _CurrentRead = 0.0;
            if (_DeviceNextRead != null) Array.Clear(_DeviceNextRead, 0, _DeviceNextRead.Length);

            if (di1120 != null)
            {
                // fetch current state of the device
                startState = (await di1120.Protocol.SyncGetAsync(SyncGetDetail1.TimeParameter, cancellationToken))[0] ^ 0x0400;
            }
            else if (di4108 != null)
            {
                // fetch current state of the device
                startState = (await di4108.Protocol.SyncGetAsync(SyncGetDetail1.TimeParameter, cancellationToken))[0] ^ 0x0400;
            }
            else if (di4208 != null)
            {
                // fetch current state of the device
                startState = (await di4208.Protocol.SyncGetAsync(SyncGetDetail1.TimeParameter, cancellationToken))[0] ^ 0x0400;
            }

            // A zero result is replaced by 1, so the start state sent is never zero.
            if (startState == 0)
            {
                startState = 1;
            }

            // All start requests go out before any is awaited, so the devices receive their start
            // commands close together.
            for (int i = 0; i < Devices.Count; i++)
            {
                di1120 = Devices[i] as DI1120.Device;
                di4108 = Devices[i] as Pribero.Devices.DI4108.Device;
                di4208 = Devices[i] as Pribero.Devices.DI4208.Device;

                // start next sync start request
                if (di1120 != null)
                {
                    tasks[i] = di1120.Protocol.SyncStartAsync(startState, cancellationToken).ConfigureAwait(false);
                }
                else if (di4108 != null)
                {
                    tasks[i] = di4108.Protocol.SyncStartAsync(startState, cancellationToken).ConfigureAwait(false);
                }
                else if (di4208 != null)
                {
                    tasks[i] = di4208.Protocol.SyncStartAsync(startState, cancellationToken).ConfigureAwait(false);
                }
            }

            // wait for sync start commands to finish
            for (int i = 0; i < Devices.Count; i++)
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

            // Set only after every device acknowledged the start; if any start failed, the
            // AggregateException leaves IsAcquiring false.
            IsAcquiring = true;
        }

        public async Task AcquisitionStopAsync()
        {
            await AcquisitionStopAsync(CancellationToken.None).ConfigureAwait(false);
        }

        public async Task AcquisitionStopAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            List<Exception> aggExc = new List<Exception>(); 
            ConfiguredTaskAwaitable[] tasks = new ConfiguredTaskAwaitable[Devices.Count];

            // Stopping is delegated to each device's own AcquisitionStopAsync, so every device
            // must implement IStreamingAcquisition; there is no state check, so the stops are sent
            // even when not acquiring.
            for (int i = 0; i < Devices.Count; i++)
            {
                // start next stop request
                tasks[i] = ((IStreamingAcquisition)Devices[i]).AcquisitionStopAsync(cancellationToken).ConfigureAwait(false);
            }

            // wait for stop commands to finish
            for (int i = 0; i < Devices.Count; i++)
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

            // Stays true if any device failed to stop, so a later AcquisitionStartAsync call would
            // return early.
            IsAcquiring = false;
        }

        public bool IsAcquiring { get; protected set; }

        public async Task ReadDataAsync()
        {
            await ReadDataAsync(CancellationToken.None).ConfigureAwait(false);
        }

        public async Task ReadDataAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!IsAcquiring)
            {
                throw new InvalidOperationException("Invalid state.");
            }

            // Guards against devices being added or removed after initialization, since the
            // schedule arrays are indexed by device position.
            if (_DeviceNextRead.Length != Devices.Count)
            {
                throw new IndexOutOfRangeException("Number of devices changed since start.");
            }

            List<Exception> aggExc = null;
            Task[] tasks = new Task[Devices.Count];

            // determine required devices to access
            for (int i = 0; i < Devices.Count; i++)
            {
                // A device is read once the shared clock reaches its next-read point. With
                // intervals 1/1024 and 1/256 and a clock step of 1/1024, the fast device is read
                // on every call and the slow one on calls 1, 5, 9 and so on, because its point
                // moves four steps ahead each time.
                if (_DeviceNextRead[i] >= 0.0 && _DeviceNextRead[i] <= _CurrentRead)
                {
                    tasks[i] = ((IStreamingAcquisition)Devices[i]).ReadDataAsync(cancellationToken);
                    _DeviceNextRead[i] += _DeviceMaxBandwidthRate[i];
                }
                else
                {
                    // Devices that are not yet due get no request and are skipped in the await
                    // loop.
                    tasks[i] = null;
                }
            }

            // increment read count
            _CurrentRead += _MaxBandwidthRate;

            // apply margin
            if (_CurrentRead < 0.0)
            {
                // shift epoch back to start edge case.
                _CurrentRead *= -1.0;

                // shift margin as well
                for (int i = 0; i < Devices.Count; i++)
                {
                    // Only negative next-read points are mirrored, matching the sign flip just
                    // applied to _CurrentRead.
                    if (_DeviceNextRead[i] < 0.0)
                    {
                        _DeviceNextRead[i] *= -1.0;
                    }
                }
            }

            // wait for device object data to be read
            for (int i = 0; i < Devices.Count; i++)
            {
                try
                {
                    if (tasks[i] != null)
                    {
                        // Every request was started before this loop, so the devices are read
                        // concurrently; each task is awaited even after an earlier one failed.
                        await tasks[i].ConfigureAwait(false);
                    }
                }
                catch (Exception e)
                {
                    if (aggExc == null)
                    {
                        aggExc = new List<Exception>();
                    }

                    aggExc.Add(e);

                    // A SynchronizationException from any device marks the group for a forced
                    // resync in the next InitializeAsync, for example a restart with initialize
                    // set to true.
                    if (!_ForceResync && e is SynchronizationException)
                    {
                        _ForceResync = true;
                    }
                }
            }

            if (aggExc != null)
            {
                // Thrown only after all due devices have finished; the schedule has already
                // advanced, so the next call does not retry failed reads.
                throw new AggregateException(aggExc);
            }
        }

        IReadOnlyIndexerProperty<Type> Dynamic.ISynchronized.SupportedDeviceTypes
        {
            get { return DynamicSupportedDeviceTypes; }
        }

        protected IReadOnlyIndexerProperty<Type> DynamicSupportedDeviceTypes
        {
            get { return SupportedDeviceTypes; }
        }

        /// <summary>
        /// Runs first in InitializeAsync: it rejects any device not assignable to a supported type
        /// and, for DI1120 devices, counts firmware revisions below 110 and at or above 110.
        /// </summary>
        protected async Task ValidateDevicesType(CancellationToken cancellationToken)
        {
            int oldFirmware = 0, newFirmware = 0;

            cancellationToken.ThrowIfCancellationRequested();
            
            foreach (IDevice d in Devices)
            {
                bool found = false;

                for (int i = 0; i < SupportedDeviceTypes.Count; i++)
                {
                    if (SupportedDeviceTypes[i].GetTypeInfo().IsAssignableFrom(d.GetType().GetTypeInfo()))
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    throw new NotSupportedException("Unsupported device type.");
                }

                if (d is DI1120.Device)
                {
                    // A revision of zero is treated as not yet known, so the device is queried
                    // first to fill it in.
                    if(((DI1120.Device)d).FirmwareRevision == 0)
                    {
                        // bring device instance up to date
                        await ((DI1120.Device) d).QueryDeviceAsync(cancellationToken).ConfigureAwait(false);
                    }

                    if (((DI1120.Device) d).FirmwareRevision < 110)
                    {
                        ++oldFirmware;
                    }
                    else
                    {
                        ++newFirmware;
                    }
                }
            }

            // A set that mixes DI1120 devices from both revision groups is refused; a set entirely
            // from one group is accepted.
            if (oldFirmware != 0 && newFirmware != 0)
            {
                throw new NotSupportedException("Unsupported combination of firmware revisions.");
            }
        }
    }
}
