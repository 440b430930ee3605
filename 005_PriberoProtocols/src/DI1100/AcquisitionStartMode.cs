namespace Pribero.Protocols.DI1100
{
	/// <summary>
	/// Sets The Acquisition Mode For Acquisition Start.
	/// </summary>
	public enum AcquisitionStartMode
	{
		/// <summary>
		/// Normal acquisition.
		/// </summary>
		Normal = 0,
		/// <summary>
		/// Reserved for future usage and system maintatining.
		/// </summary>
		Reserved = 1,
	}
}
