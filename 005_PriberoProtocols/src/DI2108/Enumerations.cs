namespace Pribero.Protocols.DI2108
{
	/// <summary>
	/// Sets The Acquisition Mode for Acquisition Start.
	/// </summary>
	public enum AcquisitionStartMode
	{
		/// <summary>
		/// Normal scan.
		/// </summary>
		Normal = 0x00,
		/// <summary>
		/// Reserved for future usage and system maintatining.
		/// </summary>
		Reserved = 0x01,
		/// <summary>
		/// Waits for external pulses on the digital I/O line.
		/// </summary>
		External = 0x02,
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
		/// Digital I/O.
		/// </summary>
		Digital = 0x01,
		/// <summary>
		/// Rate or frequency input channel. Frequency channels count changes per.
		/// second. Frequency conversion "sums" the changes over the sample interval. DI-2108 always.
		/// produces integer values every 20-millisecond scan, but each value is the sum of all changes in
		/// a 20-millisecond interval.
		/// </summary>
		Rate = 0x02,
		/// <summary>
		/// Counter input channel.
		/// </summary>
		Counter = 0x03,
	}
	/// <summary>
	/// Sets The Post Sampling Filter Mode For All Analog Channels*.
	/// </summary>
	public enum FilterMode
	{
		/// <summary>
		/// Last Point Mode (reports value at sample time).
		/// </summary>
		LastPoint = 0x00,
		/// <summary>
		/// DI-2108P19Plus ONLY, if reserved. NOT AVAILABLE for DI-2108P.
		/// </summary>
		CicFilter = 0x01,
		/// <summary>
		/// DI-2108P19Plus ONLY, if reserved. NOT AVAILABLE for DI-2108P.
		/// </summary>
		Maximum = 0x02,
		/// <summary>
		/// DI-2108P19Plus ONLY, if reserved. NOT AVAILABLE for DI-2108P.
		/// </summary>
		Minimum = 0x03,
	}
	/// <summary>
	/// Sets The Pulse Frequency Input Range.
	/// </summary>
	public enum RateRange
	{
		/// <summary>
		/// 50 Khz frequency range.
		/// </summary>
		Rate50000 = 0x00,
		/// <summary>
		/// 20 Khz frequency range.
		/// </summary>
		Rate20000 = 0x01,
		/// <summary>
		/// 10 Khz frequency range.
		/// </summary>
		Rate10000 = 0x02,
		/// <summary>
		/// 5 Khz frequency range.
		/// </summary>
		Rate5000 = 0x03,
		/// <summary>
		/// 2 Khz frequency range.
		/// </summary>
		Rate2000 = 0x04,
		/// <summary>
		/// 1 Khz frequency range.
		/// </summary>
		Rate1000 = 0x05,
		/// <summary>
		/// 500 Hz frequency range.
		/// </summary>
		Rate500 = 0x06,
		/// <summary>
		/// 200 Hz frequency range.
		/// </summary>
		Rate200 = 0x07,
		/// <summary>
		/// 100 Hz frequency range.
		/// </summary>
		Rate100 = 0x08,
		/// <summary>
		/// 50 Hz frequency range.
		/// </summary>
		Rate50 = 0x09,
		/// <summary>
		/// 20 Hz frequency range.
		/// </summary>
		Rate20 = 0x0a,
		/// <summary>
		/// 10 Hz frequency range.
		/// </summary>
		Rate10 = 0x0b,
	}
}
