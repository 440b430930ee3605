/*
 * Managed mark record; Native.Mark keeps Timestamp as a uint and Comment as a pointer instead.
 */
using System;

namespace Pribero.Files.Wdq {
	public struct Mark {

		public const int		MarkCommentSize						= 40;

		public uint				Sample;
		public DateTime			Timestamp;
		public string			Comment;
		public MarkSlope		Slope;

	}

}
