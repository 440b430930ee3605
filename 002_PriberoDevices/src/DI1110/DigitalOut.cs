/*
 * Digital output channel that checks its number against the protocol's digital range and limits
 * values to 0 through 1.
 */
using Pribero.Collections;
using Pribero.Protocols.DI1110;

namespace Pribero.Devices.DI1110
{
	public class DigitalOut : ChannelOut, IDigital
	{
		public DigitalOut(int channelNumber)
		{
			if (!Protocol.DigitalChannelsRange.ContainsValue(channelNumber))
			{
				throw new System.ArgumentOutOfRangeException("channelNumber");
			}

			Number = channelNumber;
			DataRange = new ReadOnlyRange<double>(0.0, 1.0);
		}

		private DigitalOut() { }
	}
}
