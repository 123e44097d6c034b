namespace Microsoft.Xna.Framework.Net
{
    // enumeration of possible operations, that can occurr during the lifetime of the game.
    // this enum is a byte based type, which is used to decode work required by teh receive loop function internal
    // for any server data that is being received.
    internal enum ServerMessageType : byte
    {
        /// <summary>
        /// Sent as a byte to pick the handler for server data. The numbers must match the server
        /// and must not be reordered.
        /// </summary>
        GetGames = 0,
        PublishGame = 1,
        UpdateGameHumanPlayersCount = 2,
        RemoveGame = 3,
        RequestIntroduction = 4,
        RequestPasswordReset = 5,
        PublishGameResponse = 6,
        GetGamesResponse = 7,
        RequestIntroductionResponse = 8,
        RequestPasswordResetResponse = 9,
        ConnectToPeer = 10,
        PingUnknownPeer = 11,
        GamerLogon = 12,
        GamerLogonResponse = 13,
        GamerLogout = 14,
        CreateGamer = 15,
        CreateGamerResponse = 16,
        EditGamer = 17,
        EditGamerResponse = 18,
        UpdateGamer = 19,
        UpdateGamerResponse = 20,
        AddUpdateGamerData = 21, //no json exchange
        Log = 22,
        GetServerStatistics = 23, //no json
        ServerStatisticsResponse = 24,
        RequestProfile = 25,
        RequestProfileResponse = 26,
        LoginSteamUser = 27,
        LoginSteamUserResponse = 28,
        UpdateGameProperties = 29,
        ChatSubscribe = 30,
        ChatUnsubscribe = 31,
        ChatMessage = 32,
        GetLeaderboardData = 33,
        LeaderboardData = 34,
        PostMatchResults = 35
    }
}
