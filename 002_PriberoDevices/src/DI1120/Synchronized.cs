/*
 * Coordinates a list of devices so they initialize, start, read and stop together, with each
 * device's reads paced by its fastest channel rate. InitializeAsync initializes every device. When
 * the devices report differing timing values, or an earlier read hit a synchronization error, it
 * sets one averaged value on all of them. AcquisitionStartAsync then turns channel rates into read
 * periods and starts every device with a shared register value. Each ReadDataAsync call advances a
 * shared clock by the shortest period and reads only the devices that are due, so start must come
 * before any read.
 */
using System;
using System.Collections.Generic;

using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using Pribero.Collections;
using Pribero.Protocols.Enums;
using Pribero.Exceptions;

namespace Pribero.Devices.DI1120
{
    public class Synchronized : ISynchronized, IStreamingAcquisition
    {
        /// <summary>
        /// Set by ReadDataAsync when a read throws SynchronizationException, and cleared by
        /// InitializeAsync once a forced value has been set on all devices; while set, the next
        /// initialize takes the forced-resync path.
        /// </summary>
        private bool _ForceResync;

        /// <summary>
        /// Filled by AcquisitionStartAsync first with each device's highest channel rate, then with
        /// its reciprocal, so ReadDataAsync uses it as a per-device period.
        /// </summary>
        private double[] _DeviceMaxSampleRate;
        /// <summary>
        /// Clock value at which each device is next due to be read, with one slot per device as
        /// counted at start.
        /// </summary>
        private double[] _DeviceNextRead;

        /// <summary>
        /// Shared clock that every ReadDataAsync call advances by _MaxSampleRate.
        /// </summary>
        private double _CurrentRead;
        /// <summary>
        /// After start this holds 1 divided by the highest rate across all devices, which is the
        /// shortest period and the clock step.
        /// </summary>
        private double _MaxSampleRate;

        public Synchronized()
        {
            List<Type> supportedDeviceTypes = new List<Type>();
            supportedDeviceTypes.Add(typeof(Device));
            // Only Device is listed, matching the casts to Device throughout the class.
            this.SupportedDeviceTypes = new ReadOnlyIndexerProperty<Type>(supportedDeviceTypes);

            this.Devices = new List<IDevice>();

            this.IsAcquiring = false;

            _ForceResync = false;
        }
        public Synchronized(IEnumerable<IDevice> devices)
        {
            List<Type> supportedDeviceTypes = new List<Type>();
            supportedDeviceTypes.Add(typeof(Device));
            this.SupportedDeviceTypes = new ReadOnlyIndexerProperty<Type>(supportedDeviceTypes);

            // The given sequence is copied into a new list.
            this.Devices = new List<IDevice>(devices);

            this.IsAcquiring = false;

            _ForceResync = false;
        }

        public IList<IDevice> Devices { get; private set; }

        public async Task InitializeAsync()
        {
            await this.InitializeAsync(CancellationToken.None).ConfigureAwait(false);
        }
        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            // Check if we are already running, have no devices...etc
            cancellationToken.ThrowIfCancellationRequested();
            // These checks run before any device call: no initialize while acquiring, with an
            // empty list, or when any element is not a Device.
            if (this.IsAcquiring)
                throw new InvalidOperationException("Invalid state.");
            if (this.Devices.Count == 0)
                throw new InvalidOperationException("No devices.");
            this.ValidateDevicesType();


            // Initialize each device
            ConfiguredTaskAwaitable[] initializeTasks = new ConfiguredTaskAwaitable[this.Devices.Count];
            ConfiguredTaskAwaitable<int[]>[] readTasks = new ConfiguredTaskAwaitable<int[]>[this.Devices.Count];
            int reportedAdc = 0;
            bool forceResync = false;
            // All calls are started before any is awaited, so the devices work concurrently;
            // because they are awaited in order, the first device that fails ends the method while
            // later calls are never awaited.
            int deviceIndex;

