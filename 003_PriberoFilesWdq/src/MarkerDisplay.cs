/*
 * Codes for Header.MarkerDisplay; int-backed, so four bytes in the native header.
 */
namespace Pribero.Files.Wdq {
	public enum MarkerDisplay {
		Seconds						= 0,
		Samples						= 1,
		Hz							= 2,
		Cm							= 3
	}

}
