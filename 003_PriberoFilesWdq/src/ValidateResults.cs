/*
 * Validation result codes: OK is 0, and values 1 to 25 are each named after a header field
 * (Channels to Hysteresis), a channel field (ChannelScaleSlope to ChannelNumber) or Timestamps.
 */
namespace Pribero.Files.Wdq {
	public enum ValidateResults {
		OK							= 0,
		Channels					= 1,
		Ios							= 2,
		HeaderSize					= 3,
		DataSize					= 4,
		MarksSize					= 5,
		AnnotationsSize				= 6,
		OverlappingWaveforms		= 7,
		GridSpacing					= 8,
		DataWindows					= 9,
		SampleRate					= 10,
		CompressionFactor			= 11,
		SelectedChannel				= 12,
		ChannelAssignments			= 13,
		TriggerMultiplexer			= 14,
		FftFreqIdx					= 15,
		SpectrumMagnification		= 16,
		SpectrumMovingAverage		= 17,
		TriggerChannel				= 18,
		TriggerLevel				= 19,
		XYStripes					= 20,
		Hysteresis					= 21,
		ChannelScaleSlope			= 22,
		ChannelCalibrationSlope		= 23,
		ChannelNumber				= 24,
		Timestamps					= 25
	}

}
