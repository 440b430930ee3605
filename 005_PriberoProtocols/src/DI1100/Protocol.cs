using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Pribero;
using Pribero.Collections;
using Pribero.Devices;
using Pribero.Protocols.Enums;

namespace Pribero.Protocols.DI1100
{
    /// <summary>
    /// Implements the binary communications protocol for the PRIBERO Instruments DI-110x family of devices.
    /// </summary>
    /// <remarks>
    /// For information about the DI-1100 protocol, consult the DI-1100 Protocol guide available
    /// from the PRIBERO Instruments Product Downloads page.
    /// </remarks>
    public class Protocol : IDisposable
    {
        /// <summary>
        /// Gets the valid range of packet sizes for use.
        /// </summary>
        public static IReadOnlyRange<int> PacketSizeRange { get; protected set; }

        /// <summary>
        /// Gets the valid range of aggregate scan rates for use.
        /// </summary>
        public static IReadOnlyRange<int> ScanRateRange { get; protected set; }

        /// <summary>
        /// Mutable per-instance range whose Minimum follows the scan-list length. It is exposed
        /// read-only through CurrentScanRateRange.
        /// </summary>
        private Range<int> _ScanRateRange;

        /// <summary>
        /// Gets the range of valid scan rates currently in effect.
        /// </summary>
        /// <remarks>
        /// This limits the minimum aggregate scan rate which depends upon the current number of
        /// analog channels configured on the device for scanning.
        /// </remarks>
        /// <seealso cref="ScanListAppendChannel(int)"/>
        public IReadOnlyRange<int> CurrentScanRateRange { get { return _ScanRateRange; } }

        /// <summary>
        /// Gets the valid range of analog channels for use with the device.
        /// </summary>
        public static IReadOnlyRange<int> AnalogChannelsRange { get; protected set; }

        /// <summary>
        /// Gets the valid range of digital channels for use with the device.
        /// </summary>
        public static IReadOnlyRange<int> DigitalChannelsRange { get; protected set; }

        /// <summary>
        /// Gets or sets the device's base clock frequency.
        /// </summary>
        /// <seealso cref="SetScanRateAsync(int)"/>
        /// <seealso cref="SetScanRateAsync(int, CancellationToken)"/>
        public static double BaseClock { get; protected set; }

        /// <summary>
        /// Gets a list object for retaining channel acquisition order in the internal ADC.
        /// </summary>
        protected List<int> mScanList;
        /// <summary>
        /// Gets or sets a buffer object for internal data management.
        /// </summary>
        protected byte[] mBuffer;
        /// <summary>
        /// Gets or sets an internal buffer object to mark the position in the
        /// <see cref="mBuffer"/> currently at the head.
        /// </summary>
        protected int mBufferHead;
        /// <summary>
        /// Gets or sets an internal buffer object to mark the position in the
        /// <see cref="mBuffer"/> currently at the tail.
        /// </summary>
        protected int mBufferTail;
        /// <summary>
        /// Gets or sets a variable for the device's packet transfer sizes in bytes.
        /// </summary>
        protected int mPacketSize;
        /// <summary>
        /// Gets or sets a counter for the current number of bytes per scan.
        /// </summary>
        protected int mScanByteSize;
        /// <summary>
        /// Gets or sets a variable for the device's effective aggregate scan rate.
        /// </summary>
        protected int mScanRate;

