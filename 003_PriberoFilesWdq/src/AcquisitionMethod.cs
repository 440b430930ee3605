/*
 * Per-channel acquisition method codes, held in Native.Channel and exposed through ChannelLite.
 */
namespace Pribero.Files.Wdq {
	public enum AcquisitionMethod {
		Averaging					= 0,
		LastPoint					= 1,
		Maximum						= 2,
		Minimum						= 3,
		Rms							= 4,
		Frequency					= 5,
		CounterReset				= 6,
		CounterAccumulate			= 7
	}

}
