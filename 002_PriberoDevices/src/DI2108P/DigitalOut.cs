/*
 * Digital output line of the DI2108P model: it checks the channel number against the protocol's
 * digital range and fixes the data range at 0 to 1.
 */
using System;

using Pribero.Collections;
using Pribero.Protocols.DI2108P;


namespace Pribero.Devices.DI2108P
{
	public class DigitalOut : ChannelOut, IDigital
	{
		public DigitalOut( int channelNumber )
		{
			if ( !Protocol.DigitalChannelsRange.ContainsValue( channelNumber ) )
			{
				throw new ArgumentOutOfRangeException( "channelNumber" );
			}

			Number = channelNumber;

			DataRange = new ReadOnlyRange< double >( 0.0, 1.0 );
		}


		private DigitalOut()
		{
		}
	}
}
