// Stand-in for the game's Utility library: the cloud job and its result callback.
namespace Utility
{
    public interface INetworkJob
    {
        void Cancel();
    }

    public delegate void ClouderResultFunc(bool success, string message);
}
