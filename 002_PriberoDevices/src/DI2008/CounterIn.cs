/*
 * Counter input channel. It checks the number against the protocol's counter range, reports values
 * over 0–65535 and allows only the LastSample mode. It can also ask the device's protocol to reset
 * the counter asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Pribero.Collections;
using Pribero.Protocols.DI2008;


namespace Pribero.Devices.DI2008
{
	public class CounterIn : ChannelIn, ICounter
	{
		public CounterIn( Int32 channelNumber )
		{
			if ( !Protocol.CounterChannelsRange.ContainsValue( channelNumber ) )
			{
				throw new ArgumentOutOfRangeException( "channelNumber" );
			}

			Number = channelNumber;
			DataRange = new ReadOnlyRange< Double >( 0.0, 65535.0 );
			SupportedAcquisitionModes = new ReadOnlyIndexerProperty< Type >( new List< Type >() { typeof( LastSample ) } );
		}


		public async Task ResetAsync( IDevice device )
		{
			await ResetAsync( device, CancellationToken.None );
		}

		public async Task ResetAsync( IDevice device, CancellationToken cancellationToken )
		{
			cancellationToken.ThrowIfCancellationRequested();


			// A direct cast, so a device that is not a Device throws InvalidCastException here
			// rather than the ArgumentException used in ChannelIn.
			var priberoDevice = ( Device )device;
			await priberoDevice.Protocol.SendResetCounterAsync( cancellationToken ).ConfigureAwait( continueOnCapturedContext: false );
		}


		public override Double ConvertFromRawData( Int16 sample )
		{
			// The addition happens in int, so it cannot overflow. It shifts the signed sample up:
			// -32768 becomes 0, 0 becomes 32768, and 32767 becomes 65535.
			return Convert.ToDouble( sample + 32768 );
		}


		private CounterIn()
		{
		}
	}
}
