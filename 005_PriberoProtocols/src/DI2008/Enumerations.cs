namespace Pribero.Protocols.DI2008
{
	/// <summary>
	/// Sets The Analog Input Range.
	/// </summary>
	public enum AnalogRange
	{
		/// <summary>
		/// Analog channel of ±50.000 Volts range.
		/// </summary>
		Bipolar50000 = 0x00,
		/// <summary>
		/// Analog channel of ±25.000 Volts range.
		/// </summary>
		Bipolar25000 = 0x01,
		/// <summary>
		/// Analog channel of ±10.000 Volts range.
		/// </summary>
		Bipolar10000 = 0x02,
		/// <summary>
		/// Analog channel of ±5.000 Volts range.
		/// </summary>
		Bipolar5000 = 0x03,
		/// <summary>
		/// Analog channel of ±2.500 Volts range.
		/// </summary>
		Bipolar2500 = 0x04,
		/// <summary>
		/// Analog channel of ±1.000 Volts range.
		/// </summary>
		Bipolar1000 = 0x05,
		/// <summary>
		/// Analog channel of ±500 mV.
		/// </summary>
		Bipolar500 = 0x06,
		/// <summary>
		/// Analog channel of ±250 mV.
		/// </summary>
		Bipolar250 = 0x07,
		/// <summary>
		/// Analog channel of ±100 mV.
		/// </summary>
		Bipolar100 = 0x08,
		/// <summary>
		/// Analog channel of ±50 mV.
		/// </summary>
		Bipolar50 = 0x09,
		/// <summary>
		/// Analog channel of ±25 mV.
		/// </summary>
		Bipolar25 = 0x0a,
		/// <summary>
		/// Analog channel of ±10 mV.
		/// </summary>
		Bipolar10 = 0x0b,
	}
	/// <summary>
	/// Sets The Channel Type.
	/// </summary>
	public enum ChannelType
	{
		/// <summary>
		/// Analog input channel.
		/// </summary>
		Analog = 0x00,
		/// <summary>
		/// Thermocouple channel. In this mode range value is ignored and any value may be safely.
		/// used, however, for coding convenience, a thermocouple channel is also assumed to have a range
		/// of ±50.000 Volts.
		/// </summary>
		Thermocouple = 0x01,
		/// <summary>
		/// TTL logic input or output channel. In this mode, the range value is ignored and any
		/// range value may be safely used, but for coding convenience, a TTL logic channel is
		/// also assumed to have an analog range of ±50.000 Volts.
		/// </summary>
		Digital = 0x02,
		/// <summary>
		/// Rate or frequency input channel. Frequency channels on DI-2008 count changes per
		/// second. Frequency conversion "sums" the changes over the sample interval. In this mode,
		/// the range value is ignored and any range value may be safely used, but for coding
		/// convenience, a frequency channel is also assumed to have an analog range of ±50.000 Volts.
		/// </summary>
		Rate = 0x03,
		/// <summary>
		/// Counter input channel. In this mode, the range value is ignored and any
		/// range value may be safely used, but for coding convenience, a TTL logic channel is
		/// also assumed to have an analog range of ±50.000 Volts.
		/// </summary>
		Counter = 0x04,
	}
}
