/*
 * Declares a parameterless delegate and a two-argument delegate, both returning void, in
 * SSAT.Utils.
 */
namespace SSAT.Utils
{
    public delegate void Action();
    public delegate void Action<T1, T2>(T1 arg1, T2 arg2);
}
