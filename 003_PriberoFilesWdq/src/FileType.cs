/*
 * Codes for the header's _Filtype field; int-backed, so that field spans four bytes.
 */
namespace Pribero.Files.Wdq {
	public enum FileType {
		Normal						= 0,
		FirstPass					= 1,
		WrappedCirc					= 2,
		CircDone					= 3,
	}

}
