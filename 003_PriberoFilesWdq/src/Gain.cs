/*
 * Gain codes as stored in a channel's Gain field. The numbers don't rise with the gain (Gain_4 is
 * 8, after Gain_1000 at 7), so comparing or sorting codes doesn't order gains.
 */
namespace Pribero.Files.Wdq {
	public enum Gain {
		Gain_1						= 0,
		Gain_2						= 1,
		Gain_5						= 2,
		Gain_10						= 3,
		Gain_50						= 4,
		Gain_100					= 5,
		Gain_500					= 6,
		Gain_1000					= 7,
		Gain_4						= 8,
		Gain_8						= 9,
		Gain_20						= 10,
		Gain_200					= 11,
		Gain_10000					= 12,
		Gain_100000					= 13,
		Gain_40						= 14,
		Gain_80						= 15,
		Gain_x_16					= 16,
		Gain_x_32					= 17,
		Gain_x_64					= 18,
		Gain_x_128					= 19,
		Gain_x_256					= 20,
		Gain_x_512					= 21,
		Gain_x_400					= 22,
		Gain_x_800					= 23,
		Gain_x_1024					= 24,
		Gain_x_2048					= 25,
		Gain_x_2000					= 26,
		Gain_x_5000					= 27,
		Gain_x_20000				= 28
	}

}
