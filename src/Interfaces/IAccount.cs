/*
 * Defines the account contract: register, log in, log out, and change nick or language, with
 * status, result, error and identity exposed for callers to read. Setup takes the peer, buddy
 * provider, language and client data that the account works with, and Tick and Abort are called by
 * the owner.
 */
using System;

using MagickaServerUtil;
using MagickaServerUtil.Data;

namespace MagickaServer.Client.Interfaces
{
    public interface IAccount
    {
        AccountStatus Status { get; }
        Result Result { get; }
        Error Error { get; }

        bool LoggedIn { get; }

        AccountId BuddyId { get; }
        string Username { get; }
        string Password { get; }
        string HashedPassword { get; }

        bool NewVersionExists { get; }
        
        void ChangeNick(string nick);

        void Setup(IMagickaPeer peer, IBuddyProvider provider, Language language, ClientData clientData);

        void Register(string username, string password, string nick, Region region);
        void Login(string username, string password, string nick, Region region);

        /// <summary>
        /// Marked obsolete, so any call to it raises a compiler warning.
        /// </summary>
        [Obsolete]
        void Reconnect();

        void ChangeLanguage(MagickaServerUtil.Data.Language language);

        void Logout();

        void Abort();
        void Tick();
    }
}
