/*
 * Two outcome codes: Success equals zero, GeneralFailure implicitly equals one.
 */
namespace pribero.simple
{
    public enum StartResultCode
    {
        Success = 0,
        GeneralFailure,
    }
}
