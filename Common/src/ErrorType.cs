/*
 * Error severities, with None first at zero so a default ErrorType means None.
 */
namespace Common
{
    public enum ErrorType
    {
        None,
        Critical,
        Exclamation,
        Information,
        Question
    }
}
