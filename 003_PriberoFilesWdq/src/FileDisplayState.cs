/*
 * Selector stored in Header.FileDisplayState; int-backed, so four bytes in the native header.
 */
namespace Pribero.Files.Wdq {
	public enum FileDisplayState {
		Filename					= 0,
		StartTime					= 1,
		EndTime						= 2,
		TimeDiv						= 3
	}

}
