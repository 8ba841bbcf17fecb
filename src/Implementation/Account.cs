/*
 * Holds one account's credentials and login state, and hands requests to the peer. Register, Login
 * and ChangeLanguage store their input on this object and pass it to the peer. The peer reports
 * back through RegisterResult, LoginResult, LoggedOut and Fail, and Done moves Status to Done with
 * a result. Setup must run before any request, because the peer and the buddy provider are unset
 * until then. Tick must be called for the peer to make progress and for a logout to finish.
 */
using System.Collections.Generic;

using MagickaServer.Client.Interfaces;
using MagickaServer.Client.Interfaces.Internal;
using MagickaServerUtil;
using MagickaServerUtil.Data;

namespace MagickaServer.Client.Implementation
{
    class Account : IAccountInternal
    {
        IMagickaPeer peer;
        IBuddyProvider provider;
        Language language;
        ClientData clientData;

        AccountStatus status;
        Result result;
        Error error;
        bool loggedIn;
        bool newVersionExists;
        AccountId buddyId;
        string username;
        string password;
        string nick;
        Region region;

        public AccountStatus Status
        {
            get { return this.status; }
        }
        public Result Result
        {
            get { return this.result; }
        }
        public Error Error
        {
            get { return this.error; }
        }
        public bool LoggedIn
        {
            get { return this.loggedIn; }
        }
        public AccountId BuddyId
        {
            get { return this.buddyId; }
        }
        public string Username
        {
            get { return this.username; }
        }
        public string Password
        {
            get { return this.password; }
        }
        /// <summary>
        /// The same hash that register and login send.
        /// </summary>
        public string HashedPassword
        {
            // Hashed again on every read, so it always follows the password stored by the last
            // Register or Login.
            get { return Hashing.Hash(this.password); }
        }
        public bool NewVersionExists
        {
            get { return this.newVersionExists; }
            set { this.newVersionExists = value; }
        }
        public string Nick
        {
            get { return this.nick; }
        }
        public Region Region
        {
            get { return this.region; }
        }
        public Language Language
        {
            get { return this.language; }
        }
        public ClientData ClientData
        {
            get { return this.clientData; }
        }

        public void Setup(IMagickaPeer peer, IBuddyProvider provider, Language language, ClientData clientData)
        {
            this.peer = peer;
            this.provider = provider;
            this.language = language;
            this.clientData = clientData;
        }

        /// <summary>
        /// Only the local field changes; nothing is sent and Status is untouched.
        /// </summary>
        public void ChangeNick(string nick)
        {
            this.nick = nick;
        }

        /// <summary>
        /// Every value is stored before the peer call, so the peer can read it back from this
        /// object.
        /// </summary>
        void Keep(string username, string password, string nick, Region region, AccountStatus status)
        {
            this.username = username;
            this.password = password;
            this.nick = nick;
            this.region = region;
            this.status = status;
        }

        public void Register(string username, string password, string nick, Region region)
        {
            Keep(username, password, nick, region, AccountStatus.Registering);
            peer.Register(this);
        }

        public void Login(string username, string password, string nick, Region region)
        {
            Keep(username, password, nick, region, AccountStatus.LoggingIn);
            peer.Login(this);
        }

        public void Reconnect()
        {
            // Reuses the credentials of the last Register or Login; before either, they are unset.
            Login(username, password, nick, region);
        }

        public void ChangeLanguage(Language language)
        {
            // The field is set before the peer reads it. Status does not change, so callers cannot
            // wait on Status for this request.
            this.language = language;
            peer.UpdateLanguage(this);
        }

        /// <summary>
        /// The peer drops the account before it disconnects, so Tick ends the logout once the peer
        /// is no longer connected.
        /// </summary>
        public void Logout()
        {
            status = AccountStatus.LoggingOut;
            peer.Logout();
        }

        public void Abort()
        {
            // Ends at once as Aborted; LoggedIn keeps its value.
            peer.Shutdown();
            Done(Result.Aborted, Error.Success);
        }

        public void Tick()
        {
            peer.Tick();
            // Only logout is finished here. Register and login finish when the peer calls
            // LoginResult, RegisterResult or Fail.
            if (status == AccountStatus.LoggingOut && !peer.IsConnected)
            {
                loggedIn = false;
                Done(Result.Success, Error.Success);
            }
        }

        void Done(Result result, Error error)
        {
            this.result = result;
            this.error = error;
            this.status = AccountStatus.Done;
        }

        public AccountList GetGentlemenList()
        {
            return ToList(provider.GetAllGentlemens());
        }

        public AccountList GetJerkList()
        {
            return ToList(provider.GetAllJerks());
        }

        static AccountList ToList(IEnumerable<IBuddy> buddies)
        {
            AccountList list = new AccountList();
            // Entries keep the provider's order.
            foreach (IBuddy buddy in buddies)
                list.Add(buddy.Id);
            return list;
        }

        public void RegisterResult(AccountId id)
        {
            // A successful registration leaves the account logged in, exactly as a login does.
            LoginResult(id);
        }

        public void LoginResult(AccountId id)
        {
            buddyId = id;
            loggedIn = true;
            Done(Result.Success, Error.Success);
        }

        public void LoggedOut()
        {
            // Clears only the flag; Status is left for Tick to finish the logout.
            loggedIn = false;
        }

        public void Fail(Error error, Dictionary<byte, object> serverParameters)
        {
            // Only Kicked clears LoggedIn; other errors leave it as it was. The server parameters
            // are not used.
            if (error == Error.Kicked)
                loggedIn = false;
            Done(Result.Failure, error);
        }
    }
}
