/*
 * Header-level thermocouple codes; K is 0 here but 3 in ChannelThermocoupleType.
 */
namespace Pribero.Files.Wdq {
	public enum ThermocoupleType {
		K							= 0,
		J							= 1,
		T							= 2,
		R							= 3
	}

}
