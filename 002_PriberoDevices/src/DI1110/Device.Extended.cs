/*
 * Tracks how the DI-1110 device lays out its scans and backs the Dynamic capability properties.
 * The two counting methods size a scan record: all digital inputs share one slot, and the count
 * never drops below one, so callers can divide by it. Most Dynamic properties pass the fixed
 * capabilities straight through. The clock divisor range is the exception: its minimum is scaled
 * by the number of analog inputs and cached. Dispose releases the owned Protocol only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pribero.Collections;
using Pribero.Protocols.DI1110;

namespace Pribero.Devices.DI1110
{
    public partial class Device : IDisposable
    {
        /// <summary>
        /// Width of one scan record in raw values. InitializeAsync recomputes it. ReadDataAsync
        /// uses it both as the record stride and as the divisor when sizing a read, so it must be
        /// nonzero by then.
        /// </summary>
        private int _CachedChannelsInScan;
        /// <summary>
        /// One entry per channel in mChannelsIn, in the same order. Each entry is the index of that
        /// channel's value inside a scan record. Every DigitalIn channel holds the same index.
        /// </summary>
        private int[] _ScanListOffsets;
        /// <summary>
        /// Allocated on the first InitializeAsync call and reused afterwards. It holds
        /// Protocol.PacketSizeRange.Maximum bytes as shorts.
        /// </summary>
        private short[] _ReadDataBuffer;

        #region IDisposable

        private bool _disposed;

        #endregion //idisposable

        public Protocol Protocol { get; set; }
        public int FirmwareRevision { get; protected set; }

        /// <summary>
        /// Counts one slot per input channel, but all DigitalIn channels together take a single
        /// slot. Example: two AnalogVoltageIn plus three DigitalIn give 2 + 1 = 3.
        /// </summary>
        public int CountScanChannelsIn()
        {
            int count = 0;
            bool hasDigital = false;
            for (int i = 0; i < Channels.Count; i++)
            {
                if (Channels[i] is ChannelIn)
                {
                    if (Channels[i] is DigitalIn)
                    {
                        if (hasDigital)
                        {
                            continue;
                        }
                        hasDigital = true;
                    }
                    count++;
                }
            }
            // With no input channels the result is 1 rather than 0, so a caller dividing by it
            // cannot divide by zero.
            if (count == 0)
            {
                count = 1;
            }
            return count;
        }

        /// <summary>
        /// Counts only AnalogVoltageIn channels, with the same floor of one.
        /// DynamicSupportedClockDivisorsRange uses the result to scale its minimum divisor.
        /// </summary>
        public int CountAnalogChannelsIn()
        {
            int count = 0;
            for (int i = 0; i < Channels.Count; i++)
            {
                if (Channels[i] is AnalogVoltageIn)
                {
                    count++;
                }
            }
            if (count == 0)
            {
                count = 1;
            }
            return count;
        }

        #region idevice
        protected bool DynamicSupportsIndependentChannelSampleRates
        {
            get { return SupportsIndependentChannelSampleRates; }
        }

        protected IReadOnlyDictionary<Type, IReadOnlyRange<int>> DynamicSupportedChannels
        {
            get { return SupportedChannels; }
        }
        #endregion //idevice

        #region ireadonlydevicebaseclock

        protected IReadOnlyIndexerProperty<double> DynamicSupportedBaseClocks
        {
            get { return SupportedBaseClocks; }
        }

        #endregion //ireadonlydevicebaseclock

        #region iclockdivisors

        private IndexerProperty<IReadOnlyRange<double>> _DynamicSupportedClockDivisorsRange;
        protected IReadOnlyIndexerProperty<IReadOnlyRange<double>> DynamicSupportedClockDivisorsRange
        {
            get
            {
                int analogChannelCount = CountAnalogChannelsIn();
                // Example: with static minimum m and three analog inputs, the minimum becomes 3m.
                // With zero or one analog input it stays m, because the count is floored at one.
                double scanRateMinimum = analogChannelCount == 1 ? SupportedClockDivisorsRange[0].Minimum : SupportedClockDivisorsRange[0].Minimum * analogChannelCount;
                // The cached entry is replaced only when the minimum changes. The maximum is
                // always copied from the static SupportedClockDivisorsRange.
                if (_DynamicSupportedClockDivisorsRange[0].Minimum != scanRateMinimum)
                {
                    _DynamicSupportedClockDivisorsRange[0] = new ReadOnlyRange<double>(scanRateMinimum, SupportedClockDivisorsRange[0].Maximum);
                }
                return _DynamicSupportedClockDivisorsRange;
            }
        }

        #endregion //iclockdivisors

        #region ISingleScanIn

        protected IReadOnlyIndexerProperty<Type> DynamicSupportedSingleScanInChannelTypes
        {
            get { return SupportedSingleScanInChannelTypes; }
        }

        #endregion //ISingleScanIn

        #region ISingleScanOut

        protected IReadOnlyIndexerProperty<Type> DynamicSupportedSingleScanOutChannelTypes
        {
            get { return SupportedSingleScanOutChannelTypes; }
        }

        #endregion //ISingleScanOut

        #region IDisposable

        /// <summary>
        /// Implements Dispose.
        /// </summary>
        /// <param name="disposing">
        /// Whether this is being called from the Dispose method or the finalizer.
        ///  </param>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }
            // Only the Dispose() path disposes Protocol; the finalizer path skips it. Setting
            // Protocol to null makes later calls that check it, such as IsAcquiring, throw
            // MemberAccessException.
            if (disposing && Protocol != null)
            {
                Protocol.Dispose();
                Protocol = null;
            }
            _disposed = true;
        }

        #endregion //IDisposable

    }
}
