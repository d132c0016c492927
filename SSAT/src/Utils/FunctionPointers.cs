/*
 * Adds a two-argument, value-returning delegate alongside the Func types in SSAT.Utils.
 */
namespace SSAT.Utils
{
    public delegate TResult Func<T1, T2, TResult>(T1 arg1, T2 arg2);
}
