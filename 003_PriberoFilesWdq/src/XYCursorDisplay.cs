/*
 * Codes for Header.XYCursorDisplay; value 3 is named Reserved.
 */
namespace Pribero.Files.Wdq {
	public enum XYCursorDisplay {
		DataCursor					= 0,
		LeftLimit					= 1,
		RightLimit					= 2,
		Reserved					= 3
	}

}
