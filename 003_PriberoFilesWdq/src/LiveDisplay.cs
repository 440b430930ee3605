/*
 * Codes for Header.LiveDisplay, four values from 0 to 3, int-backed.
 */
namespace Pribero.Files.Wdq {
	public enum LiveDisplay {
		Tbf							= 0,
		DataTm						= 1,
		PercentChange				= 2,
		SlopeTm						= 3
	}

}
