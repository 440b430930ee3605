/*
 * Header annotation state codes; int-backed, so the field takes four bytes in Native.Header.
 */
namespace Pribero.Files.Wdq {
	public enum AnnotationState {
		None						= 0,
		LimitsFrequency				= 1,
		AssignmentsLimitsFrequency	= 2,
		Assignments					= 3
	}

}
