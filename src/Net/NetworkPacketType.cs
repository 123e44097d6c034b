namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Sent as the first byte of each packet, so the values are part of the wire format and must
    /// not be renumbered.
    /// </summary>
    internal enum NetworkPacketType : byte
    {
        GameData = 0,//normal xna game data sent between players in session

        // package up game duration and results and send to creator (host) who is resposnible for uploading
        // finished packets with game duration to results and set game to ended.
        StartGame = 1,
        EndGame = 2,

        // these on a network gamer (local or remote) players can send these to the host player
        // when todoing things like joining a session, removing a session (if host) from the list, or
        // looking at the list of sessions.
        AvaliableSessionInfoRequest = 3,
        AvaliableSessionInfoResponse = 4,
        JoinSession = 5,
        JoinSessionResponse = 6,

        // used peer to peer (responses sent back via host)  inside network session so they can addUpdate/remove
        // drop machines and players from network session.
        NewMachine = 7,
        DropMachine = 8,

        // when a local player or remote play joins and leaves a pssion.
        NewGamer = 9,
        DropGamer = 10,
        NotifyIsReadyChanged = 11,
        ResetIsReady = 12,

        /// <summary>
        /// Sits at the top of the byte range, apart from the session packet types that start at 0.
        /// </summary>
        ServerMessage = 255,

    }
}
