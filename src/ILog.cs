/*
 * Receives info, warning and error messages as plain objects for logging.
 */
namespace MagickaServer.Client
{
    public interface ILog
    {
        void LogInfo(object message);
        void LogWarning(object message);
        void LogError(object message);
    }
}