        /// <summary>
        /// Initializes the <see cref="Protocol"/> class.
        /// </summary>
        static Protocol()
        {
            // 6.0E7 is 60,000,000, a 60 MHz clock.
            BaseClock = 6.0E7;
            // SetPacketSizeAsync accepts only the eight powers of two from 16 to 2048.
            PacketSizeRange = new ReadOnlyRange<int>(16, 2048);
            // 0xffff is 65535, the largest aggregate rate SetScanRateAsync accepts.
            ScanRateRange = new ReadOnlyRange<int>(1500, 0xffff);
            // Channel numbers passed to ScanListAppendChannel are checked against this range.
            AnalogChannelsRange = new ReadOnlyRange<int>(0, 3);
            DigitalChannelsRange = new ReadOnlyRange<int>(0, 1);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Protocol"/> class.
        /// </summary>
        public Protocol()
        {
            // Starts at the single-channel limits. ScanListReset and ScanListAppendChannel change
            // only its Minimum.
            _ScanRateRange = new Range<int>(1500, 0xffff);
            // A capacity of four matches the largest case handled in ScanListAppendChannel.
            mScanList = new List<int>(4);
            // Twice the largest packet, which leaves room for a full packet appended behind a
            // leftover partial scan in ReadDataAsync.
            mBuffer = new byte[PacketSizeRange.Maximum * 2];
            mBufferHead = mBufferTail = 0;
            // Assumes the largest packet size until told otherwise.
            mPacketSize = PacketSizeRange.Maximum;
            // Two bytes per scan match the single default channel set up below.
            mScanByteSize = 2;

            // Leaves the scan list as just channel 0 with a minimum scan rate of 1500. This runs
            // before any acquisition, so the IsAcquiring checks pass.
            ScanListReset();
            ScanListAppendChannel(0);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Protocol"/> class using the specified data stream.
        /// </summary>
        /// <param name="connection">
        /// An instance of the <see cref="IStreamableConnection"/> interface defining the streaming transport
        /// used by the DI-1100 protocol.
        /// </param>
        public Protocol(IStreamableConnection connection) : this()
        {
            // A null connection throws ArgumentNullException. The parameterless constructor leaves
            // Connection null, and every device call then throws MemberAccessException.
            Connection = connection ?? throw new ArgumentNullException("connection");
            // Both timeouts are 8000 ms. SendCommandWithReply lowers the read timeout to 100 ms
            // for its own exchange and then restores it.
            connection.ReadTimeout = connection.WriteTimeout = 8000;
            connection.FlushAsync();
        }

        /// <summary>
        /// Gets or sets the underlying stream delegate.
        /// </summary>
        public IStreamableConnection Connection { get; set; }

        #region Query Device

        /// <summary>
        /// Queries basic device information as a human-readable manufacturer string.
        /// </summary>
        /// <returns>A human-readable string providing device information.</returns>
        /// <exception cref="MemberAccessException"><see cref="Connection"/> is null.</exception>
        /// <exception cref="InvalidOperationException">Device not ready.</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        /// <seealso cref="QueryDeviceNameAsync()"/>
        /// <seealso cref="QueryFirmwareRevisionAsync()"/>
        /// <seealso cref="QuerySerialAsync()"/>
        public async Task<string> QueryDeviceManufacturerAsync()
        {
            return await QueryDeviceManufacturerAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Queries basic device information as a human-readable manufacturer string with the
        /// ability to cancel while waiting for a response from the device.
        /// </summary>
        /// <param name="cancellationToken">
        /// A <see cref="CancellationToken"/> object to signal the request to cancel the operation.
        /// </param>
        /// <returns>A human-readable string providing device information.</returns>
        /// <exception cref="MemberAccessException"><see cref="Connection"/> is null.</exception>
        /// <exception cref="InvalidOperationException">Device not ready.</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <exception cref="OperationCanceledException">Operation canceled via
        /// <paramref name="cancellationToken"/>.</exception>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        /// <remarks>
        /// This async variation allows responsive applications to handle situations when devices fail to
        /// respond in a timely fashion. The property will be updated only if a response is received.
        /// </remarks>
        /// <seealso cref="QueryDeviceNameAsync(CancellationToken)"/>
        /// <seealso cref="QueryFirmwareRevisionAsync(CancellationToken)"/>
        /// <seealso cref="QuerySerialAsync(CancellationToken)"/>
        public async Task<string> QueryDeviceManufacturerAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Connection == null) throw new MemberAccessException("Missing Connection.");
            // The same state is checked again inside SendCommandWithReply.
            if (IsAcquiring) throw new InvalidOperationException("Invalid device state.");

            var reply = await SendCommandWithReply("info 0", cancellationToken).ConfigureAwait(false);
            // Null means the device echoed the command with nothing after it.
            if (reply == null) throw new InvalidDataException();

            return reply;
        }

        /// <summary>
        /// Queries basic device information as a human-readable product model string.
        /// </summary>
        /// <returns>A human-readable string providing device information.</returns>
        /// <exception cref="MemberAccessException"><see cref="Connection"/> is null.</exception>
        /// <exception cref="InvalidOperationException">Device not ready.</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        /// <seealso cref="QueryDeviceManufacturerAsync()"/>
        /// <seealso cref="QueryFirmwareRevisionAsync()"/>
        /// <seealso cref="QuerySerialAsync()"/>
        public async Task<string> QueryDeviceNameAsync()
        {
            return await QueryDeviceNameAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Queries basic device information as a human-readable product model string with the
        /// ability to cancel while waiting for a response from the device.
        /// </summary>
        /// <param name="cancellationToken">
        /// A <see cref="CancellationToken"/> object to signal the request to cancel the operation.
        /// </param>
        /// <returns>A human-readable string providing device information.</returns>
        /// <exception cref="MemberAccessException"><see cref="Connection"/> is null.</exception>
        /// <exception cref="InvalidOperationException">Device not ready.</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <exception cref="OperationCanceledException">Operation canceled via
        /// <paramref name="cancellationToken"/>.</exception>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        /// <remarks>
        /// This async variation allows responsive applications to handle situations when devices fail to
        /// respond in a timely fashion. The property will be updated only if a response is received.
        /// </remarks>
        /// <seealso cref="QueryDeviceManufacturerAsync(CancellationToken)"/>
        /// <seealso cref="QueryFirmwareRevisionAsync(CancellationToken)"/>
        /// <seealso cref="QuerySerialAsync(CancellationToken)"/>
        public async Task<string> QueryDeviceNameAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Connection == null) throw new MemberAccessException("Missing Connection.");
            if (IsAcquiring) throw new InvalidOperationException("Invalid device state.");

            var reply = await SendCommandWithReply("info 1", cancellationToken).ConfigureAwait(false);
            if (reply == null) throw new InvalidDataException();

            return reply;
        }

        /// <summary>
        /// Queries the device firmware revision.
        /// </summary>
        /// <returns>The 16-bit revision number.</returns>
        /// <exception cref="MemberAccessException"><see cref="Connection"/> is null.</exception>
        /// <exception cref="InvalidOperationException">Device not ready.</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        /// <seealso cref="QueryDeviceManufacturerAsync()"/>
        /// <seealso cref="QueryDeviceNameAsync()"/>
        /// <seealso cref="QuerySerialAsync()"/>
        public async Task<int> QueryFirmwareRevisionAsync()
        {
            return await QueryFirmwareRevisionAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Queries the device firmware revision with the ability to cancel while waiting
        /// for a response from the device.
        /// </summary>
        /// <param name="cancellationToken">
        /// A <see cref="CancellationToken"/> object to signal the request to cancel the operation.
        /// </param>
        /// <returns>The 16-bit revision number.</returns>
        /// <exception cref="MemberAccessException"><see cref="Connection"/> is null.</exception>
        /// <exception cref="InvalidOperationException">Device not ready.</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <exception cref="OperationCanceledException">Operation canceled via
        /// <paramref name="cancellationToken"/>.</exception>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        /// <remarks>
        /// This async variation allows responsive applications to handle situations when devices fail to
        /// respond in a timely fashion. The property will be updated only if a response is received.
        /// </remarks>
        /// <seealso cref="QueryDeviceManufacturerAsync(CancellationToken)"/>
        /// <seealso cref="QueryDeviceNameAsync(CancellationToken)"/>
        /// <seealso cref="QuerySerialAsync(CancellationToken)"/>
        public async Task<int> QueryFirmwareRevisionAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Connection == null) throw new MemberAccessException("Missing Connection.");
            if (IsAcquiring) throw new InvalidOperationException("Invalid device state.");

            var reply = await SendCommandWithReply("info 2", cancellationToken).ConfigureAwait(false);
            if (reply == null) throw new InvalidDataException();

            // The reply is parsed as hexadecimal without a 0x prefix, so "1A" gives 26. A reply
            // that is not hex throws FormatException.
            return int.Parse(reply, NumberStyles.HexNumber);
        }

        /// <summary>
        /// Queries the device serial number.
        /// </summary>
        /// <returns>A 16-character string containing the device serial number uniquely assigned to the device.</returns>
        /// <exception cref="MemberAccessException"><see cref="Connection"/> is null.</exception>
        /// <exception cref="InvalidOperationException">Device not ready.</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        /// <seealso cref="QueryDeviceManufacturerAsync()"/>
        /// <seealso cref="QueryDeviceNameAsync()"/>
        /// <seealso cref="QueryFirmwareRevisionAsync()"/>
        public async Task<string> QuerySerialAsync()
        {
            return await QuerySerialAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Queries the device serial number with the ability to cancel while waiting for a response
        /// from the device.
        /// </summary>
        /// <param name="cancellationToken">
        /// A <see cref="CancellationToken"/> object to signal the request to cancel the operation.
        /// </param>
        /// <returns>A 16-character string containing the device serial number uniquely assigned to the device.</returns>
        /// <exception cref="MemberAccessException"><see cref="Connection"/> is null.</exception>
        /// <exception cref="InvalidOperationException">Device not ready.</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <exception cref="OperationCanceledException">Operation canceled via
        /// <paramref name="cancellationToken"/>.</exception>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        /// <remarks>
        /// This async variation allows responsive applications to handle situations when devices fail to
        /// respond in a timely fashion. The property will be updated only if a response is received.
        /// </remarks>
        /// <seealso cref="QueryDeviceManufacturerAsync(CancellationToken)"/>
        /// <seealso cref="QueryDeviceNameAsync(CancellationToken)"/>
        /// <seealso cref="QueryFirmwareRevisionAsync(CancellationToken)"/>
        public async Task<string> QuerySerialAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Connection == null) throw new MemberAccessException("Missing Connection.");
            if (IsAcquiring) throw new InvalidOperationException("Invalid device state.");

