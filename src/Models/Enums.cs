/*
 * Declares the model enumerations, including VisitorLocation, the tag that the analytics endpoints
 * filter visitor records by.
 */
namespace HollywoodQuizServer.Models
{
    public enum GamePlayerScoreType
    {
        Regular,
        Joker
    }

    /// <summary>
    /// Explicit numbers fix each value regardless of declaration order, so Started is 3 even though
    /// it is listed after 93.
    /// </summary>
    public enum GameStateType
    {
        Current = 0,
        PendingInitData = 1,
        WaitingForPlayers = 5,
        CrashedAfterStarted = 93,
        Started = 3,
        Finishied = 99
    }
    public enum UserRoles
    {
        Player,
        Admin
    }

    /// <summary>
    /// Analytics queries match records on these exact values.
    /// </summary>
    public enum VisitorLocation
    {
        EnterGame = 3,
        InGame = 4,
        InGameDisconnected = 6,
        VisitorChat = 8
    }

    public enum WonTierType
    {
        FirstTierCashPrice = 1,
        SecondTierCashPrice = 2,
        NoCashPrice = 3
    }
}
