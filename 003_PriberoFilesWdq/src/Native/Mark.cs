/*
 * Native mark record; Comment is a pointer rather than inline text, so the struct's size follows
 * pointer width.
 */
using System;
using System.Security.Permissions;

namespace Pribero.Files.Wdq.Native {
	[SecurityPermission( SecurityAction.InheritanceDemand, UnmanagedCode=true )]
	unsafe struct Mark {
		public uint Sample;
		public uint Timestamp;
		public IntPtr Comment;
		public MarkSlope Slope;
	}

}
