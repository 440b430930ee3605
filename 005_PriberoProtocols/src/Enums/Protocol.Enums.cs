namespace Pribero.Protocols.Enums
{
    /// <summary>
    /// Provides enumerated constants for defining parameters of the <c>start</c> command.
    /// </summary>
    public enum AcquisitionStartMode1
    {
        /// <summary>
        /// Normal start mode.
        /// </summary>
        Normal = 0,
        /// <summary>
        /// Reserved.
        /// </summary>
        Reserved = 1
    }

    /// <summary>
    /// Provides enumerated constants for defining parameters of the <c>start</c> command.
    /// </summary>
    public enum AcquisitionStartMode2
    {
        /// <summary>
        /// Normal start mode.
        /// </summary>
        Normal = 0,
        /// <summary>
        /// Reserved.
        /// </summary>
        Reserved = 1,
        /// <summary>
        /// External start mode.
        /// </summary>
        External = 2
    }

    /// <summary>
    /// Provides enumerated constants for defining the acquisition range of a voltage channel.
    /// </summary>
    public enum AnalogRange1
    {
        /// <summary>
        /// Full range of ±50V.
        /// </summary>
        Bipolar50000 = 0,

        /// <summary>
        /// Full range of ±25V.
        /// </summary>
        Bipolar25000 = 1,

        /// <summary>
        /// Full range of ±10V.
        /// </summary>
        Bipolar10000 = 2,

        /// <summary>
        /// Full range of ±5V.
        /// </summary>
        Bipolar5000 = 3,

        /// <summary>
        /// Full range of ±2.5V.
        /// </summary>
        Bipolar2500 = 4,

        /// <summary>
        /// Full range of ±1V.
        /// </summary>
        Bipolar1000 = 5,

        /// <summary>
        /// Full range of ±500mV.
        /// </summary>
        Bipolar500 = 6,

        /// <summary>
        /// Full range of ±250mV.
        /// </summary>
        Bipolar250 = 7,

        /// <summary>
        /// Full range of ±100mV.
        /// </summary>
        Bipolar100 = 8,

        /// <summary>
        /// Full range of ±50mV.
        /// </summary>
        Bipolar50 = 9,

        /// <summary>
        /// Full range of ±25mV.
        /// </summary>
        Bipolar25 = 10,

        /// <summary>
        /// Full range of ±10mV.
        /// </summary>
        Bipolar10 = 11
    }

    /// <summary>
    /// Provides enumerated constants for defining the acquisition range of a voltage channel.
    /// </summary>
    public enum AnalogRange2
    {
        /// <summary>
        /// Full range of ±100V.
        /// </summary>
        Bipolar100000 = 0,

        /// <summary>
        /// Full range of ±50V.
        /// </summary>
        Bipolar50000 = 1,

        /// <summary>
        /// Full range of ±20V.
        /// </summary>
        Bipolar20000 = 2,

        /// <summary>
        /// Full range of ±10V.
        /// </summary>
        Bipolar10000 = 3,

        /// <summary>
        /// Full range of ±5V.
        /// </summary>
        Bipolar5000 = 4,

        /// <summary>
        /// Full range of ±2V.
        /// </summary>
        Bipolar2000 = 5
    }

    /// <summary>
    /// Provides enumerated constants for defining the acquisition range of a voltage channel.
    /// </summary>
    public enum AnalogRange3
    {
        /// <summary>
        /// Full range of ±10V.
        /// </summary>
        Bipolar10000 = 0,

        /// <summary>
        /// Full range of ±5V.
        /// </summary>
        Bipolar5000 = 1,

        /// <summary>
        /// Full range of ±2.5V.
        /// </summary>
        Bipolar2500 = 2,

        /// <summary>
        /// Full range of 0 to 10V.
        /// </summary>
        Unipolar10000 = 3,

        /// <summary>
        /// Full range of 0 to 5V.
        /// </summary>
        Unipolar5000 = 4
    }

    /// <summary>
    /// Provides enumerated constants for defining the acquisition range of a voltage channel.
    /// </summary>
    public enum AnalogRange4
    {
        /// <summary>
        /// Full range of ±10V.
        /// </summary>
        Bipolar10000 = 0,

        /// <summary>
        /// Full range of ±5V.
        /// </summary>
        Bipolar5000 = 1,

        /// <summary>
        /// Full range of ±2V.
        /// </summary>
        Bipolar2000 = 2,

        /// <summary>
        /// Full range of ±1V.
        /// </summary>
        Bipolar1000 = 3,

        /// <summary>
        /// Full range of ±500mV.
        /// </summary>
        Bipolar500 = 4,

        /// <summary>
        /// Full range of ±200mV.
        /// </summary>
        Bipolar200 = 5
    }

    /// <summary>
    /// Provides enumerated constants for defining the <c>SetChannelTypeAsync</c> channel type codes.
    /// </summary>
    public enum ChannelType1
    {
        /// <summary>
        /// Standard acquisition using a voltage range.
        /// </summary>
        Analog = 0,

        /// <summary>
        /// Acquisition using a thermocouple to measure thermal potential.
        /// </summary>
        /// <seealso cref="ThermocoupleRange1"/>
        Thermocouple = 1,

        /// <summary>
        /// Acquisition using the digital channel.
        /// </summary>
        Digital = 2,

        /// <summary>
        /// Frequency measurement of analog inputs.
        /// </summary>
        /// <seealso cref="RateRange1"/>
        Rate = 3,

        /// <summary>
        /// Cumulative count measurement of digital input pulses.
        /// </summary>
        Counter = 4
    }

    /// <summary>
    /// Provides enumerated constants for defining the <c>SetChannelTypeAsync</c> channel type codes.
    /// </summary>
    public enum ChannelType2
    {
        /// <summary>
        /// Standard analog acquisition using a voltage range.
        /// </summary>
        Analog = 0,

        /// <summary>
        /// Acquisition using the digital channel.
        /// </summary>
        Digital = 1,

        /// <summary>
        /// Frequency measurement of analog inputs.
        /// </summary>
        /// <seealso cref="RateRange1"/>
        Rate = 2,

        /// <summary>
        /// Cumulative count measurement of digital input pulses.
        /// </summary>
        Counter = 3
    }

    /// <summary>
    /// Provides enumerated constants for defining filtering algorithms for data acquisition computation.
    /// </summary>
    public enum FilterMode1
    {
        /// <summary>
        /// The raw value of each acquired data point is returned.
        /// </summary>
        LastPoint = 0,

        /// <summary>
        /// The average of the acquired data set, based upon the number of scans in-between output samples.
        /// </summary>
        CicFilter = 1,

        /// <summary>
        /// The maximum value of the acquired data set, based upon the number of scans in-between output samples.
        /// </summary>
        Maximum = 2,

        /// <summary>
        /// The minimum value of the acquired data set, based upon the number of scans in-between output samples.
        /// </summary>
        Minimum = 3
    }

    /// <summary>
    /// Provides enumerated constants for defining filtering algorithms for data acquisition computation.
    /// </summary>
    public enum FilterMode2
    {
        /// <summary>
        /// The raw value of each acquired data point is returned.
        /// </summary>
        LastPoint = 0,

        /// <summary>
        /// The average of the acquired data set, based upon the number of scans in-between output samples.
        /// </summary>
        Average = 1,

        /// <summary>
        /// The maximum value of the acquired data set, based upon the number of scans in-between output samples.
        /// </summary>
        Maximum = 2,

        /// <summary>
        /// The minimum value of the acquired data set, based upon the number of scans in-between output samples.
        /// </summary>
        Minimum = 3
    }

    /// <summary>
    /// Provides enumerated constants for defining color select values of the device’s LED.
    /// </summary>
    public enum LedColor1
    {
        /// <summary>Device LED is off.</summary>
        Black = 0x00,

        /// <summary>Device LED is blue.</summary>
        Blue = 0x01,

        /// <summary>Device LED is green.</summary>
        Green = 0x02,

        /// <summary>Device LED is cyan.</summary>
        Cyan = 0x03,

        /// <summary>Device LED is red.</summary>
        Red = 0x04,

        /// <summary>Device LED is magenta.</summary>
        Magenta = 0x05,

        /// <summary>Device LED is yellow.</summary>
        Yellow = 0x06,

        /// <summary>Device LED is white.</summary>
        White = 0x07
    }

    /// <summary>
    /// Provides enumerated constants for defining ranges of the rate service.
    /// </summary>
    public enum RateRange1
    {
        /// <summary>
        /// Sensitivity to inputs of 0 to 50kHz with a maximum resolution of 915Hz.
        /// </summary>
        Rate50000 = 0,

        /// <summary>
        /// Sensitivity to inputs of 0 to 20kHz with a maximum resolution of 366Hz.
        /// </summary>
        Rate20000 = 1,

        /// <summary>
        /// Sensitivity to inputs of 0 to 10kHz with a maximum resolution of 183Hz.
        /// </summary>
        Rate10000 = 2,

        /// <summary>
        /// Sensitivity to inputs of 0 to 5kHz with a maximum resolution of 91.5Hz.
        /// </summary>
        Rate5000 = 3,

        /// <summary>
        /// Sensitivity to inputs of 0 to 2kHz with a maximum resolution of 36.6Hz.
        /// </summary>
        Rate2000 = 4,

        /// <summary>
        /// Sensitivity to inputs of 0 to 1kHz with a maximum resolution of 18.3Hz.
        /// </summary>
        Rate1000 = 5,

        /// <summary>
        /// Sensitivity to inputs of 0 to 500Hz with a maximum resolution of 9.15Hz.
        /// </summary>
        Rate500 = 6,

        /// <summary>
        /// Sensitivity to inputs of 0 to 200Hz with a maximum resolution of 3.66Hz.
        /// </summary>
        Rate200 = 7,

        /// <summary>
        /// Sensitivity to inputs of 0 to 100Hz with a maximum resolution of 1.83Hz.
        /// </summary>
        Rate100 = 8,

        /// <summary>
        /// Sensitivity to inputs of 0 to 50Hz with a maximum resolution of 0.915Hz.
        /// </summary>
        Rate50 = 9,

        /// <summary>
        /// Sensitivity to inputs of 0 to 20Hz with a maximum resolution of 0.366Hz.
        /// </summary>
        Rate20 = 10,

        /// <summary>
        /// Sensitivity to inputs of 0 to 10Hz with a maximum resolution of 0.183Hz.
        /// </summary>
        Rate10 = 11
    }

    /// <summary>
    /// Provides enumerated constants for defining the <c>sync get</c> synchronization command detail.
    /// </summary>
    public enum SyncGetDetail1
    {
        /// <summary>Preferred timing constant.</summary>
        PreferredTimingConstant = 0,

        /// <summary>Forced re-synchronization.</summary>
        ForcedResync = 1,

        /// <summary>Current host system time value for verification of synchronization.</summary>
        TimeParameter = 2,

        /// <summary>Active timing constant performed at the last synchronization.</summary>
        ActiveTimingConstant = 3,

        /// <summary>Response, the device will provide performance characteristics.</summary>
        PerformanceCharacteristics = 4
    }

    /// <summary>
    /// Provides enumerated constants for defining thermocouple type range codes.
    /// </summary>
    public enum ThermocoupleRange1
    {
        /// <summary>Platinum-Rhodium    0°C → 1820°C</summary>
        B = 0,
        /// <summary>Chromel/Constantan -200°C →  900°C</summary>
        E = 1,
        /// <summary>Iron/Constantan    -200°C →  760°C</summary>
        J = 2,
        /// <summary>Chromel ®/Alumel ® -200°C → 1370°C</summary>
        K = 3,
        /// <summary>Nicrosil/Nisil     -200°C → 1300°C</summary>
        N = 4,
        /// <summary>Platinum-Rhodium      0°C → 1768°C</summary>
        R = 5,
        /// <summary>Platinum-Rhodium      0°C → 1768°C</summary>
        S = 6,
        /// <summary>Copper/Constantan -250°C →  400°C</summary>
        T = 7
    }
}
