/*
 * Reads one digital input line by taking a single bit from each raw sample, giving 0 or 1.
 */
using Pribero.Collections;
using Pribero.Protocols.DI1110;

namespace Pribero.Devices.DI1110
{
	public class DigitalIn : ChannelIn, IDigital
	{

        public DigitalIn(int channelNumber)
		{
			if (!Protocol.DigitalChannelsRange.ContainsValue(channelNumber))
			{
				throw new System.ArgumentOutOfRangeException("channelNumber");
			}

			Number = channelNumber;
			DataRange = new ReadOnlyRange<double>(0.0, 1.0);
		}

		private DigitalIn() { }

		public override double ConvertFromRawData(short sample)
		{
			// Addition binds tighter than the shift, so channel 2 reads bit 10.
			return (sample >> 8+Number) & 0x1; //we lookup low/high bit value: 0..1 property
		}

	}
}