            // Call initialize on all devices
            for (deviceIndex = 0; deviceIndex < this.Devices.Count; deviceIndex++)
                initializeTasks[deviceIndex] = this.Devices[deviceIndex].InitializeAsync(cancellationToken).ConfigureAwait(false);
            // Wait for all to be initialized
            for (deviceIndex = 0; deviceIndex < this.Devices.Count; deviceIndex++)
                await initializeTasks[deviceIndex];


            // Re-sync devices if necessary
            if (_ForceResync)
            {
                // Set to current adc - averaged across devices
                for (deviceIndex = 0; deviceIndex < this.Devices.Count; deviceIndex++)
                    readTasks[deviceIndex] = ((Device)this.Devices[deviceIndex]).Protocol.SyncGetAsync(SyncGetDetail1.ForcedResync, cancellationToken).ConfigureAwait(false);
                // Only the first element of each reply is used, and the sum is integer-divided,
                // e.g. 100, 101 and 101 from three devices give 302 / 3 = 100.
                for (deviceIndex = 0; deviceIndex < this.Devices.Count; deviceIndex++)
                    reportedAdc += (await readTasks[deviceIndex])[0];
                reportedAdc /= this.Devices.Count;
                forceResync = true;
            }
            else
            {
                // Check to see that all devices culd sync
                //    we will do this by compaing the reported ADC / number of interrupts
                //    any device reporting a difference will cause us to force a re-sync

                // Get adc - averaged across devices
                for (deviceIndex = 0; deviceIndex < this.Devices.Count; deviceIndex++)
                    readTasks[deviceIndex] = ((Device)this.Devices[deviceIndex]).Protocol.SyncGetAsync(SyncGetDetail1.PreferredTimingConstant, cancellationToken).ConfigureAwait(false);
                for (deviceIndex = 0; deviceIndex < this.Devices.Count; deviceIndex++)
                    reportedAdc += (await readTasks[deviceIndex])[0];
                reportedAdc /= this.Devices.Count;

                // Check the number of interrupts
                for (deviceIndex = 0; deviceIndex < this.Devices.Count; deviceIndex++)
                    readTasks[deviceIndex] = ((Device)this.Devices[deviceIndex]).Protocol.SyncGetAsync(SyncGetDetail1.ActiveTimingConstant, cancellationToken).ConfigureAwait(false);
                // Any device whose active value differs from the truncated average forces a
                // resync; in the example above both devices reporting 101 would.
                for (deviceIndex = 0; deviceIndex < this.Devices.Count; deviceIndex++)
                    if (reportedAdc != (await readTasks[deviceIndex])[0])
                        forceResync = true;
            }


            // Set to reported adc value - this will zero out interrupt
            //    and clock counts
            if (forceResync)
            {
                // The same averaged value is sent to every device.
                for (deviceIndex = 0; deviceIndex < this.Devices.Count; deviceIndex++)
                    initializeTasks[deviceIndex] = ((Device)this.Devices[deviceIndex]).Protocol.SyncSetAsync(reportedAdc, cancellationToken).ConfigureAwait(false);
                for (deviceIndex = 0; deviceIndex < this.Devices.Count; deviceIndex++)
                    await initializeTasks[deviceIndex];

                // The flag is consumed once the set succeeded. ReadDataAsync sets it again when a
                // device read throws a SynchronizationException.
                _ForceResync = false;

                // Wait 1 second to allow interrupt/clock counts to be zeroed
                await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
            }
        }

        public IReadOnlyIndexerProperty<Type> SupportedDeviceTypes { get; private set; }

