/*
 * Log entry kinds numbered from 1, so Info is 1 and None is 4, and zero names no member.
 */
namespace Common
{
    public enum LogType
    {
        Info = 1,
        Warning,
        Error,
        None
    }
}