            var reply = await SendCommandWithReply("info 6", cancellationToken).ConfigureAwait(false);
            if (reply == null) throw new InvalidDataException();

            return reply;
        }

        #endregion

        #region Packet Size

        /// <summary>
        /// Sets the device’s packet transfer size as a number of bytes.
        /// </summary>
        /// <param name="size">
        /// An integer specifying the array size of data communication packets.
        /// </param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="size"/> is outside of the range of
        /// <see cref="PacketSizeRange"/>.</exception>
        /// <exception cref="MemberAccessException"><see cref="Protocol.Connection"/> is null.</exception>
        /// <exception cref="InvalidOperationException">Unable to enumerate the device or confirm the desired
        /// packet size. (Make sure the device is properly connected and powered on before retrying.)</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        /// <remarks>
        /// This method controls the size of the communication packets used when transferring
        /// bulk data blocks between the device and the PC.
        /// </remarks>
        /// <seealso cref="PacketSizeRange"/>
        public async Task SetPacketSizeAsync(int size)
        {
            await SetPacketSizeAsync(size, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets the device’s packet transfer size as a number of bytes with the ability to cancel while
        /// waiting for a response from the device.
        /// </summary>
        /// <param name="size">
        /// An integer specifying the array size of data communication packets.
        /// </param>
        /// <param name="cancellationToken">
        /// A <see cref="CancellationToken"/> object to signal the request to cancel the operation.
        /// </param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="size"/> is outside of the range of
        /// <see cref="PacketSizeRange"/>.</exception>
        /// <exception cref="OperationCanceledException">Operation canceled via
        /// <paramref name="cancellationToken"/>.</exception>
        /// <exception cref="MemberAccessException"><see cref="Protocol.Connection"/> is null.</exception>
        /// <exception cref="InvalidOperationException">Device not ready.</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        /// <remarks>
        /// This async variation allows responsive applications to handle situations when devices fail to
        /// respond in a timely fashion.
        /// </remarks>
        /// <seealso cref="PacketSizeRange"/>
        public async Task SetPacketSizeAsync(int size, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string cmd = "ps ";
            // The code is log2(size) - 4. 16 (2^4) maps to 0, 256 (2^8) to 4, and 2048 (2^11) to
            // 7.
            switch (size)
            {
                case 16: cmd += "0"; break;
                case 32: cmd += "1"; break;
                case 64: cmd += "2"; break;
                case 128: cmd += "3"; break;
                case 256: cmd += "4"; break;
                case 512: cmd += "5"; break;
                case 1024: cmd += "6"; break;
                case 2048: cmd += "7"; break;
                // Sizes inside PacketSizeRange that are not a power of two, such as 100, are
                // rejected here as well.
                default: throw new ArgumentOutOfRangeException("size");
            }

            // The argument is validated before the connection and state, so a bad size throws
            // ArgumentOutOfRangeException even with no connection.
            if (Connection == null) throw new MemberAccessException("Missing Connection.");
            if (IsAcquiring) throw new InvalidOperationException("Invalid device state.");

            // The reply text is not inspected; only the echo check in SendCommandWithReply
            // applies.
            await SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            mPacketSize = size;
        }

        #endregion

        #region Data Acquisition

        /// <summary>
        /// Gets a value indicating whether the internal ADC state is acquiring.
        /// </summary>
        public bool IsAcquiring { get; protected set; }

        /// <summary>
        /// Starts the collection, or acquisition, of data from the internal ADC.
        /// </summary>
        /// <param name="mode">
        /// A value controlling the operation mode for starting the ADC.
        /// </param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="mode"/> specifies an invalid start
        /// mode.</exception>
        /// <exception cref="MemberAccessException"><see cref="Protocol.Connection"/> is null.</exception>
        /// <exception cref="InvalidOperationException">Device not ready.</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        public async Task AcquisitionStartAsync(AcquisitionStartMode1 mode)
        {
            await AcquisitionStartAsync(mode, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Starts the collection, or acquisition, of data from the internal ADC with the ability to cancel
        /// while waiting for a response from the device.
        /// </summary>
        /// <param name="mode">
        /// A value controlling the operation mode for starting data acquisition from the ADC.
        /// </param>
        /// <param name="cancellationToken">
        /// A <see cref="CancellationToken"/> object to signal the request to cancel the operation.
        /// </param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="mode"/> specifies an invalid start
        /// mode.</exception>
        /// <exception cref="OperationCanceledException">Operation canceled via
        /// <paramref name="cancellationToken"/>.</exception>
        /// <exception cref="MemberAccessException"><see cref="Protocol.Connection"/> is null.</exception>
        /// <exception cref="InvalidOperationException">Device not ready.</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        /// <remarks>
        /// This async variation allows responsive applications to handle situations when devices fail to
        /// respond in a timely fashion. The property will be updated only if a response is received.
        /// </remarks>
        public async Task AcquisitionStartAsync(AcquisitionStartMode1 mode, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Connection == null) throw new MemberAccessException("Missing Connection.");
            if (IsAcquiring) throw new InvalidOperationException("Invalid device state.");

            string cmd = "start ";
            byte[] cmdbyt = null;

            // We could be performing SW Sync and Get without being in acquisition so put a little sanity here.
            mBufferHead = mBufferTail = 0;

            // The mode is validated after the buffer positions are cleared, so even an invalid
            // mode discards any buffered data.
            switch (mode)
            {
                case AcquisitionStartMode1.Normal: cmd += "0"; break;
                case AcquisitionStartMode1.Reserved: cmd += "1"; break;
                default: throw new ArgumentOutOfRangeException("mode");
            }

            // Written directly rather than through SendCommandWithReply, which refuses to run once
            // acquiring. No echo is read here, so the next bytes consumed come from ReadDataAsync.
            cmdbyt = Encoding.UTF8.GetBytes(cmd + "\r");
            await Connection.WriteAsync(cmdbyt, 0, cmdbyt.Length, cancellationToken).ConfigureAwait(false);
            // Set only after the write completes, so a failed or canceled write leaves the state
            // unchanged. From here on, the info queries and the packet-size, scan-list and
            // scan-rate calls throw until AcquisitionStopAsync.
            IsAcquiring = true;
        }

        /// <summary>
        /// Stops the collection, or acquisition, of data from the internal ADC.
        /// </summary>
        /// <exception cref="MemberAccessException"><see cref="Protocol.Connection"/> is null.</exception>
        /// <exception cref="InvalidOperationException">Device not ready.</exception>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        public async Task AcquisitionStopAsync()
        {
            await AcquisitionStopAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Stops the collection, or acquisition, of data from the device with the ability to cancel while
        /// waiting for a response from the device.
        /// </summary>
        /// <param name="cancellationToken">
        /// A <see cref="CancellationToken"/> object to signal the request to cancel the operation.
        /// </param>
        /// <exception cref="MemberAccessException"><see cref="Protocol.Connection"/> is null.</exception>
        /// <exception cref="OperationCanceledException">Operation canceled via
        /// <paramref name="cancellationToken"/>.</exception>
        /// <exception cref="InvalidOperationException">Device not ready.</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        /// <remarks>
        /// This async variation allows responsive applications to handle situations when devices fail to
        /// respond in a timely fashion. The property will be updated only if a response is received.
        /// </remarks>
        public async Task AcquisitionStopAsync(CancellationToken cancellationToken)
        {
            // Some may be wondering why the acquisition state is not consulted. This is due to the fact that
            // not all devices properly enter and exit an acquisition state from the PC's perspective. For
            // instance, the master module when in a sync+get configuration will be free-running and it is not
            // abnormal for there to be inconsistency between the host application or device state and its
            // actual internal behavior.

            cancellationToken.ThrowIfCancellationRequested();
            if (Connection == null) throw new MemberAccessException("Missing Connection.");

            string cmd = "stop\r";
            var cmdbyt = Encoding.UTF8.GetBytes(cmd);
            await Connection.WriteAsync(cmdbyt, 0, cmdbyt.Length, cancellationToken).ConfigureAwait(false);
            // The receive buffer is reused as scratch space for draining, so its positions are
            // reset first.
            mBufferTail = mBufferHead = 0;

            // Since we don't know if there's a backlog of data packets, we'll want to lower the ReadTimeout
            // so that the pipe-flushing doesn't take too long. However, it should not be so short that it might
            // cause us to miss late-arriving data packets before we're done here. Let's use a comfortable middle.
            int oldReadTO = Connection.ReadTimeout;
            // Counts consecutive reads that return no bytes; five in a row end the drain.
            int emptyReads = 0;
            Connection.ReadTimeout = 8000;

            do
            {
                try
                {
                    // Each read overwrites the buffer from offset 0 and takes at most mPacketSize
                    // bytes, so mBufferHead holds the size of this read only.
                    mBufferHead = await Connection.ReadAsync(mBuffer, 0, mPacketSize, cancellationToken).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    // This is the ongoing fear, that PRIBERO's device doesn't have proper acquisition start and
                    // stop conventions integrated and as we're reading it keeps responding. If we actually time
                    // out, we're done!
                    break;
                }
                // One empty read does not end the loop by itself; it takes five in a row.
                if (mBufferHead == 0)
                {
                    ++emptyReads;
                    continue;
                }
                // Any data restarts the count, so draining continues for as long as the device
                // keeps sending.
                emptyReads = 0;

                // Scan for stopped-string-termination
                for (int i=mBufferHead-1; i >= mBufferTail + 4; --i)
                {
                    // The loop bound keeps i - 4 at or above mBufferTail, which is 0 here, so the
                    // five-byte match never indexes before the buffer. Matching runs backwards
                    // from the newest byte.
                    if ((mBuffer[i] != 0)
                        && (mBuffer[i-4] == (byte)'s')
                        && (mBuffer[i-3] == (byte)'t')
                        && (mBuffer[i-2] == (byte)'o')
                        && (mBuffer[i-1] == (byte)'p')
                        && (mBuffer[i-0] == (byte)'\r')
                       )
                    {
                        // Set to discard data
                        mBufferHead = 0;
                        // Expire to be done
                        emptyReads = 5;
                        // With mBufferHead at 0 and emptyReads at 5, the loop condition is false
                        // and the drain ends.
                        break;
                    }
                }
            } while ((mBufferHead > 0) || (emptyReads < 5));
            // Puts back the timeout that was in effect before the drain.
            Connection.ReadTimeout = oldReadTO;

            // Reset our state
            mBufferTail = mBufferHead = 0;
            // Cleared only after the drain finishes. A read timeout leaves the loop through the
            // catch and still reaches this line.
            IsAcquiring = false;
        }

        #endregion

        #region Scan List

        /// <summary>
        /// Resets the current scan list to its initial value.
        /// </summary>
        /// <exception cref="InvalidOperationException">Attempt to reset while acquisition is in-progress.</exception>
        /// <seealso cref="ScanListAppendChannel(int)"/>
        /// <seealso cref="SendScanListAsync()"/>
        /// <seealso cref="SendScanListAsync(CancellationToken)"/>
        /// <seealso cref="SetScanRateAsync(int)"/>
        /// <seealso cref="SetScanRateAsync(int, CancellationToken)"/>
        public void ScanListReset()
        {
            // Throws while acquiring. Otherwise the list is always left empty, and
            // SendScanListAsync turns an empty list into channel 0.
            if (IsAcquiring) throw new InvalidOperationException("Invalid device state.");

            mScanList.Clear();
            // Same minimum as a single channel.
            _ScanRateRange.Minimum = 1500;
        }

        /// <summary>
        /// Appends a channel number to the current scan list.
        /// </summary>
        /// <param name="channelNumber">
        /// The index of a valid analog channel to be added to the list.
        /// </param>
        /// <exception cref="InvalidOperationException">Attempt to reset while acquisition is in-progress.</exception>
        /// <exception cref="ArgumentOutOfRangeException">
        /// <paramref name="channelNumber"/> was outside the bounds of
        /// <see cref="AnalogChannelsRange"/>.
        /// </exception>
        /// <remarks>
        /// Following <see cref="ScanListReset()"/>, which clears the default channel entry that is initially
        /// stored, the first call to this method sets the scan list and subsequent calls will append
        /// additional channel entries until a maximum size is reached.
        /// </remarks>
        /// <seealso cref="mScanList"/>
        /// <seealso cref="SendScanListAsync()"/>
        /// <seealso cref="SendScanListAsync(CancellationToken)"/>
        /// <seealso cref="SetScanRateAsync(int)"/>
        /// <seealso cref="SetScanRateAsync(int, CancellationToken)"/>
        /// <seealso cref="CurrentScanRateRange"/>
        public void ScanListAppendChannel(int channelNumber)
        {
            // The range is checked before the state, so an invalid channel reports
            // ArgumentOutOfRangeException even during acquisition.
            if (!AnalogChannelsRange.ContainsValue(channelNumber)) throw new ArgumentOutOfRangeException("channelNumber");
            if (IsAcquiring) throw new InvalidOperationException("Invalid device state.");

            // Make sure we don't have any duplicates
            for (int i=0; i < mScanList.Count; ++i)
            {
                // Only the low four bits of stored entries are compared. A duplicate is rejected
                // before the add, so the list is unchanged on failure.
                if ((mScanList[i] & 0xf) == channelNumber) throw new InvalidOperationException("Duplicate channels.");
            }
            mScanList.Add(channelNumber);
            // The minimum aggregate rate is 1000 plus 500 per channel: 1 channel gives 1500, 2
            // give 2000, 3 give 2500 and 4 give 3000.
            switch (mScanList.Count)
            {
                case 4:
                    _ScanRateRange.Minimum = 3000;
                    break;
                case 3:
                    _ScanRateRange.Minimum = 2500;
                    break;
                case 2:
                    _ScanRateRange.Minimum = 2000;
                    break;
                case 1: default:
                    _ScanRateRange.Minimum = 1500;
                    break;
            }
        }

        /// <summary>
        /// Sends the current scan list of channels for scanning in the device's internal ADC.
        /// </summary>
        /// <exception cref="MemberAccessException"><see cref="Connection"/> is null.</exception>
        /// <exception cref="InvalidOperationException">Attempt to set the scan list while acquisition is in-progress.</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <remarks>
        /// If the scan list has not been set through the <see cref="mScanList"/> property, then this method
        /// sends one channel for scanning, which is channel 0.
        /// </remarks>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        public async Task SendScanListAsync()
        {
            await SendScanListAsync(CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the current scan list of channels for scanning in the device's internal ADC with the ability to
        /// cancel while waiting for a response from the device.
        /// </summary>
        /// <param name="cancellationToken">
        /// A <see cref="CancellationToken"/> object to signal the request to cancel the operation.
        /// </param>
        /// <exception cref="MemberAccessException"><see cref="Connection"/> is null.</exception>
        /// <exception cref="OperationCanceledException">Operation canceled via
        /// <paramref name="cancellationToken"/>.</exception>
        /// <exception cref="InvalidOperationException">Attempt to set the scan list while acquisition is in-progress.</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <remarks>
        /// This async variation allows responsive applications to handle situations when devices fail to
        /// respond in a timely fashion. The property will be updated only if a response is received.
        /// </remarks>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        public async Task SendScanListAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (Connection == null) throw new MemberAccessException("Missing Connection.");
            if (IsAcquiring) throw new InvalidOperationException("Invalid device state.");

            // The added channel 0 stays in mScanList, so ReadDataAsync counts it as well.
            if (mScanList.Count == 0)
            {
                // Add channel 0 because we don't want to start a list with no scanning channels
                mScanList.Add(0);
            }

            string cmd = null;
            for (int i=0; i < mScanList.Count; ++i)
            {
                // One round trip per entry, in the form "slist <position> <channel>". The list [2,
                // 0] sends "slist 0 2" and then "slist 1 0". An exception partway through leaves
                // the earlier entries already sent.
                cmd = "slist " + i.ToString() + " " + mScanList[i];
                await SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            }
            // We store this as a counter, rather than looking-up the value each time we need it in ReadDataAsync.
            mScanByteSize = mScanList.Count * 2;
        }

        #endregion

        #region Scan Rate

        /// <summary>
        /// Sets the aggregate scan rate for all channels of the internal ADC.
        /// </summary>
        /// <param name="rate">An integer specifying the aggregate scan rate to be applied to all channels in a
        /// hardware-controlled fashion.</param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="rate"/> is not within the valid range
        /// of the current scan list.</exception>
        /// <exception cref="MemberAccessException"><see cref="Protocol.Connection"/> is null.</exception>
        /// <exception cref="InvalidOperationException">Device not ready.</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        /// <seealso cref="BaseClock"/>
        /// <seealso cref="CurrentScanRateRange"/>
        /// <seealso cref="ScanRateRange"/>
        /// <seealso cref="SendScanListAsync()"/>
        /// <seealso cref="SendScanListAsync(CancellationToken)"/>
        /// <seealso cref="SetScanRateAsync(int, CancellationToken)"/>
        public async Task SetScanRateAsync(int rate)
        {
            await SetScanRateAsync(rate, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets the aggregate scan rate for all channels of the internal ADC with the ability to cancel while waiting
        /// for a response from the device.
        /// </summary>
        /// <param name="rate">An integer specifying the aggregate scan rate to be applied to all channels in a
        /// hardware-controlled fashion.</param>
        /// <param name="cancellationToken">
        /// A <see cref="CancellationToken"/> object to signal the request to cancel the operation.
        /// </param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="rate"/> is not within the valid range
        /// of the current scan list.</exception>
        /// <exception cref="MemberAccessException"><see cref="Protocol.Connection"/> is null.</exception>
        /// <exception cref="OperationCanceledException">Operation canceled via
        /// <paramref name="cancellationToken"/>.</exception>
        /// <exception cref="InvalidOperationException">Device is not ready.</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <remarks>
        /// This async variation allows responsive applications to handle situations when devices fail to
        /// respond in a timely fashion. The property will be updated only if a response is received.
        /// </remarks>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        /// <seealso cref="BaseClock"/>
        /// <seealso cref="CurrentScanRateRange"/>
        /// <seealso cref="ScanRateRange"/>
        /// <seealso cref="SendScanListAsync()"/>
        /// <seealso cref="SendScanListAsync(CancellationToken)"/>
        /// <seealso cref="SetScanRateAsync(int)"/>
        public async Task SetScanRateAsync(int rate, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // rate must lie within CurrentScanRateRange, whose minimum follows the scan-list
            // length. It is checked before the connection and state.
            if (!CurrentScanRateRange.ContainsValue(rate)) throw new ArgumentOutOfRangeException("rate");

            if (Connection == null) throw new MemberAccessException("Missing Connection.");
            if (IsAcquiring) throw new InvalidOperationException("Invalid device state.");

            // Sent as a decimal number, for example "srate 8191".
            string cmd = "srate " + rate.ToString();
            await SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            // Stored only after the round trip returns without throwing.
            mScanRate = rate;
        }

        #endregion

        #region LED Color

        /// <summary>
        /// Sets the color of the device’s LED to one of eight possible colors.
        /// </summary>
        /// <param name="color">
        /// A value from the <see cref="LedColor1"/> specifying the color of the device's LED indicator.
        /// </param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="color"/> specifies an invalid color.</exception>
        /// <exception cref="MemberAccessException"><see cref="Protocol.Connection"/> is null.</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        /// <remarks>
        /// This method is one of the few available when the device is actively acquiring data.
        /// </remarks>
        public async Task SetLedColorAsync(LedColor1 color)
        {
            await SetLedColorAsync(color, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets the color of the device’s LED to one of eight possible colors with the ability to cancel while
        /// waiting for a response from the device.
        /// </summary>
        /// <param name="cancellationToken">
        /// A <see cref="CancellationToken"/> object to signal the request to cancel the operation.
        /// </param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        /// <param name="color">
        /// A value from the <see cref="LedColor1"/> specifying the color of the device's LED indicator.
        /// </param>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="color"/> specifies an invalid color.</exception>
        /// <exception cref="MemberAccessException"><see cref="Protocol.Connection"/> is null.</exception>
        /// <exception cref="OperationCanceledException">Operation canceled via
        /// <paramref name="cancellationToken"/>.</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        /// <remarks>
        /// This method is one of the few available when the device is actively acquiring data.
        /// </remarks>
        public async Task SetLedColorAsync(LedColor1 color, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            string cmd = "led ";
            // Each code equals the enum's numeric value, from Black 0 through White 7.
            switch (color)
            {
                case LedColor1.Black: cmd += "0"; break;
                case LedColor1.Blue: cmd += "1"; break;
                case LedColor1.Green: cmd += "2"; break;
                case LedColor1.Cyan: cmd += "3"; break;
                case LedColor1.Red: cmd += "4"; break;
                case LedColor1.Magenta: cmd += "5"; break;
                case LedColor1.Yellow: cmd += "6"; break;
                case LedColor1.White: cmd += "7"; break;
                default: throw new ArgumentOutOfRangeException("color");
            }

            if (Connection == null) throw new MemberAccessException("Missing Connection.");

            // SendCommandWithReply refuses to run while acquiring, so here the command is written
            // without reading an echo. Nothing in this path confirms the device accepted it.
            if (IsAcquiring)
            {
                var cmdbyt = Encoding.UTF8.GetBytes(cmd + "\r");
                await Connection.WriteAsync(cmdbyt, 0, cmdbyt.Length, cancellationToken).ConfigureAwait(false);
                return;
            }
            else
            {
                await SendCommandWithReply(cmd, cancellationToken).ConfigureAwait(false);
            }
        }

        #endregion

        #region Acquisition

        /// <summary>
        /// Reads data values from the device during acquisition.
        /// </summary>
        /// <param name="buffer">[in, out] The buffer to write data values into.</param>
        /// <param name="offset">The offset within <paramref name="buffer"/> to start filling data values.</param>
        /// <param name="count">Specifies the number of data values to fill in <paramref name="buffer"/> with.</param>
        /// <returns>
        /// The number of data values actually filled out in <paramref name="buffer"/>, may be smaller than
        /// <paramref name="count"/>.
        /// </returns>
        /// <exception cref="ArgumentNullException"><paramref name="buffer"/> is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="offset"/> is negative or
        /// <paramref name="count"/> is less than the one.</exception>
        /// <exception cref="ArgumentException"><paramref name="buffer"/> too small in size for the number of
        /// requested values.</exception>
        /// <exception cref="MemberAccessException"><see cref="Protocol.Connection"/> is null.</exception>
        /// <exception cref="InvalidOperationException"><see cref="Protocol.Connection"/> could not be used to receive data.</exception>
        /// <exception cref="InvalidDataException">Communication error, usually the result of misunderstanding by either end.</exception>
        /// <example>
        /// This example establishes a port connection to a DI-110x device and demonstrates opening a data stream
        /// and reading the data with the protocol class.
        /// <code>
        /// using System;
        /// using System.IO.Ports;
        /// using Pribero.Devices;
        /// using Pribero.Protocols.DI1100;
        /// using Pribero.Protocols.Enums;
        ///
        /// namespace Sample
        /// {
        ///     class Example
        ///     {
        ///         static void Main(string[] args)
        ///         {
        ///             // Create and initialize serial port.
        ///             // This depends on communicating with a device and does not function otherwise.
        ///             using (var port = new SerialPort("COM1"))
        ///             {
        ///                 port.BaudRate = 115200;
        ///                 port.Parity = Parity.None;
        ///                 port.DataBits = 8;
        ///                 port.StopBits = StopBits.One;
        ///                 port.Handshake = Handshake.None;
        ///                 port.ReadTimeout = port.WriteTimeout = 1000;
        ///                 port.Open();
        ///
        ///                 // This will initialize the device
        ///                 using (var device = new Protocol(port))
        ///                 {
        ///                     // Setup for an aggregate synchronous 8191Hz scan at 2048 bytes per packet.
        ///                     device.ScanListReset();
        ///                     device.ScanListAppendChannel(0);
        ///                     device.ScanListAppendChannel(1);
        ///                     device.ScanListAppendChannel(2);
        ///                     device.ScanListAppendChannel(3);
        ///                     device.SendScanListAsync().Wait();
        ///                     device.SetScanRateAsync(8191).Wait();
        ///
        ///                     device.SetPacketSizeAsync(2048).Wait();
        ///
        ///                     var data = new short[Protocol.PacketSizeRange.Maximum / sizeof(short)];
        ///                     device.AcquisitionStartAsync(AcquisitionStartMode1.Normal).Wait();
        ///                     for (int i=0; i < 10; ++i)
        ///                     {
        ///                         if (device.ReadDataAsync(data, 0, data.Length / 4).Result != data.Length / 4) break;
        ///                         Console.WriteLine("\r\nSample # " + (i + 1).ToString() + "\r\n");
        ///                         for (int j=0; j < data.Length / 4; ++j)
        ///                         {
        ///                             Console.WriteLine("Channel 0: " + data[j * 4]);
        ///                             Console.WriteLine("Channel 1: " + data[j * 4 + 1]);
        ///                             Console.WriteLine("Channel 2: " + data[j * 4 + 2]);
        ///                             Console.WriteLine("Channel 3: " + data[j * 4 + 3]);
        ///                         }
        ///                     }
        ///                     device.AcquisitionStopAsync().Wait();
        ///                 }
        ///             }
        ///         }
        ///     }
        /// }
        /// </code>
        /// </example>
        public async Task<int> ReadDataAsync(short[] buffer, int offset, int count)
        {
            return await ReadDataAsync(buffer, offset, count, CancellationToken.None);
        }

        /// <summary>
        /// Reads data values from the device during acquisition.
        /// </summary>
        /// <param name="buffer">[in, out] The buffer to write data values into.</param>
        /// <param name="offset">The offset within <paramref name="buffer"/> to start filling data values.</param>
        /// <param name="count">Specifies the number of data values to fill in <paramref name="buffer"/> with.</param>
        /// <param name="cancellationToken">
        /// A <see cref="CancellationToken"/> object to signal the request to cancel the operation.
        /// </param>
        /// <returns>
        /// The number of data values actually filled out in <paramref name="buffer"/>, may be smaller than
        /// <paramref name="count"/>.
        /// </returns>
        /// <exception cref="ArgumentNullException"><paramref name="buffer"/> is null.</exception>
        /// <exception cref="ArgumentOutOfRangeException"><paramref name="offset"/> is negative or
        /// <paramref name="count"/> is less than the one.</exception>
        /// <exception cref="ArgumentException"><paramref name="buffer"/> too small in size for the number of
        /// requested values.</exception>
        /// <exception cref="MemberAccessException"><see cref="Protocol.Connection"/> is null.</exception>
        /// <exception cref="OperationCanceledException">Operation canceled via
        /// <paramref name="cancellationToken"/>.</exception>
        /// <exception cref="InvalidOperationException"><see cref="Protocol.Connection"/> could not be used to receive data.</exception>
        /// <exception cref="InvalidDataException">Communication error, usually the result of misunderstanding by either end.</exception>
        /// <remarks>
        /// This async variation allows responsive applications to handle situations when devices fail to
        /// respond in a timely fashion. The property will be updated only if a response is received.
        /// </remarks>
        /// <example>
        /// This example establishes a port connection to a DI-110x device and demonstrates opening a data stream
        /// and reading the data with the protocol class.
        /// <code>
        /// using System;
        /// using System.IO.Ports;
        /// using Pribero.Devices;
        /// using Pribero.Protocols.DI1100;
        /// using Pribero.Protocols.Enums;
        ///
        /// namespace Sample
        /// {
        ///     class Example
        ///     {
        ///         static void Main(string[] args)
        ///         {
        ///             // Create and initialize serial port.
        ///             // This depends on communicating with a device and does not function otherwise.
        ///             using (var port = new SerialPort("COM1"))
        ///             {
        ///                 port.BaudRate = 115200;
        ///                 port.Parity = Parity.None;
        ///                 port.DataBits = 8;
        ///                 port.StopBits = StopBits.One;
        ///                 port.Handshake = Handshake.None;
        ///                 port.ReadTimeout = port.WriteTimeout = 1000;
        ///                 port.Open();
        ///
        ///                 // This will initialize the device
        ///                 using (var device = new Protocol(port))
        ///                 {
        ///                     // Setup for an aggregate synchronous 8191Hz scan at 2048 bytes per packet.
        ///                     device.ScanListReset();
        ///                     device.ScanListAppendChannel(0);
        ///                     device.ScanListAppendChannel(1);
        ///                     device.ScanListAppendChannel(2);
        ///                     device.ScanListAppendChannel(3);
        ///                     device.SendScanListAsync().Wait();
        ///                     device.SetScanRateAsync(8191).Wait();
        ///
        ///                     device.SetPacketSizeAsync(2048).Wait();
        ///
        ///                     var data = new short[Protocol.PacketSizeRange.Maximum / sizeof(short)];
        ///                     device.AcquisitionStartAsync(AcquisitionStartMode1.Normal).Wait();
        ///                     for (int i=0; i < 10; ++i)
        ///                     {
        ///                         if (device.ReadDataAsync(data, 0, data.Length / 4).Result != data.Length / 4) break;
        ///                         Console.WriteLine("\r\nSample # " + (i + 1).ToString() + "\r\n");
        ///                         for (int j=0; j < data.Length / 4; ++j)
        ///                         {
        ///                             Console.WriteLine("Channel 0: " + data[j * 4]);
        ///                             Console.WriteLine("Channel 1: " + data[j * 4 + 1]);
        ///                             Console.WriteLine("Channel 2: " + data[j * 4 + 2]);
        ///                             Console.WriteLine("Channel 3: " + data[j * 4 + 3]);
        ///                         }
        ///                     }
        ///                     device.AcquisitionStopAsync().Wait();
        ///                 }
        ///             }
        ///         }
        ///     }
        /// }
        /// </code>
        /// </example>
        public async Task<int> ReadDataAsync(short[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (buffer == null) throw new ArgumentNullException("buffer");
            if (offset < 0) throw new ArgumentOutOfRangeException("offset");
            // A count of zero is accepted. The call may still read a packet into the internal
            // buffer before it returns 0.
            if (count < 0) throw new ArgumentOutOfRangeException("count");
            // The size check counts values. With offset 0, count 256 and four channels, the buffer
            // needs at least 1024 shorts.
            if (buffer.Length < offset + (count * mScanList.Count)) throw new ArgumentException("Buffer overflow.");

            if (Connection == null) throw new MemberAccessException("Missing Connection.");

            // Valid only between AcquisitionStartAsync and AcquisitionStopAsync.
            if (!IsAcquiring) throw new InvalidOperationException("Invalid device state.");

            // A refill happens only when less than one whole scan is buffered. With four channels
            // (8 bytes per scan) and 5 bytes left, those 5 bytes are moved to the front and the
            // new packet is appended after them.
            if (mBufferHead - mBufferTail < mScanByteSize)
            {
                // Fitting an entire scan into the remaining buffer would not be possible, do a data packet fill

                // First we'll want to move any remnant data we have to the front of the buffer
                for (int i=0; i < mBufferHead - mBufferTail; ++i)
                {
                    // The source index i + mBufferTail is never below i, so this forward copy
                    // stays correct even when the two regions overlap.
                    mBuffer[i] = mBuffer[i + mBufferTail];
                }
                // mBuffer holds twice the largest packet, so a remnant smaller than one scan plus
                // a read of up to mPacketSize bytes always fits. With four channels that is at
                // most 7 + 2048 bytes against a 4096-byte buffer.
                mBufferHead = mBufferHead - mBufferTail;
                mBufferTail = 0;

                // Now read the data packet
                int ret = await Connection.ReadAsync(mBuffer, mBufferHead, mPacketSize, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                // A read of zero bytes returns 0 values, and any remnant stays buffered for the
                // next call.
                if (ret <= 0) return 0;
                if (ret % 2 != 0)   // Should be aligned on short
                {
                    // The odd trailing byte is left out of the buffered data, so the head stays on
                    // an even boundary when the exception reaches the caller.
                    mBufferHead += ret - 1;     // Align to expected boundary
                    throw new DataMisalignedException();
                }
                mBufferHead += ret;
            }

            // Returns fewer scans than requested rather than waiting for more data. With 2048
            // bytes buffered, four channels and count 300, 2048 / 8 = 256 scans are returned.
            if (count * mScanByteSize > mBufferHead - mBufferTail)
            {
                // This is our time limiting case
                count = (mBufferHead - mBufferTail) / mScanByteSize;
            }
            // num counts values, not scans, so 256 scans of four channels copy 1024 shorts.
            for (int i=0, num=count * mScanList.Count; i < num; ++i)
            {
                // Samples arrive little-endian, low byte first. Bytes 0x34, 0x12 give 0x1234
                // (4660), and 0xFF, 0xFF give -1 once the int is cast to short. Values are written
                // interleaved in scan-list order, one per channel per scan.
                buffer[offset + i] = (short)((mBuffer[mBufferTail + i * 2 + 1] << 8) | mBuffer[mBufferTail + i * 2]);
            }
            // The tail advances by whole scans only, so a partial scan stays buffered for the next
            // call.
            mBufferTail += count * mScanByteSize;
            return count;
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Releases all resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Managed cleanup has already run at this point, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        // .Net: Only implement a finalizer if the class has unmanaged resources (belt-n-suspenders approach)
        /// <summary>
        /// Finalizes this instance (called prior to garbage collection by the CLR)
        /// </summary>
        ~Protocol()
        {
            // Passes false, so the connection, itself a managed object, is never touched from the
            // finalizer thread.
            Dispose(false);
        }

        bool _disposed = false;
        /// <summary>
        /// Performs the dirty work of removing resources from managed memory.
        /// </summary>
        /// <param name="disposing">true if disposing, false otherwise.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing.
            if (_disposed) return;

            // .Net: Since we don't have any unmanaged resources here, no need to worry about polluting the finalizer,
            // only implemented explicitly above for show.
            if (disposing)
            {
                if (Connection != null)
                {
                    // Disposed only if it implements IDisposable, and cleared either way, so later
                    // device calls throw MemberAccessException.
                    var disp = Connection as IDisposable;
                    if (disp != null) disp.Dispose();

                    Connection = null;
                }
            }

            // Set on both paths, so a finalizer-driven call also marks the instance as disposed.
            _disposed = true;
        }

        #endregion

        /// <summary>
        /// Provides a complete round-trip of a command send followed by a reply receive.
        /// </summary>
        /// <param name="cmd">
        /// The command string without the terminating character (not sent with this string).
        /// </param>
        /// <param name="cancellationToken">
        /// A <see cref="CancellationToken"/> object to signal the request to cancel the operation.
        /// </param>
        /// <returns>
        /// Returns <c>null</c> if the command reply echo does not completely match the sent command.
        /// Otherwise, the remainder of the response string is returned (with the termination character not
        /// included.
        /// </returns>
        /// <exception cref="MemberAccessException"><see cref="Connection"/> is null.</exception>
        /// <exception cref="OperationCanceledException">Operation canceled via
        /// <paramref name="cancellationToken"/>.</exception>
        /// <exception cref="InvalidOperationException">Device is not ready.</exception>
        /// <exception cref="InvalidDataException">
        /// Communication error, usually the result of misunderstanding by either end.
        /// </exception>
        /// <exception cref="TimeoutException">
        /// Device timed-out response due to stale data or a hardware-level failure.
        /// </exception>
        /// <remarks>
        /// This async variation allows responsive applications to handle situations when devices fail to
        /// respond in a timely fashion. The property will be updated only if a response is received.
        /// </remarks>
        protected async Task<string> SendCommandWithReply(string cmd, CancellationToken cancellationToken)
        {
            // Every command is terminated by a carriage return and must come back echoed before
            // its reply. The exchange is refused during acquisition, which is why the start, stop
            // and in-acquisition LED commands write directly.
            cancellationToken.ThrowIfCancellationRequested();
            if (Connection == null) throw new MemberAccessException("Missing Connection.");
            if (IsAcquiring) throw new InvalidOperationException("Invalid device state.");

            int ret = 0;
            // Responses are capped at 1024 bytes, and the echo counts toward that.
            var buffer = new byte[1024];
            // Sent with a trailing carriage return, so for ASCII commands bytes.Length is
            // cmd.Length + 1. The reply extraction below relies on that extra byte.
            var bytes = Encoding.UTF8.GetBytes(cmd + "\r");

            int cnt = 0;
            try
            {
                await Connection.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Purge and leave us a clean slate
                await Connection.FlushAsync().ConfigureAwait(false);
                throw;
            }

            // Specify back-to-back reads with short timeout because many PRIBERO firmware implementations of this
            // protocol rely on this approach (and some lie about doing it or do it other than documented).

            bool done = false;
            // The caller's timeout is saved here and restored on every way out of the read loop,
            // including both exception paths.
            int oldReadTO = Connection.ReadTimeout;
            Connection.ReadTimeout = 100;

            do
            {
                try
                {
                    ret = await Connection.ReadAsync(buffer, cnt, buffer.Length - cnt, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Purge and leave us a clean slate
                    await Connection.FlushAsync().ConfigureAwait(false);
                    Connection.ReadTimeout = oldReadTO;
                    throw;
                }
                catch (Exception)
                {
                    Connection.ReadTimeout = oldReadTO;
                    throw;
                }

                // Only the bytes from this read are searched for the 0x0d terminator.
                for (int i=0; i < ret; ++i)
                {
                    if (buffer[cnt + i] == 0x0d)
                    {
                        done = true;
                        // ret becomes the terminator's index, so cnt stops before the carriage
                        // return. Anything read after it is dropped along with the local buffer.
                        ret = i;
                        break;
                    }
                }
                // The loop ends on the terminator or on a read that returns no bytes. A timeout
                // throws instead.
                cnt += ret;
            } while ((ret > 0) && !done);
            Connection.ReadTimeout = oldReadTO;

            ret = cnt;
            // The response never includes the terminating carriage return.
            var response = Encoding.UTF8.GetString(buffer, 0, ret);
            cancellationToken.ThrowIfCancellationRequested();
            // The device must echo the command exactly as a prefix. A response that starts any
            // other way throws InvalidDataException.
            if ((response.Length < cmd.Length) || (response.Substring(0, cmd.Length) != cmd))
                throw new InvalidDataException();

            string reply = null;
            // The reply starts after the echo plus one more character. A 6-character command is
            // sent as 7 bytes, so a 10-character response yields its last 3 characters. A bare
            // 6-character echo gives 6 - 7 < 0, and null is returned.
            if (ret - bytes.Length >= 0)
                reply = response.Substring(bytes.Length, ret - bytes.Length);

            return reply;
        }
    }
}
