namespace Pribero.Protocols.DI1120
{
	/// <summary>
	/// Sets The Analog Input Range.
	/// </summary>
	public enum AnalogRange
	{
		/// <summary>
		/// ± 10.000 Volts.
		/// </summary>
		Bipolar100000 = 0x00,
		/// <summary>
		/// ± 5.000 Volts.
		/// </summary>
		Bipolar50000 = 0x01,
		/// <summary>
		/// ± 2.000 Volts.
		/// </summary>
		Bipolar20000 = 0x02,
		/// <summary>
		/// ± 1.000 Volts.
		/// </summary>
		Bipolar10000 = 0x03,
		/// <summary>
		/// ±500 mV.
		/// </summary>
		Bipolar5000 = 0x04,
		/// <summary>
		/// ±200 mV.
		/// </summary>
		Bipolar2000 = 0x05,
	}
}
