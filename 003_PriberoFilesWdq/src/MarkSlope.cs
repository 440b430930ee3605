/*
 * Edge direction carried by each mark, used by both Mark and Native.Mark.
 */
namespace Pribero.Files.Wdq {
	public enum MarkSlope {
		Negative					= 0,
		Positive					= 1
	}

}
