/*
 * Temperature scale codes for Header.ThermocoupleUnits; int-backed like the other enums.
 */
namespace Pribero.Files.Wdq {
	public enum ThermocoupleUnits {
		C							= 0,
		F							= 1
	}

}
