/*
 * Declares value-returning delegate types that take zero or one argument.
 */
namespace SSAT.Utils
{
    public delegate TResult Func<TResult>();
    public delegate TResult Func<T, TResult>(T arg);
}
