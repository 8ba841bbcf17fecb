using System.Net.Http;
using System.Threading.Tasks;

using MagickaServer.Client.Interfaces;

namespace MagickaServer.Client.Implementation
{
    public class Statistics : IStatistics
    {
        static HttpClient http = new HttpClient();
        static string address = "http://203.0.113.10:4531/";
        /// <summary>
        /// Where reports are posted; the default is a placeholder that runs and tests replace.
        /// </summary>
        public static string Address
        {
            get { return address; }
            set { address = value; }
        }

        /// <summary>
        /// Posts without waiting; a failure is only logged.
        /// </summary>
        public void DoReport(string data, ILog logger)
        {
            http.PostAsync(address, new StringContent(data)).ContinueWith(delegate (Task<HttpResponseMessage> task)
            {
                if (task.IsFaulted)
                    logger.LogError("Statistics report failed: " + task.Exception.GetBaseException().Message);
                else if (!task.Result.IsSuccessStatusCode)
                    logger.LogError("Statistics report failed: " + task.Result.StatusCode);
            });
        }
    }
}
