/*
 * Defines the outcome and progress enums that the client interfaces report through their Status
 * and Result properties. Each of the six status enums starts at Idle and ends at Done, with the
 * stages of an account, client, host startup, running host or matchmaking operation in between.
 */
using System;

namespace MagickaServer.Client
{
    /// <summary>
    /// Failure has the value 0, so a Result that was never assigned reads as Failure rather than
    /// Success.
    /// </summary>
    public enum Result
    {
        Failure,
        Success,
        Aborted
    }

    public enum AccountStatus
    {
        Idle,
        Registering,
        LoggingIn,
        LoggingOut,
        Done
    }

    public enum ClientStatus
    {
        Idle,
        QuickPlaySetup,
        QuickPlaySearch,
        QuickPlayJoining,
        QuickPlayCreating,
        QuickPlayStartingServer,
        QuickPlayWaitingForMasterServer,
        QuickPlayWaitingForPhotonServer,
        BuddySearchSetup,
        BuddySearchWorking,
        BuddyJoinSetup,
        BuddyJoinWorking,

        /// <summary>
        /// Members take implicit sequential values, so these obsolete entries stay in place to keep
        /// GameSearchSetup, GameSearchWorking and Done at their existing numbers; any use of them
        /// raises a compiler warning.
        /// </summary>
        [Obsolete]
        ReJoinSetup,
        [Obsolete]
        ReJoinWorking,

        GameSearchSetup,
        GameSearchWorking,

        Done
    }

    public enum HostStartupStatus
    {
        Idle,
        Setup,
        PrivateStarting,
        PrivateWaitingForMasterServer,
        PrivateWaitingForPhotonServer,
        PublicStarting2,
        PublicWaitingForMasterServer,
        PublicWaitingForPhotonServer,
        Done
    }

    public enum HostRunningStatus
    {
        Idle,
        GameRunning,
        SendingJoinedMessage,
        SendingLeftMessage,
        SendingSlotUpdatedMessage,
        SendingStateChangeMessage,
        SendingGentlemanMessage,
        SendingJerkMessage,
        GameReconnectingToPhoton,
        ShuttingDown,
        Done
    }

    public enum MatchmakingHostStatus
    {
        Idle,
        CreatingGame,
        UpdatingJoin,
        UpdatingLeave,
        UpdatingSlots,
        RemovingGame,
        ChangeState,
        RebuildingGame,
        UpdatingGentlemen,
        UpdatingJerks,
        Done
    }

    public enum MatchmakingClientStatus
    {
        Idle,
        QuickPlaySearch,
        BuddySearch,
        GameSearch,
        UpdatingJoin,
        UpdatingLeave,
        Done
    }
}
