/*
 * Extends IAccount with the nick, region, language, client data and gentlemen and jerk lists, plus
 * callbacks for register, login and logout results and for failures with server parameters. It
 * also makes NewVersionExists settable.
 */
using System;
using System.Collections.Generic;

using MagickaServerUtil;
using MagickaServerUtil.Data;

namespace MagickaServer.Client.Interfaces.Internal
{
    public interface IAccountInternal : IAccount
    {
        String Nick { get; }

        Region Region { get; }

        Language Language { get; }

        bool NewVersionExists { get; set; }

        ClientData ClientData { get; }

        MagickaServerUtil.AccountList GetGentlemenList();
        MagickaServerUtil.AccountList GetJerkList();

        void RegisterResult(AccountId id);
        void LoginResult(AccountId id);
        void LoggedOut();

        void Fail(MagickaServerUtil.Error error, Dictionary<byte, object> serverParameters);
    }
}
