/*
 * Frequency input channel of the DI2108P model. It offers twelve ranges that all start at zero,
 * with tops from 10 to 50000, and scales raw samples into the selected FrequencyRange. DataRange
 * always returns that selection. The channel also exposes moving-average factors 1 through 64,
 * marked continuous, with 32 as the starting value. Only the LastSample acquisition mode is
 * accepted.
 */
using System;
using System.Collections.Generic;

using Pribero.Collections;
using Pribero.Protocols.DI2108P;
using IDynamicFrequencyRanges = Pribero.Devices.Dynamic.IFrequencyRanges;
using IDynamicMovingAverage = Pribero.Devices.Dynamic.IMovingAverage;


namespace Pribero.Devices.DI2108P
{
	public class FrequencyIn : ChannelIn, IFrequency, IFrequencyRanges, IMovingAverage, IDynamicFrequencyRanges, IDynamicMovingAverage
	{
		public FrequencyIn( int channelNumber )
		{
			// Checked against the rate channel range, not the digital one used by DigitalIn and
			// DigitalOut.
			if ( !Protocol.RateChannelsRange.ContainsValue( channelNumber ) )
			{
				throw new ArgumentOutOfRangeException( "channelNumber" );
			}

			Number = channelNumber;

			SupportedFrequencyRanges = new ReadOnlyIndexerProperty< IReadOnlyRange< double > >( new List< IReadOnlyRange< double > >()
				{
					new ReadOnlyRange< double >( 0.0, 10.0 ),
					new ReadOnlyRange< double >( 0.0, 20.0 ),
					new ReadOnlyRange< double >( 0.0, 50.0 ),
					new ReadOnlyRange< double >( 0.0, 100.0 ),
					new ReadOnlyRange< double >( 0.0, 200.0 ),
					new ReadOnlyRange< double >( 0.0, 500.0 ),
					new ReadOnlyRange< double >( 0.0, 1000.0 ),
					new ReadOnlyRange< double >( 0.0, 2000.0 ),
					new ReadOnlyRange< double >( 0.0, 5000.0 ),
					new ReadOnlyRange< double >( 0.0, 10000.0 ),
					new ReadOnlyRange< double >( 0.0, 20000.0 ),
					new ReadOnlyRange< double >( 0.0, 50000.0 )
				} );

			// Starts on the first and narrowest range, 0 to 10.
			FrequencyRange = new Range< double >( SupportedFrequencyRanges[ 0 ] );

			SupportedAcquisitionModes = new ReadOnlyIndexerProperty< Type >( new List< Type >() { typeof( LastSample ) } );

			List< int > vModeList = new List< int >();

			// Inclusive loop, so the list holds 64 entries, from 1 to 64.
			for ( int vMode = 1; vMode <= 64; ++vMode )
			{
				vModeList.Add( vMode );
			}

			SupportedAveragingFactors = new ReadOnlyIndexerProperty< int >( vModeList );

			AreSupportedAveragingFactorsContinuous = true;
			// The setter does no check, so only this starting value is known to lie in
			// SupportedAveragingFactors.
			AveragingFactor = 32;

			// Matches the span that ConvertFromRawData produces after offsetting the signed
			// sample.
			mCountRange = new Range< double >( 0.0, 65535.0 );
		}


		public override IReadOnlyRange< double > DataRange
		{
			get
			{
				return FrequencyRange;
			}
		}

		public IReadOnlyIndexerProperty< IReadOnlyRange< double > > SupportedFrequencyRanges { get; protected set; }
		public Range< double > FrequencyRange { get; set; }
		public IReadOnlyIndexerProperty< int > SupportedAveragingFactors { get; protected set; }
		public bool AreSupportedAveragingFactorsContinuous { get; protected set; }
		public int AveragingFactor { get; set; }


		IReadOnlyIndexerProperty< IReadOnlyRange< double > > IDynamicFrequencyRanges.SupportedFrequencyRanges
		{
			get
			{
				return DynamicSupportedFrequencyRanges;
			}
		}

		IReadOnlyIndexerProperty< int > IDynamicMovingAverage.SupportedAveragingFactors
		{
			get
			{
				return DynamicSupportedAveragingFactors;
			}
		}


		public override double ConvertFromRawData( short sample )
		{
			// Adding 32768 moves the raw span -32768..32767 onto 0..65535, matching mCountRange,
			// before transposing into the selected FrequencyRange. For example, a raw -32768
			// enters as count 0.
			return mCountRange.TransposeValueBetweenRanges( Convert.ToDouble( sample + 32768 ), DataRange );
		}


		protected IReadOnlyIndexerProperty< IReadOnlyRange< double > > DynamicSupportedFrequencyRanges
		{
			get
			{
				return SupportedFrequencyRanges;
			}
		}

		protected IReadOnlyIndexerProperty< int > DynamicSupportedAveragingFactors
		{
			get
			{
				return SupportedAveragingFactors;
			}
		}


		private FrequencyIn()
		{
		}


		protected IReadOnlyRange< double > mCountRange;
	}
}
