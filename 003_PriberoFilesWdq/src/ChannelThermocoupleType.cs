/*
 * Per-channel thermocouple codes; K is 3 here but 0 in ThermocoupleType.
 */
namespace Pribero.Files.Wdq {
	public enum ChannelThermocoupleType {
		B							= 0,
		E							= 1,
		J							= 2,
		K							= 3,
		R							= 4,
		S							= 5,
		T							= 6,
		N							= 7
	}

}
