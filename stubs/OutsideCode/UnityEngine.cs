// Plain stand-in for the Unity engine's networking types that the client library and the example
// name; the engine itself is not rebuilt.
namespace UnityEngine
{
    /// <summary>
    /// A game as a master server lists it.
    /// </summary>
    public class HostData
    {
        public string gameName;
        public string[] ip;
        public int connectedPlayers;
    }

    public enum NetworkConnectionError
    {
        NoError,
        ConnectionFailed
    }

    public enum MasterServerEvent
    {
        RegistrationSucceeded
    }
}
