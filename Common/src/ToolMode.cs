/*
 * Two tool modes, with Basic at 0 and therefore the default value.
 */
namespace Common
{
    public enum ToolMode
    {
        Basic,
        Advanced
    }
}
