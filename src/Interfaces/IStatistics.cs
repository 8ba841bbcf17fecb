/*
 * Reports a statistics data string, given a logger to use.
 */
namespace MagickaServer.Client.Interfaces
{
    public interface IStatistics
    {
        void DoReport(string data, ILog logger);
    }
}
