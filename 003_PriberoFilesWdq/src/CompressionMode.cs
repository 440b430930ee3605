/*
 * Header compression mode codes, stored natively as a four-byte int field.
 */
namespace Pribero.Files.Wdq {
	public enum CompressionMode {
		Middle						= 0,
		Minimum						= 1,
		Maximum						= 2,
		MaxMin						= 3
	}

}
