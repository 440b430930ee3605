using Pribero.Collections;
using Pribero.Protocols.DI2008;


namespace Pribero.Devices.DI2008
{
	public class LastSample : ILastSample, Dynamic.IAcquisitionModeType
	{
		public LastSample()
		{
			// Samples is the number of readings reduced to one value, and GetSampleRate divides by
			// it.
			SupportedSamplesRange = new ReadOnlyRange< int >( Protocol.DecimationFactorRange );
			// Starts at the protocol minimum. The setter does no range check, so keep Samples
			// within SupportedSamplesRange.
			Samples = SupportedSamplesRange.Minimum;
		}

		public int Samples { get; set; }
		public IReadOnlyRange< int > SupportedSamplesRange { get; protected set; }


		IReadOnlyRange< int > Dynamic.IAcquisitionModeType.SupportedSamplesRange
		{
			get
			{
				return DynamicSupportedSamplesRange;
			}
		}


		protected IReadOnlyRange< int > DynamicSupportedSamplesRange
		{
			get
			{
				return SupportedSamplesRange;
			}
		}
	}
}
