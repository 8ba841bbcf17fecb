/*
 * Extends IMatchmakingClient with the stored search parameters and with callbacks for search
 * results, join or leave results, and failures carrying server parameters. The SearchMode values
 * Buddy, Name and Account line up with BuddiesToSearchFor, GameNameToSearchFor and
 * AccountToSearchFor.
 */
using System;
using System.Collections.Generic;

using MagickaServerUtil;
using MagickaServerUtil.Data;

namespace MagickaServer.Client.Interfaces.Internal
{
    public enum SearchMode
    {
        Buddy,
        Name,
        Account,
    }

    public interface IMatchmakingClientInternal : IMatchmakingClient
    {
        Region SearchRegion { get; }
        String GameVersion { get; }
        RoomState RoomState { get; }
        SearchMode SearchMode { get; }
        IList<IBuddy> BuddiesToSearchFor { get; }
        String GameNameToSearchFor { get; }
        AccountId AccountToSearchFor { get; }
       
        void SearchResult(List<IMagickaHostData> games);
        void JoinedLeftResult();

        void Fail(MagickaServerUtil.Error error, Dictionary<byte, object> serverParameters);
    }
}
