/*
 * Codes for Header.DisplayMode; Freeze (1) and Freeze2 (3) are distinct values.
 */
namespace Pribero.Files.Wdq {
	public enum DisplayMode {
		Scroll						= 0,
		Freeze						= 1,
		TriggeredSweep				= 2,
		Freeze2						= 3
	}

}
