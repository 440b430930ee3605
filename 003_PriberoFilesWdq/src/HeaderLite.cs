/*
 * Reduced header contract implemented by Header: Channels, Ios, _DataSize, sample rate, start and
 * stop times.
 */
using System;

namespace Pribero.Files.Wdq {
	public interface HeaderLite {

		byte		Channels{ get; set; }
		short		Ios{ get; set; }
		uint		_DataSize{ get; set; }
		double		SampleRate{ get; set; }
		DateTime	TimeStarted{ get; set; }
		DateTime	TimeStopped{ get; set; }

	}

}
