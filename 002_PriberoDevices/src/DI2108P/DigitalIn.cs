/*
 * Digital input line of the DI2108P model. It reports 0 or 1 by reading one bit of the raw sample,
 * chosen by the channel number, and accepts only the LastSample mode.
 */
using System;
using System.Collections.Generic;

using Pribero.Collections;
using Pribero.Protocols.DI2108P;


namespace Pribero.Devices.DI2108P
{
	public class DigitalIn : ChannelIn, IDigital
	{
		public DigitalIn( int channelNumber )
		{
			if ( !Protocol.DigitalChannelsRange.ContainsValue( channelNumber ) )
			{
				throw new ArgumentOutOfRangeException( "channelNumber" );
			}

			Number = channelNumber;

			DataRange = new ReadOnlyRange< double >( 0.0, 1.0 );
			SupportedAcquisitionModes = new ReadOnlyIndexerProperty< Type >( new List< Type >() { typeof( LastSample ) } );
		}

		public override double ConvertFromRawData( short sample )
		{
			// Reads bit 8 + Number. For example, channel 2 reads bit 10, so a raw sample of 1024
			// gives (1024 >> 10) & 1 = 1, while 512 gives 0.
			return Convert.ToDouble( ( sample >> ( 8 + Number ) ) & 1 );
		}


		private DigitalIn()
		{
		}
	}
}
