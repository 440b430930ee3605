/*
 * Models one analog voltage input channel: it checks the channel number, offers twelve symmetric
 * voltage ranges from ±50 down to ±0.01, and converts signed 16-bit raw samples into volts. The
 * range the caller selects in HardwareRange is also the channel's DataRange, so changing it
 * changes how later samples are scaled. Four acquisition modes are accepted: last, minimum,
 * maximum and average sample.
 */
using System;
using System.Collections.Generic;

using Pribero.Collections;
using Pribero.Protocols.DI2008;
using IDynamicAnalogVoltage = Pribero.Devices.Dynamic.IAnalogVoltage;


namespace Pribero.Devices.DI2008
{
	public class AnalogVoltageIn : ChannelIn, IAnalogVoltage, IDynamicAnalogVoltage
	{
		public AnalogVoltageIn( int channelNumber )
		{
			// The check subtracts one, so the accepted channel numbers are one higher than the
			// values held in Protocol.AnalogChannelsRange.
			if ( !Protocol.AnalogChannelsRange.ContainsValue( channelNumber - 1 ) )
			{
				throw new ArgumentOutOfRangeException( "channelNumber" );
			}


			Number = channelNumber;

			SupportedHardwareRanges = new ReadOnlyIndexerProperty< IReadOnlyRange< double > >( new List< IReadOnlyRange< double > >()
				{
					new ReadOnlyRange< double >( -50.0, 50.0 ),
					new ReadOnlyRange< double >( -25.0, 25.0 ),
					new ReadOnlyRange< double >( -10.0, 10.0 ),
					new ReadOnlyRange< double >( -5.0, 5.0 ),
					new ReadOnlyRange< double >( -2.5, 2.5 ),
					new ReadOnlyRange< double >( -1.0, 1.0 ),
					new ReadOnlyRange< double >( -0.5, 0.5 ),
					new ReadOnlyRange< double >( -0.25, 0.25 ),
					new ReadOnlyRange< double >( -0.1, 0.1 ),
					new ReadOnlyRange< double >( -0.05, 0.05 ),
					new ReadOnlyRange< double >( -0.025, 0.025 ),
					new ReadOnlyRange< double >( -0.01, 0.01 )
				} );

			// The starting selection is the first and widest entry, ±50.
			HardwareRange = new Range< double >( SupportedHardwareRanges[ 0 ] );

			// Covers the full signed 16-bit span, so any raw short passed to ConvertFromRawData
			// already lies inside it.
			mCountRange = new ReadOnlyRange< double >( -32768.0, 32767.0 );

			SupportedAcquisitionModes = new ReadOnlyIndexerProperty< Type >( new List< Type >() { typeof( LastSample ), typeof( MinimumSample ), typeof( MaximumSample ), typeof( AverageSample ) } );
		}



		/// <summary>
		/// Overridden to return the selected hardware range, so no separate DataRange value has to
		/// be kept in step with HardwareRange.
		/// </summary>
		public override IReadOnlyRange< double > DataRange
		{
			get
			{
				return HardwareRange;
			}
		}


		public IReadOnlyIndexerProperty< IReadOnlyRange< double > > SupportedHardwareRanges { get; protected set; }
		public Range< double > HardwareRange { get; set; }



		IReadOnlyIndexerProperty< IReadOnlyRange< double > > IDynamicAnalogVoltage.SupportedHardwareRanges
		{
			get
			{
				return DynamicSupportedHardwareRanges;
			}
		}



		/// <summary>
		/// DataRange is read on every call, so a new HardwareRange takes effect on the next sample
		/// without rebuilding the channel.
		/// </summary>
		public override double ConvertFromRawData( short sample )
		{
			return mCountRange.TransposeValueBetweenRanges( Convert.ToDouble( sample ), DataRange );
		}



		protected IReadOnlyIndexerProperty< IReadOnlyRange< double > > DynamicSupportedHardwareRanges
		{
			get
			{
				return SupportedHardwareRanges;
			}
		}


		private AnalogVoltageIn()
		{
		}


		protected IReadOnlyRange< double > mCountRange;
	}
}
