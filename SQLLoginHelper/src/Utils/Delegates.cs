/*
 * Declares Action and Func delegates with zero to two arguments, which code in this namespace uses
 * in place of the System delegates.
 */
namespace SQLLoginHelper.Utils
{
    public delegate void Action();

    public delegate void Action<T1, T2>(T1 arg1, T2 arg2);

    public delegate TResult Func<TResult>();

    public delegate TResult Func<T, TResult>(T arg);

    public delegate TResult Func<T1, T2, TResult>(T1 arg1, T2 arg2);
}
