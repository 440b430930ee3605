using System;

namespace Pribero.Devices.DI245
{
    /// <summary>
    /// Base class for all DI-245 family instruments.
    /// </summary>
    public partial class Device
    {
        /// <summary>
        /// Gets the firmware revision of the device.
        /// </summary>
        public Int32 FirmwareRevision { get; protected set; }
        /// <summary>
        /// Gets the calibration date of the device.
        /// </summary>
        public DateTime CalibrationDate { get; protected set; }

        /// <summary>
        /// Gets a count of input channel scans including DI if configured.
        /// </summary>
        public Int32 CountScanChannelsIn()
        {
            // Counts input channels from Channels, so the result can be read before
            // InitializeAsync runs.
            Int32 count = 0;
            Boolean hasDigital = false;

            for (Int32 i = 0; i < Channels.Count; i++)
            {
                if (Channels[i] is ChannelIn)
                {
                    if (Channels[i] is DigitalIn)
                    {
                        if (hasDigital) { continue; }
                        // For example, two analog and three digital channels give a count of 3.
                        hasDigital = true; // Count DI once for whole port.
                    }

                    count++;
                }
            }

            // An empty or digital-free list still yields at least 1.
            if (count == 0) { count = 1; } // Always minimum one scan.
            return count;
        }

        /// <summary>
        /// Gets a count of analog input channels for rate factor.
        /// </summary>
        public Int32 CountAnalogChannelsIn()
        {
            // Only analog and thermocouple inputs count, so digital channels never trigger the ×10
            // rate scaling.
            Int32 count = 0;

            for (Int32 i = 0; i < Channels.Count; i++)
            {
                if ((Channels[i] is AnalogVoltageIn) ||
                    (Channels[i] is ThermocoupleIn))
                {
                    count++;
                }
            }

            // With no analog inputs, the result is 1, which keeps the sample rate unscaled.
            if (count == 0) { count = 1; } // Always minimum one channel.
            return count;
        }
    }
}
