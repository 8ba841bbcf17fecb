/*
 * Builds the client-side networking objects from their concrete classes and calls Setup on each
 * before returning it behind its interface, so callers only receive configured instances. A peer
 * from CreatePeer is passed to every other builder except CreateDefaultHostData. CreateClient
 * takes a matchmaking client, so that must be built first, from the same peer.
 */
using MagickaServer.Client.Implementation;
using MagickaServer.Client.Interfaces;
using MagickaServerUtil;
using MagickaServerUtil.RemoteData;
namespace MagickaServer.Client
{
	public static class Factory
	{

		public static IAccount CreateAccount(IMagickaPeer peer,IBuddyProvider provider,MagickaServerUtil.Data.Language language,ClientData clientData)
		{
			IAccount account = new Account ();
			account.Setup(peer,provider,language,clientData );
			return account;
		}

		public static IClient CreateClient(INetworkManager manager,IMagickaPeer peer,IMatchmakingClient matchmakingClient,ILog logger)
		{
			IClient client = new Implementation.Client ();
			client.Setup(manager, peer, matchmakingClient, logger);
			return client;
		}

		public static IHost CreateHost(INetworkManager manager,IMatchmakingHost matchmakingHost,ILog logger, IMagickaPeer peer)
		{
			IHost host = new Host ();
			host.Setup(manager, matchmakingHost, logger, peer);

			return host;
		}

		public static IMagickaPeer CreatePeer(ILog logger)
		{
			MagickaPeer peer = new MagickaPeer ();
			peer.Setup (logger);
			return peer;
		}

		public static IMagickaHostData CreateDefaultHostData()
		{
			// Unlike the other builders, nothing here calls Setup: the data wraps RoomData's
			// defaults with the flag set to false.
			return new MagickaHostData (RoomData.CreateDefault(),false);
		}

		public static IMatchmakingClient CreateMatchmakingClient(IMagickaPeer peer)
		{
			IMatchmakingClient client = new MatchmakingClient ();
			client.Setup (peer);
			return client;
			
		}

		public static IMatchmakingHost CreateMatchmakingHost(IMagickaPeer peer,ILog logger)
		{
			IMatchmakingHost host = new MatchmakingHost ();

			host.Setup (peer,logger);

			return host;
		}
		

	}
}
