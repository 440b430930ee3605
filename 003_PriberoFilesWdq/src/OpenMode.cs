/*
 * How a file is to be opened: ReadOnly, Normal or Overwrite.
 */
namespace Pribero.Files.Wdq {
	public enum OpenMode {
		ReadOnly					= 0,
		Normal						= 1,
		Overwrite					= 2
	}

}
