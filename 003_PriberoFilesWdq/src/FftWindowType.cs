/*
 * Window function codes for Header.FftWindowType; int-backed, so four native bytes.
 */
namespace Pribero.Files.Wdq {
	public enum FftWindowType {
		Bartlett					= 0,
		Hanning						= 1,
		Hamming						= 2,
		Blackman					= 3
	}

}
