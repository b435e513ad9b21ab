using log4net;
using log4net.Core;

namespace DRAVEVIO.NordeNo.ProgLib
{
    /// <summary>
    /// Logging at log4net's Fine level, below Debug, which ILog has no method for.
    /// </summary>
    public static class LogExtensions
    {
        public static void Fine(this ILog log, object message)
        {
            log.Logger.Log(typeof(LogExtensions), Level.Fine, message, null);
        }
    }
}
