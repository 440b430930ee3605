/*
 * Settable channel properties: float scale and double calibration coefficients, matching
 * Native.Channel's field types, plus units, annotation, number, input type, gain, full scale and
 * acquisition method.
 */
namespace Pribero.Files.Wdq {
	public interface ChannelLite {

		float				ScaleSlope{ get; set; }
		float				ScaleIntercept{ get; set; }
		double				CalibrationSlope{ get; set; }
		double				CalibrationIntercept{ get; set; }
		string				Units{ get; set; }
		byte				Number{ get; set; }
		InputType			InputType{ get; set; }
		Gain				Gain{ get; set; }
		FullScale			FullScale{ get; set; }
		AcquisitionMethod	AcquisitionMethod{ get; set; }
		string				Annotation{ get; set; }

	}

}
