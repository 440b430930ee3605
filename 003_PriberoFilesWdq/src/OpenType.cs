/*
 * Kind of file to open, either Wdq or Wdh.
 */
namespace Pribero.Files.Wdq {
	public enum OpenType {
		Wdq							= 0,
		Wdh							= 1
	}

}
