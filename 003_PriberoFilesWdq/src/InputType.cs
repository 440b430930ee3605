/*
 * Per-channel input type codes, stored in Native.Channel and exposed by ChannelLite.
 */
namespace Pribero.Files.Wdq {
	public enum InputType {
		SingleEnded					= 0,
		Differential				= 1,
		Digital						= 2
	}

}