        public async Task AcquisitionStartAsync()
        {
            await this.AcquisitionStartAsync(true, CancellationToken.None).ConfigureAwait(false);
        }
        public async Task AcquisitionStartAsync(CancellationToken cancellationToken)
        {
            await this.AcquisitionStartAsync(true, cancellationToken).ConfigureAwait(false);
        }
        public async Task AcquisitionStartAsync(bool initialize)
        {
            await this.AcquisitionStartAsync(initialize, CancellationToken.None).ConfigureAwait(false);
        }
        public async Task AcquisitionStartAsync(bool initialize, CancellationToken cancellationToken)
        {
            // Validate state & initialize if requested
            cancellationToken.ThrowIfCancellationRequested();
            // When already acquiring, the whole call is skipped without error.
            if (!this.IsAcquiring)
            {
                if (initialize)
                {
                    await this.InitializeAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    // Without initialization, only the device list is checked.
                    if (this.Devices.Count == 0)
                        throw new InvalidOperationException("No devices.");
                    this.ValidateDevicesType();
                }


                // Determine largest sample rate/device
                _MaxSampleRate = 0.0;
                // Starting the clock and every next-read slot at 0 makes the first ReadDataAsync
                // read every device.
                _CurrentRead = 0.0;
                _DeviceMaxSampleRate = new double[this.Devices.Count];
                _DeviceNextRead = new double[this.Devices.Count];
                for (int deviceIndex = 0; deviceIndex < this.Devices.Count; deviceIndex++)
                {
                    _DeviceMaxSampleRate[deviceIndex] = _DeviceNextRead[deviceIndex] = 0.0;

                    for (int channelIndex = 0; channelIndex < this.Devices[deviceIndex].Channels.Count; channelIndex++)
                    {
                        IChannel channel = this.Devices[deviceIndex].Channels[channelIndex];
                        // Only channels implementing IChannelSampleRate count; a device with none
                        // keeps a rate of 0, whose reciprocal is positive infinity, so after its
                        // first read its next-read time never comes due.
                        if (channel is IChannelSampleRate && ((IChannelSampleRate)channel).GetSampleRate(this.Devices[deviceIndex]) > _DeviceMaxSampleRate[deviceIndex])
                            _DeviceMaxSampleRate[deviceIndex] = ((IChannelSampleRate)channel).GetSampleRate(this.Devices[deviceIndex]);
                    }
                    if (_MaxSampleRate < _DeviceMaxSampleRate[deviceIndex])
                        _MaxSampleRate = _DeviceMaxSampleRate[deviceIndex];

                    // The rate becomes a period, e.g. 250 Hz becomes 0.004.
                    _DeviceMaxSampleRate[deviceIndex] = 1.0 / _DeviceMaxSampleRate[deviceIndex];
                }
                _MaxSampleRate = 1.0 / _MaxSampleRate;

                // Set to configured number of channels / device
                ConfiguredTaskAwaitable[] startTasks = new ConfiguredTaskAwaitable[this.Devices.Count];
                // The value is read from the first device only, XORed with 1024 and sent unchanged
                // to every device; a read of 1024 gives 0, which is replaced by 1.
                int startRegister = (await ((Device)this.Devices[0]).Protocol.SyncGetAsync(SyncGetDetail1.TimeParameter, cancellationToken))[0] ^ 1024;
                if (startRegister == 0)
                    startRegister = 1;
                for (int deviceIndex = 0; deviceIndex < this.Devices.Count; deviceIndex++)
                    startTasks[deviceIndex] = ((Device)this.Devices[deviceIndex]).Protocol.SyncStartAsync(startRegister, cancellationToken).ConfigureAwait(false);
                for (int deviceIndex = 0; deviceIndex < this.Devices.Count; deviceIndex++)
                    await startTasks[deviceIndex];

                // Set only after every start call has completed, so a failed start leaves
                // IsAcquiring false.
                this.IsAcquiring = true;
            }
        }

        public async Task AcquisitionStopAsync()
        {
            await this.AcquisitionStopAsync(CancellationToken.None).ConfigureAwait(false);
        }
        /// <summary>
        /// Stops each device through its IStreamingAcquisition interface, which ValidateDevicesType
        /// does not check, and clears IsAcquiring whatever its previous value.
        /// </summary>
        public async Task AcquisitionStopAsync(CancellationToken cancellationToken)
        {
            // Wait for all devices to stop
            cancellationToken.ThrowIfCancellationRequested();
            ConfiguredTaskAwaitable[] stopTasks = new ConfiguredTaskAwaitable[this.Devices.Count];
            for (int deviceIndex = 0; deviceIndex < this.Devices.Count; deviceIndex++)
                stopTasks[deviceIndex] = ((IStreamingAcquisition)this.Devices[deviceIndex]).AcquisitionStopAsync(cancellationToken).ConfigureAwait(false);
            for (int deviceIndex = 0; deviceIndex < this.Devices.Count; deviceIndex++)
                await stopTasks[deviceIndex];

            this.IsAcquiring = false;
        }

