/*
 * Eight letter names, numbered zero to seven in declared order.
 */
namespace pribero.simple
{
    public enum TCTypeName
    {
        J = 0,
        K,
        T,
        B,
        R,
        E,
        N,
        S,
    }
}
