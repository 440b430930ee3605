namespace Pribero.Protocols.DI2108P
{
	/// <summary>
	/// Sets The Analog Input Range.
	/// </summary>
	public enum AnalogRange
	{
		/// <summary>
		/// Analog channel range of ±10.000 Volts.
		/// </summary>
		Bipolar10 = 0x00,
		/// <summary>
		/// Analog channel range of ±5.000 Volts.
		/// </summary>
		Bipolar5 = 0x01,
		/// <summary>
		/// Analog channel range of ±2.500 Volts.
		/// </summary>
		Bipolar2dot5 = 0x02,
		/// <summary>
		/// Analog channel range of    0 to ±10.000 Volts.
		/// </summary>
		Unipolar0to10 = 0x03,
		/// <summary>
		/// Analog channel range of    0 to ±5.000 Volts.
		/// </summary>
		Unipolar0to5 = 0x4,
	}
	/// <summary>
	/// Sets The Filter Mode.
	/// </summary>
	public enum FilterMode
	{
		/// <summary>
		/// Last Point Mode (reports value at sample time).
		/// </summary>
		LastPoint = 0x00,
		/// <summary>
		/// Average Per Scanlist Mode. Reports average of readings taken.
		/// since previous sample.
		/// </summary>
		Average = 0x01,
		/// <summary>
		/// Maximum Per Scanlist Mode (reports highest reading taken.
		/// since previous sample).
		/// </summary>
		Maximum = 0x02,
		/// <summary>
		/// Minimum Per Scanlist Mode (reports lowest reading taken.
		/// since previous sample).
		/// </summary>
		Minimum = 0x03,
	}
	/// <summary>
	/// Get Detail Selection Code values for DI-2108P SYNC_GET ONLY.
	/// </summary>
	public enum SyncGetDetail
	{
		/// <summary>
		/// Preferred Timing Constant (PCTC) ms.
		/// </summary>
		PreferredTimingConstant = 0x00,
		/// <summary>
		/// Forced time resync flag.
		/// </summary>
		ForcedResync = 0x01,
		/// <summary>
		/// Time parameter.
		/// </summary>
		TimeParameter = 0x02,
		/// <summary>
		/// Active Timing Constant (ACTC) ms.
		/// </summary>
		ActiveTimingConstant = 0x03,
		/// <summary>
		/// Performance characteristic bitmap.
		/// </summary>
		PerformanceCharacteristics = 0x04,
	}
}