        /// <summary>
        /// Set true only at the end of a completed start and false by stop; the protected setter
        /// lets subclasses change it.
        /// </summary>
        public bool IsAcquiring { get; protected set; }

        public async Task ReadDataAsync()
        {
            await this.ReadDataAsync(CancellationToken.None).ConfigureAwait(false);
        }
        public async Task ReadDataAsync(CancellationToken cancellationToken)
        {
            // Check state
            cancellationToken.ThrowIfCancellationRequested();
            if (!this.IsAcquiring)
                throw new InvalidOperationException("Invalid state.");
            // Devices is a public mutable list; this catches a count change after start, which
            // would misalign the per-device arrays.
            if (_DeviceNextRead.Length != this.Devices.Count)
                throw new IndexOutOfRangeException("Number of devices changed since start.");


            // Read 
            //    devices with sample rates < average will not read every - so we try to read from
            //    them all - perform the requested number of reads - then increment the average
            List<Exception> exceptions = null;
            Task[] readTasks = new Task[this.Devices.Count];
            for (int deviceIndex = 0; deviceIndex < this.Devices.Count; deviceIndex++)
            {
                // Example: device A at 1000 Hz (period 0.001) and B at 250 Hz (0.004) give a clock
                // step of 0.001; call 1 at clock 0 reads both, calls 2 to 4 read only A, and call
                // 5 at clock 0.004 reads both again, so B is read every fourth call. A device
                // whose next-read time is negative is skipped.
                if (_DeviceNextRead[deviceIndex] >= 0 && _DeviceNextRead[deviceIndex] <= _CurrentRead)
                {
                    readTasks[deviceIndex] = ((IStreamingAcquisition)this.Devices[deviceIndex]).ReadDataAsync(cancellationToken);
                    _DeviceNextRead[deviceIndex] += (double)_DeviceMaxSampleRate[deviceIndex];
                }
                else
                    readTasks[deviceIndex] = null;
            }
            // The clock advances on every call, even when no device was due.
            _CurrentRead += (double)_MaxSampleRate;
            if (_CurrentRead < 0.0)
            {
                _CurrentRead *= -1.0;
                for (int deviceIndex = 0; deviceIndex < this.Devices.Count; deviceIndex++)
                    if (_DeviceNextRead[deviceIndex] < 0.0)
                        _DeviceNextRead[deviceIndex] *= -1.0;
            }

            // Await read tasks
            for (int deviceIndex = 0; deviceIndex < this.Devices.Count; deviceIndex++)
            {
                // Every started task is awaited even after one fails, so all reads finish before
                // the collected errors are thrown together.
                try
                {
                    if (readTasks[deviceIndex] != null)
                        await readTasks[deviceIndex].ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    if (exceptions == null)
                        exceptions = new List<Exception>();
                    exceptions.Add(e);

                    //  Force re-sync if encountered
                    if (!_ForceResync && e is Pribero.Exceptions.SynchronizationException)
                        _ForceResync = true;
                }
            }


            // Error if exceptions occured
            if (exceptions != null)
                throw new AggregateException(exceptions);
        }

        /// <summary>
        /// Guards the casts to Device used by InitializeAsync and AcquisitionStartAsync; the first
        /// element that is not a Device throws NotSupportedException.
        /// </summary>
        protected void ValidateDevicesType()
        {
            for (int deviceIndex = 0; deviceIndex < this.Devices.Count; deviceIndex++)
                if (!(this.Devices[deviceIndex] is Device))
                    throw new NotSupportedException("Unsupported device type.");
        }
    }
}
