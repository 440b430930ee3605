/*
 * Full-scale codes; code order doesn't follow magnitude: FullScale_10000 is 1 and FullScale_2500
 * is 2.
 */
namespace Pribero.Files.Wdq {
	public enum FullScale {
		FullScale_5000				= 0,
		FullScale_10000				= 1,
		FullScale_2500				= 2,
		FullScale_2048				= 3,
		FullScale_1280				= 4,
		FullScale_500000			= 5,
		FullScale_1000000			= 6,
		FullScale_Full				= 7,
		FullScale_x_64000			= 8,
		FullScale_x_20000			= 9,
		FullScale_x_256000			= 10,
		FullScale_x_50000			= 11
	}

}
