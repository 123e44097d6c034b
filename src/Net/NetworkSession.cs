/*
 * Runs one multiplayer session at a time over a FalconUDP peer and acts as the lobby-server client
 * for internet games, logon, accounts, chat, statistics and leaderboards. Network state is static:
 * one FalconPeer, the current Instance, and one pending callback per asynchronous operation, each
 * cleared when it completes. Every received packet enters ProcessReceivedPacket, which dispatches
 * on its first byte to the session or to ProcessServerMessage. A join chains find, join request,
 * the host's member list and direct peer connections, which wait in networkMachinesJustFullyJoined
 * until Read adds them. __PumpFalconPeer drives the peer while no session exists, Update once one
 * does.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Audio;
using FalconUDP;
using System.Net;
using Microsoft.Xna.Framework.Resources;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Only one session may exist at a time: the constructor throws while Instance is set. Instance
    /// is assigned only when a create or join has succeeded (CreateAsync, PublishGameResponse,
    /// ProcessJoinSessionResponse) and is cleared again by Dispose, so a session waiting for the
    /// server's publish reply is not yet Instance.
    /// </summary>
    public sealed class NetworkSession
    {
        /// <summary>
        /// PreviousGamers is trimmed from the front as soon as an add makes it reach this count, so
        /// after the trim it holds 99 entries; see _RemoveNetworkGamer.
        /// </summary>
        public const int MaxPreviousGamers = 100;
        /// <summary>
        /// Upper bound the constructor enforces for maxGamers; gamer counts and limits are also
        /// written into several packets as single bytes.
        /// </summary>
        public const int MaxSupportedGamers = 31;

        /// <summary>
        /// QoS ping pacing for found sessions in __PumpFalconPeer: a host that answered the last
        /// ping is pinged again after 4 seconds, one that did not answer is re-pinged after
        /// MaxPeriodBetweenQoSPings, 4 + 4 = 8 seconds.
        /// </summary>
        private static readonly TimeSpan MinPeriodBetweenQoSPings = TimeSpan.FromSeconds(4);
        private static readonly TimeSpan MaxPeriodBetweenQoSPings = MinPeriodBetweenQoSPings.Add(MinPeriodBetweenQoSPings);

        /// <summary>
        /// Once a found session's NumberOfPings is greater than this, __PumpFalconPeer stops
        /// pinging its host.
        /// </summary>
        private const int MaxQoSPings = 4;

        /// <summary>
        /// Length of the system-link broadcast discovery; find and join each time out after twice
        /// this, 2 + 2 = 4 seconds, measured on the FalconPeer clock in __PumpFalconPeer.
        /// </summary>
        private static TimeSpan discoverTimeout = TimeSpan.FromSeconds(2);
        private static TimeSpan findTimeout = discoverTimeout.Add(discoverTimeout);
        private static TimeSpan joinTimeout = discoverTimeout.Add(discoverTimeout);

        /// <summary>
        /// Ports and server endpoint used when the peer is created or the server joined;
        /// SetEndPoints replaces all three, and a new local port only applies the next time
        /// CreateAndStartFalconPeer runs.
        /// </summary>
        private static int localPort = 37896;
        private static int remotePort = 37896;
        private static IPEndPoint serverIPEndPoint = new IPEndPoint(IPAddress.Loopback, 37897);
        /// <summary>
        /// Timeout and signal count passed to every punch-through and every assisted punch-through
        /// in this class.
        /// </summary>
        private static TimeSpan punchThroughTimeout = TimeSpan.FromSeconds(2);
        private static int punchThroughNumberOfSignals = 6;
        /// <summary>
        /// Join password for system-link peers and the base of the internet host's password;
        /// SetUniqueGameName replaces it.
        /// </summary>
        private static string uniqueGameName = "TODO";

        /// <summary>
        /// Shared scratch buffer for the join and leave notices built in Read and DropMachine; each
        /// clears it before use.
        /// </summary>
        internal static StringBuilder stringBuilder = new StringBuilder();

        /// <summary>
        /// Password passed to TryJoinPeerAsync whenever the lobby server is joined.
        /// </summary>
        internal const string ServerPass = "<server-password>";
        /// <summary>
        /// Appended to uniqueGameName as the visibility password of an internet-session host;
        /// PunchThroughToHostOfServerGameCallback joins the host with the same suffix.
        /// </summary>
        private const string ServerGameHostPassModifier = "SG";
        /// <summary>
        /// State of a pending internet create: the session built by CreateAsync but not yet
        /// Instance, its callback and its password. Held until PublishGameResponse arrives or
        /// CreateConnectToServerCallback reports a failed connect.
        /// </summary>
        private static NetOperationCallback<NetworkSession> createSessionCallback;
        private static NetworkSession createSessionSession;
        private static string createSessionPassword;
        /// <summary>
        /// State of the single find allowed at a time. A non-null findAvaliableSessionsCallback
        /// marks a find in progress; the discovery, join and response handlers check it and do
        /// nothing once it is null.
        /// </summary>
        private static NetworkSessionType findAvaliableSessionType;
        private static int findAvaliableSessionsMaxLocalGamers;
        private static FindAvaliableSessionsCallback findAvaliableSessionsCallback;
        private static NetworkSessionProperties findAvaliableSessionsSearchProperties;
        private static string findAvaliableSessionHostNameFilter;
        /// <summary>
        /// Sessions collected by the current or last find. It keeps driving QoS pinging in
        /// __PumpFalconPeer after the find completes, until the constructor sets it to null.
        /// </summary>
        private static AvailableNetworkSessionCollection foundAvaliableSessions;
        private static TimeSpan findAvaliableSessionEllapsedAtStart;
        /// <summary>
        /// State of the single join allowed at a time. A non-null joinSessionCallback marks a join
        /// in progress; the completion paths copy it, null it, then invoke the copy so the handler
        /// may start something new.
        /// </summary>
        private static AvailableNetworkSession avaliableSessionJoining;
        private static JoinNetworkSessionCallback joinSessionCallback;
        private static TimeSpan joinSessionEllapsedAtStart;
        /// <summary>
        /// Machines known to be in the session but without a direct FalconPeer connection yet;
        /// OnFalconPeerAdded removes one when a connection carrying its machine id arrives.
        /// </summary>
        private static int numOfNewMachinesStillToJoin;
        private static List<NetworkMachine> networkMachinesPendingFalconJoin;
        /// <summary>
        /// Pairs of (origin machine id, FalconPeer id) for members that connected to us before the
        /// host's join response told us about their machine; ProcessJoinSessionResponse matches
        /// them by machine id, and the constructor keeps these peers while pruning.
        /// </summary>
        private static List<Tuple<int, int>> networkMachinesPendingJoinSessionResponse;
        /// <summary>
        /// Machines whose connection is complete but whose gamers are not yet in the session; Read
        /// dequeues them into RemoteMachines. JoinAsync replaces it with an empty queue for each
        /// join.
        /// </summary>
        private static Queue<NetworkMachine> networkMachinesJustFullyJoined = new Queue<NetworkMachine>();
        /// <summary>
        /// Combined delegate of every caller waiting on ConnectToServerAsync; see that method.
        /// </summary>
        private static NetOperationCallback<object> connectToServerCallback;

        /// <summary>
        /// Id counters. Local gamer ids count up from 1, remote ones from the number of signed-in
        /// gamers plus 1, and remote machine ids from 1 because the host's own machine is 0.
        /// Example: a host with 2 signed-in gamers gives them ids 1 and 2, and the first remote
        /// gamer gets 3.
        /// </summary>
        private int remoteGamerIdCount;
        private int localGamerIdCount;
        private int maxLocalGamers;
        private int networkMachineIdCount;
        private NetworkMachine localNetworkMachine;
        /// <summary>
        /// Host-only list of ping jobs requested by the server and advanced by Read; it stays null
        /// on a non-host session.
        /// </summary>
        private List<PingUnkownPeerTask> pingUnkownPeerTasks;

        /// <summary>
        /// Set by SetGameVersion; written into logon, games and publish messages and passed when
        /// deserializing version-dependent server replies.
        /// </summary>
        internal static ushort gameVersion;

        private static NetOperationCallback<object> requestPasswordResetCallback;

        #region serverCallbacks

        /// <summary>
        /// Falcon peer id of the lobby server connection, or -1 when not connected; 0 is a valid
        /// peer id, so it cannot mark the disconnected state.
        /// </summary>
        private static int serverFalconPeerId;
        /// <summary>
        /// Setting this is how server connection state changes: any value above -1 marks the server
        /// connected; -1 runs the disconnect handling before clearing IsConnectedToServer. In both
        /// cases serverConnectionChangedCallback then receives the new state.
        /// </summary>
        private static int ServerFalconPeerId
        {
            get { return NetworkSession.serverFalconPeerId; }
            set
            {
                NetworkSession.serverFalconPeerId = value;
                if (value > -1) 
                    NetworkSession.IsConnectedToServer = true;
                else
                {
                    // Notifies only on a real transition, i.e. when the server was connected
                    // before this call.
                    if (IsConnectedToServer) Guide.Notify(NotificationPosition.BottomCenter, Strings.GuideNotify_ServerDisconnected);

                    // Inside a session the sign-out is deferred to Dispose through
                    // wasConnectionToServerLost; outside one every signed-in gamer is removed at
                    // once. Nothing is done while the guide is exiting.
                    if (!Guide.IsExiting && IsConnectedToServer)
                    {
                        if (NetworkSession.Instance != null)
                        {
                            wasConnectionToServerLost = true;
                        }
                        else
                        {
                            // Always removes index 0; the loop ends only if RemoveSignedInGamer
                            // takes the gamer out of SignedInGamers.
                            while (Gamer.SignedInGamers.Count > 0)
                            {
                                SignedInGamer.RemoveSignedInGamer(Gamer.SignedInGamers[0], true);
                            }
                        }
                    }
                    NetworkSession.IsConnectedToServer = false;
                }

                if (NetworkSession.serverConnectionChangedCallback != null)
                    NetworkSession.serverConnectionChangedCallback.Invoke(NetworkSession.IsConnectedToServer);
            }
        }

        /// <summary>
        /// Set when the server connection drops during a session; Dispose signs out every gamer and
        /// resets it.
        /// </summary>
        private static bool wasConnectionToServerLost;

        /// <summary>
        /// Optional handlers registered through the Set...Callback methods; each may be null and is
        /// checked before use.
        /// </summary>
        private static ChatMessageCallback chatMessageCallback;
        private static ServerStatisticsCallback serverStatisticsCallback;
        private static ServerConnectionChanged serverConnectionChangedCallback;

        /// <summary>
        /// The pending edit request is kept so the EditGamerResponse handler can apply the new
        /// gamertag and email to the matching signed-in gamer.
        /// </summary>
        private static EditGamerMessage editGamerRequestMsg;
        private static Action<bool, string> editGamerResponseCallback;

        /// <summary>
        /// One-shot handler for the next LeaderboardData reply; nulled after it runs.
        /// </summary>
        private static Action<LeaderboardValues> getLeaderboardDataCallback;

        #endregion

        internal static string UniqueGameName
        {
            get { return uniqueGameName; }
        }

        /// <summary>
        /// Remote machines fully in the session; a machine enters only when Read drains
        /// networkMachinesJustFullyJoined and leaves only through DropMachine.
        /// </summary>
        internal List<NetworkMachine> RemoteMachines { get; private set; } 

        /// <summary>
        /// PlayerMatch and Ranked sessions go through the lobby server and use punch-through; every
        /// other type does not.
        /// </summary>
        internal bool IsInternetGame
        {
            get
            {
                return SessionType == NetworkSessionType.PlayerMatch || SessionType == NetworkSessionType.Ranked;
            }
        }

        /// <summary>
        /// Shared by all sessions and server operations; null until CreateAndStartFalconPeer
        /// succeeds and again after StopFalconPeerIfStarted.
        /// </summary>
        internal static FalconPeer FalconPeer { get; private set;}
        internal static NetworkSession Instance { get; private set; }
        public static bool IsConnectedToServer { get; private set; }
        public GamerCollection<NetworkGamer> AllGamers { get; private set; }
        public GamerCollection<LocalNetworkGamer> LocalGamers { get; private set; }
        public GamerCollection<NetworkGamer> PreviousGamers { get; private set; }
        public GamerCollection<NetworkGamer> RemoteGamers { get; private set; }
        /// <summary>
        /// Always reports false; OnFalconPeerDropped reads it when the host's machine drops.
        /// </summary>
        public bool AllowHostMigration
        {
            get
            {
                return false;
            }
            set
            {
                throw new NotImplementedException();
            }
        }
        /// <summary>
        /// When false, StartGame turns visibility off so the running game no longer accepts
        /// newcomers.
        /// </summary>
        public bool AllowJoinInProgress { get; set; }
        /// <summary>
        /// Read from FalconPeer statistics, which CreateAndStartFalconPeer starts collecting.
        /// </summary>
        public int BytesPerSecondReceived
        {
            get
            {
                return FalconPeer.Statistics.BytesReceivedPerSecond;
            }
        }
        public int BytesPerSecondSent
        {
            get
            {
                return FalconPeer.Statistics.BytesSentPerSecond;
            }
        }
        public bool IsHost { get; private set; }
        /// <summary>
        /// Returns true when AllGamers is empty.
        /// </summary>
        public bool IsEveryoneReady
        {
            get
            {
                foreach (NetworkGamer gamer in AllGamers)
                {
                    if (!gamer.IsReady)
                        return false;
                }
                return true;
            }
        }
        public NetworkGamer Host { get; private set; }
        public int MaxGamers { get; private set; }
        public int PrivateGamerSlots { get; private set; }
        public NetworkSessionProperties SessionProperties { get; private set; }
        public NetworkSessionState SessionState { get; private set; }
        public NetworkSessionType SessionType { get;	private set; }
        public bool IsDisposed { get; private set; }
        /// <summary>
        /// These three forward to the peer's simulation settings, so they affect every connection,
        /// the server's included.
        /// </summary>
        public TimeSpan SimulatedLatency
        {
            get { return FalconPeer.SimulateDelayTimeSpan; }
            set { FalconPeer.SimulateDelayTimeSpan = value; }
        }
        public TimeSpan SimulateJitter
        {
            get { return FalconPeer.SimulateDelayJitterTimeSpan; }
            set { FalconPeer.SimulateDelayJitterTimeSpan = value; }
        }
        public float SimulatedPacketLoss
        {
            get { return (float)FalconPeer.SimulatePacketLossChance; }
            set { FalconPeer.SimulatePacketLossChance = value; }
        }

        public event EventHandler<GameEndedEventArgs> GameEnded;
        /// <summary>
        /// Backing delegate for GamerJoined; Dispose clears it.
        /// </summary>
        private event EventHandler<GamerJoinedEventArgs> gamerJoined;
        public event EventHandler<GamerJoinedEventArgs> GamerJoined
        {
            // A new subscriber is called at once for every gamer already in AllGamers, so late
            // subscribers still see earlier joins. Example: subscribing while 3 gamers are present
            // fires the handler 3 times before add returns.
            add
            {
                gamerJoined += value;
                for (int i = 0; i < AllGamers.Count; i++)
                    value(this, new GamerJoinedEventArgs(AllGamers[i]));
            }
            remove { gamerJoined -= value; }
        }
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<GameStartedEventArgs> GameStarted;
        public event EventHandler<HostChangedEventArgs> HostChanged;
        public event EventHandler<InviteAcceptedEventArgs> InviteAccepted;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;
        public event EventHandler<WriteLeaderboardsEventArgs> WriteArbitratedLeaderboard;
        public event EventHandler<WriteLeaderboardsEventArgs> WriteTrueSkill;
        public event EventHandler<WriteLeaderboardsEventArgs> WriteUnarbitratedLeaderboard;

        /// <summary>
        /// Validates the limits, prepares the shared FalconPeer and, for a host, builds the local
        /// machine with id 0 and its gamers. A joining client passes isHost false and
        /// maxLocalGamers equal to the ids the host granted; ProcessJoinSessionResponse then
        /// creates its local machine and gamers. Instance is not set here.
        /// </summary>
        private NetworkSession(NetworkSessionType sessionType, int maxLocalGamers, int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties, bool isHost)
        {
            if (NetworkSession.Instance != null)
                throw new InvalidOperationException("There can only be one session at any time. Call Dispose() on existing session.");

            if (maxLocalGamers < 1)
                throw new ArgumentOutOfRangeException("maxLocalGamers");

            if(maxGamers < 1 || maxGamers > MaxSupportedGamers)
                throw new ArgumentOutOfRangeException("maxGamers");

            if (privateGamerSlots < 0 || privateGamerSlots > maxGamers)
                throw new ArgumentOutOfRangeException("privateGamerSlots");

            // Internet sessions need at least one gamer signed in online.
            if (sessionType == NetworkSessionType.PlayerMatch || sessionType == NetworkSessionType.Ranked)
            {
                if (!SignedInGamer.IsAnyGamerSignedInToLive)
                    throw new InvalidOperationException(string.Format("cannot create SessionType: {0}, without any gamers signed-in online", sessionType.ToString()));
            }

            this.maxLocalGamers = maxLocalGamers;
            MaxGamers = maxGamers;
            PrivateGamerSlots = privateGamerSlots;
            // With n signed-in gamers the host's local ids are 1..n, so starting the remote
            // counter at n makes remote ids begin at n + 1.
            remoteGamerIdCount = Gamer.SignedInGamers.Count;
            if (sessionProperties == null)
                sessionProperties = new NetworkSessionProperties();
            SessionProperties = sessionProperties;
            SessionType = sessionType;
            IsHost = isHost;
            AllGamers = new GamerCollection<NetworkGamer>();
            RemoteGamers = new GamerCollection<NetworkGamer>();
            LocalGamers = new GamerCollection<LocalNetworkGamer>();
            PreviousGamers = new GamerCollection<NetworkGamer>();

            RemoteMachines = new List<NetworkMachine>();
            IsDisposed = false;
            SessionState = NetworkSessionState.Lobby;

            #region Create or join FalconPeer 
            
            // Network sessions prepare the peer differently depending on whether a join is in
            // progress.
            if (sessionType != NetworkSessionType.Local)
            {
                // Joining: keep only the host being joined, the server and peers already recorded
                // in networkMachinesPendingJoinSessionResponse; every other peer, such as hosts
                // contacted during the find, is removed.
                if (joinSessionCallback != null)
                {
                    foreach (KeyValuePair<int, IPEndPoint> peer in FalconPeer.GetAllRemotePeers())
                    {
                        if (peer.Key != avaliableSessionJoining.FalconPeerId && peer.Key != NetworkSession.ServerFalconPeerId)
                        {
                            if (networkMachinesPendingJoinSessionResponse != null)
                            {
                                if (networkMachinesPendingJoinSessionResponse.Exists(tuple => tuple.Item2 == peer.Key))
                                    continue;
                            }

                            FalconPeer.RemovePeer(peer.Key);
                        }
                    }
                }
                else
                {
                    // Creating: start a peer if none exists, reuse it on the same port after
                    // dropping all but the server, or restart it when SetEndPoints changed the
                    // port.
                    if (FalconPeer == null)
                        CreateAndStartFalconPeer(localPort);
                    else if (FalconPeer.Port == localPort)
                    {
                        //reset to using same port so remove all peers but server connection
                        FalconPeer.RemoveAllPeersExcept(ServerFalconPeerId);
                    }
                    else
                    {
                        StopFalconPeerIfStarted();
                        CreateAndStartFalconPeer(localPort);
                    }
                }
            }
            else if (FalconPeer == null)
                CreateAndStartFalconPeer(localPort);

            // Ends QoS pinging of sessions found by an earlier find.
            foundAvaliableSessions = null;
            #endregion

            if (isHost)
            {
                this.localNetworkMachine = NetworkMachine.CreateLocalNetworkMachine(this, 0);

                foreach (SignedInGamer gamer in Gamer.SignedInGamers)
                {
                    int gamerId;
                    // Hidden gamers always get an id; visible ones only while LocalGamers is below
                    // maxLocalGamers.
                    if (this.TryGetNewGamerId(true, gamer.IsHidden, out gamerId))
                    {
                        // The first non-guest signed-in gamer becomes the host; if every signed-in
                        // gamer is a guest, Host stays null.
                        LocalNetworkGamer networkGamer = new LocalNetworkGamer(this, gamer, gamerId, this.Host == null && !gamer.IsGuest);
                        networkGamer.IsHidden = (gamer.SignInOptions & SignInOptions.Hidden) == SignInOptions.Hidden;
                        if (this.Host == null && !networkGamer.IsGuest)
                            this.Host = networkGamer;
                        this.AddLocalNetworkGamer(networkGamer);
                    }
                }

                if (sessionType != NetworkSessionType.Local)
                {
                    // make game visible
                    bool visible = sessionType == NetworkSessionType.PlayerMatch || sessionType == NetworkSessionType.Ranked;
                    // Internet hosts advertise with the suffixed password that joiners use after
                    // punch-through; system-link hosts use the bare game name that discovered
                    // peers join with.
                    string pass = visible ? uniqueGameName + ServerGameHostPassModifier : uniqueGameName;
                    FalconPeer.SetVisibility(true, pass, !visible, visible);
                }

                // Created only for hosts, matching Read, which touches the list only when IsHost.
                this.pingUnkownPeerTasks = new List<PingUnkownPeerTask>();
            }
        }

        #region internal and private setup methods

        /// <summary>
        /// Second step of a system-link find: once the discovered peer accepted our join, ask it
        /// for its session info, but only while the find is still running.
        /// </summary>
        private static void JoinDiscoveredFalconPeerCallback(FalconOperationResult<int> result)
        {
            if (result.Success)
            {
                if (findAvaliableSessionsCallback != null)
                    SendAvaliableSessionRequest(result.ReturnValue);
            }
        }

        /// <summary>
        /// First step of a system-link find: each peer answering discovery is joined with the game
        /// name while the find runs.
        /// </summary>
        private static void OnFalconPeerDiscovered(IPEndPoint ip)
        {
            if (findAvaliableSessionsCallback != null)
                FalconPeer.TryJoinPeerAsync(ip, uniqueGameName, JoinDiscoveredFalconPeerCallback);
        }

        /// <summary>
        /// Linear search of networkMachinesPendingFalconJoin by machine id; machine is null when no
        /// entry matches.
        /// </summary>
        private static bool TryFindNetworkMachinePendingFalconJoin(int machineId, out NetworkMachine machine)
        {
            foreach (NetworkMachine nm in networkMachinesPendingFalconJoin)
            {
                if (nm.Id == machineId)
                {
                    machine = nm;
                    return true;
                }
            }
            machine = null;
            return false;
        }

        /// <summary>
        /// Runs when a peer connection completes. Only a non-host outside a find acts on it, and
        /// only when the payload is exactly two uint16 machine ids, origin then target, as
        /// ProcessNewMachine writes. Example: machine 1 connecting to newcomer 3 sends (1, 3); on
        /// machine 3 the origin is 1.
        /// </summary>
        private static void OnFalconPeerAdded(int falconPeerId, Packet userData)
        {
            if (Instance == null || !Instance.IsHost)
            {
                if (findAvaliableSessionsCallback == null)
                {
                    if (userData != null && userData.BytesRemaining == 4)
                    {
                        int originMachineId = userData.ReadUInt16();
                        int targetMachineId = userData.ReadUInt16();

                        // When the origin id is our own machine, the pending machine is looked up
                        // by the target id.
                        if (Instance != null && NetworkSession.Instance.localNetworkMachine.Id == originMachineId)
                        {
                            // at origin

                            NetworkMachine pendingMachine;
                            if (TryFindNetworkMachinePendingFalconJoin(targetMachineId, out pendingMachine))
                            {
                                networkMachinesPendingFalconJoin.Remove(pendingMachine);
                                pendingMachine.FalconPeerId = falconPeerId;
                                networkMachinesJustFullyJoined.Enqueue(pendingMachine);
                                return;
                            }
                        }
                        else // at any target machine
                        {
                            // Otherwise we are the target: if the host already told us about the
                            // origin machine, its connection is complete now.
                            NetworkMachine pendingMachine;
                            if (TryFindNetworkMachinePendingFalconJoin(originMachineId, out pendingMachine))
                            {
                                pendingMachine.FalconPeerId = falconPeerId;
                                networkMachinesJustFullyJoined.Enqueue(pendingMachine);
                                networkMachinesPendingFalconJoin.Remove(pendingMachine);
                                return;
                            }

                            // The host's join response has not arrived yet, so remember which peer
                            // id belongs to that machine id; ProcessJoinSessionResponse resolves
                            // the pair.
                            if (joinSessionCallback != null) // public join is in progress
                            {
                                networkMachinesPendingJoinSessionResponse.Add(Tuple.Create(originMachineId, falconPeerId));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A server drop resets the server id. A session peer drop removes its machine and, if the
        /// host's gamers were on it, ends the session with HostEndedSession whether or not
        /// AllowHostMigration is set.
        /// </summary>
        private static void OnFalconPeerDropped(int id)
        {
            if (id == ServerFalconPeerId)
            {
                // lost connection to server
                ServerFalconPeerId = -1; // do not set to 0 as this is a valid falconID as FalconPeer are always acend from zero 
            }
            else if (Instance != null && !Instance.IsDisposed)
            {
                foreach (NetworkMachine machine in Instance.RemoteMachines)
                {
                    if (machine.FalconPeerId == id)
                    {
                        Instance.DropMachine(machine.Id);

                        // DropMachine removes the gamers from the session collections but not from
                        // machine.Gamers, so a dropped host is still found here.
                        if (machine.Gamers.Contains(Instance.Host))
                        {
                            if (Instance.AllowHostMigration && Instance.RemoteMachines.Count > 0)
                            {
                                if (NetworkSession.Instance != null)
                                    NetworkSession.Instance.EndSession(NetworkSessionEndReason.HostEndedSession);
                            }
                            else
                            {
                                if (NetworkSession.Instance != null)
                                    NetworkSession.Instance.EndSession(NetworkSessionEndReason.HostEndedSession);
                            }
                        }
                        // Stops enumerating at once because DropMachine has just removed this
                        // machine from RemoteMachines.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Hosts listed by the server are pinged by endpoint, so their pongs arrive here; only the
        /// first pong after each ping is recorded, guarded by ReceivedPongFromLastPing.
        /// </summary>
        private static void OnPongReceivedFromUnknownPeer(IPEndPoint ipEndPoint, TimeSpan roundTripTime)
        {
            if (foundAvaliableSessions != null)
            {
                foreach (AvailableNetworkSession session in foundAvaliableSessions)
                {
                    if (session.IsForIPEndPoint(ipEndPoint))
                    {
                        if (session.ReceivedPongFromLastPing) break;

                        session.QualityOfService.AddRoundTripTime(roundTripTime);
                        session.ReceivedPongFromLastPing = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The same for system-link hosts, which are pinged by peer id.
        /// </summary>
        private static void OnPongReceivedFromPeer(int peerId, TimeSpan roundTripTime)
        {
            if (foundAvaliableSessions == null) return;

            foreach (AvailableNetworkSession session in foundAvaliableSessions)
            {
                if (session.FalconPeerId == peerId)
                {
                    if (session.ReceivedPongFromLastPing) break;

                    session.QualityOfService.AddRoundTripTime(roundTripTime);
                    session.ReceivedPongFromLastPing = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Maps FalconUDP log levels onto the matching level of the game's logger, tagged with the
        /// library name; any other level is ignored.
        /// </summary>
        private static void FalconLog(LogLevel level, string msg)
        {
            switch (level)
            {
                case LogLevel.Debug:
                    Velrovia.Log.Debug("FalconUDP", msg);
                    break;
                case LogLevel.Info:
                    Velrovia.Log.Info("FalconUDP", msg);
                    break;
                case LogLevel.Warn:
                    Velrovia.Log.Warning("FalconUDP", msg);
                    break;
                case LogLevel.Error:
                    Velrovia.Log.Error("FalconUDP", msg);
                    break;
            }
        }

        /// <summary>
        /// Creates the single peer with ProcessReceivedPacket as the handler for incoming data,
        /// starts it, then starts statistics and subscribes the connection events;
        /// StopFalconPeerIfStarted detaches them again.
        /// </summary>
        private static void CreateAndStartFalconPeer(int localPort)
        {
            if (FalconPeer != null)
                throw new InvalidOperationException("FalconPeer already created - did you forget to dispose existing session first?");

            FalconPeer = new FalconPeer(localPort, ProcessReceivedPacket, FalconPoolSizes.Default);
            FalconOperationResult result = FalconPeer.TryStart();

            if (result.Success)
            {
                FalconPeer.StartCollectingStatistics();

                FalconPeer.PeerAdded += OnFalconPeerAdded;
                FalconPeer.PeerDiscovered += OnFalconPeerDiscovered;
                FalconPeer.PeerDropped += OnFalconPeerDropped;
                FalconPeer.PongReceivedFromUnknownPeer += OnPongReceivedFromUnknownPeer;
                FalconPeer.PongReceivedFromPeer += OnPongReceivedFromPeer;
            }
            else
            {
                // Cleared before throwing so a later call can create a peer again instead of
                // hitting the already-created check.
                FalconPeer = null;
                throw new NetworkException("Failed to start: " + result.NonSuccessMessage, result.Exception);
            }
        }

        #endregion

        private void CheckNotDisposed()
        {
            if (IsDisposed)
                throw new ObjectDisposedException("NetworkSession", "Create or Find then Join another NetworkSession");
        }

        #region Send messages to server

        /// <summary>
        /// Every lobby-server message is one type byte followed by the optional serialized body,
        /// sent reliably to the server peer; the packet is returned to the pool right after it is
        /// enqueued.
        /// </summary>
        private static void SendServerMessage(ServerMessageType type, ServerMessage msg)
        {
            Packet packet = FalconPeer.BorrowPacketFromPool();
            packet.WriteByte((byte) type); // NOTE: We could write this into opcode like FalconNotify operation request, gain a single byte but would complicate things out everywhere
            if (msg != null)
                msg.Serialize(packet);

            FalconPeer.EnqueueSendTo(ServerFalconPeerId, SendOptions.ReliableOrdinal, packet);

            FalconPeer.ReturnPacketToPool(packet);
        }

        #endregion

        #region Send messages to clients and server (as host) 

        /// <summary>
        /// Returns to Lobby and raises GameEnded; used by the host's EndGame and on receiving
        /// EndGame from the host.
        /// </summary>
        private void EndPlayingGame()
        {
            SessionState = NetworkSessionState.Lobby;

            if (GameEnded != null)
            {
                GameEndedEventArgs e = new GameEndedEventArgs();
                GameEnded(this, e);
            }
        }

        private void StartPlayingGame()
        {
            SessionState = NetworkSessionState.Playing;

            if (GameStarted != null)
            {
                GameStartedEventArgs e = new GameStartedEventArgs();
                GameStarted(this, e);
            }
        }

        /// <summary>
        /// A packet counts as from the host only if its sender peer id belongs to a remote gamer
        /// flagged as host who is also the session's Host object. Always false on the host itself,
        /// whose Host is local and not in RemoteGamers.
        /// </summary>
        private bool GetIsPacketFromHost(Packet packet)
        {
            for (int i = 0; i < this.RemoteGamers.Count; i++)
            {
                NetworkGamer remoteGamer = this.RemoteGamers[i];
                if (remoteGamer.FalconPeerId == packet.PeerId && remoteGamer.IsHost)
                {
                    if (Object.ReferenceEquals(remoteGamer, this.Host))
                        return true;
                }
            }
            return false;
        }

        #endregion

        #region GamerIds and RemoteMachineIds

        /// <summary>
        /// Grants the next id from the local or remote counter. A visible gamer is refused once the
        /// cap is reached (LocalGamers at maxLocalGamers, or local plus remote gamers at
        /// MaxGamers); hidden gamers bypass the cap. A refusal does not advance the counter.
        /// </summary>
        private bool TryGetNewGamerId(bool isLocal, bool isHidden, out int id)
        {
            if (isLocal)
            {
                if (this.LocalGamers.Count == this.maxLocalGamers && !isHidden)
                {
                    id = -1;
                    return false;
                }
                else 
                {
                    this.localGamerIdCount++;
                    id = this.localGamerIdCount;
                }
            }
            else
            {
                if (this.RemoteGamers.Count + LocalGamers.Count == this.MaxGamers && !isHidden)
                {
                    id = -1;
                    return false;
                }
                else
                {
                    this.remoteGamerIdCount++;
                    id = this.remoteGamerIdCount;
                }
            }
            return true;
        }

        /// <summary>
        /// Grants consecutive ids in list order and stops at the first refusal. The cap reads
        /// collection counts that do not change inside this loop, so a full session stops at the
        /// first visible gamer: details [hidden, visible, hidden] with the remote counter at 4 give
        /// firstGamerId 5 and 1 granted. Returns false only when none is granted.
        /// </summary>
        private bool TryGetNewGamerIds(bool isLocal, List<GamerDetail> details, out int firstGamerId, out int numberOfGamerIdsGranted)
        {
            firstGamerId = -1;
            numberOfGamerIdsGranted = 0;
            int id;
            foreach (GamerDetail detail in details)
            {
                if (!this.TryGetNewGamerId(isLocal, detail.IsHidden, out id))
                    break;
                if (numberOfGamerIdsGranted == 0)
                    firstGamerId = id;
                numberOfGamerIdsGranted++;
            }
            return numberOfGamerIdsGranted > 0;
        }

        /// <summary>
        /// Host-side remote machine ids 1, 2, 3 ... in the order joins are accepted; ids are not
        /// reused.
        /// </summary>
        private int GetNewRemoteNetworkMachineId()
        {
            this.networkMachineIdCount++;
            return this.networkMachineIdCount;
        }

        #endregion

        /// <summary>
        /// Tells the server how many players an internet game has; the count is truncated to a
        /// byte.
        /// </summary>
        private void SendUpdateGamePlayerCount(int playerCount)
        {
            UpdateGameMessage msg = new UpdateGameMessage { NumOfPlayers = (byte)playerCount };
            SendServerMessage(ServerMessageType.UpdateGameHumanPlayersCount, msg);
        }

        /// <summary>
        /// Common add path: AllGamers, then the GamerJoined event; callers add to their own
        /// collection first.
        /// </summary>
        private void _AddNetworkGamer(NetworkGamer gamer)
        {
            this.AllGamers.AddGamer(gamer);

            if (this.gamerJoined != null)
            {
                GamerJoinedEventArgs e = new GamerJoinedEventArgs(gamer);
                this.gamerJoined(this, e);
            }
        }

        /// <summary>
        /// Marks the gamer as left, removes it, raises GamerLeft, then records it in
        /// PreviousGamers, dropping the oldest entry once the count reaches MaxPreviousGamers.
        /// </summary>
        private void _RemoveNetworkGamer(NetworkGamer gamer)
        {
            gamer.HasLeftSession = true;
            this.AllGamers.RemoveGamer(gamer);

            if (this.GamerLeft != null)
            {
                GamerLeftEventArgs e = new GamerLeftEventArgs(gamer);
                this.GamerLeft(this, e);
            }

            this.PreviousGamers.AddGamer(gamer);
            if (this.PreviousGamers.Count == MaxPreviousGamers)
                this.PreviousGamers.RemoveGamerAt(0);
        }

        private void AddRemoteGamer(NetworkGamer gamer)
        {
            this.RemoteGamers.AddGamer(gamer);
            this._AddNetworkGamer(gamer);
        }

        private void RemoveRemoteGamer(NetworkGamer gamer)
        {
            this.RemoteGamers.RemoveGamer(gamer);
            this._RemoveNetworkGamer(gamer);
        }

        /// <summary>
        /// localNetworkMachine must already exist; the constructor and ProcessJoinSessionResponse
        /// create it before adding gamers.
        /// </summary>
        private void AddLocalNetworkGamer(LocalNetworkGamer gamer)
        {
            this.LocalGamers.AddGamer(gamer);
            gamer.Machine = this.localNetworkMachine;
            this.localNetworkMachine.Gamers.AddGamer(gamer);
            this._AddNetworkGamer(gamer);
        }

        /// <summary>
        /// Removes from LocalGamers and AllGamers only; the local machine's Gamers collection is
        /// left as it is.
        /// </summary>
        internal void RemoveLocalNetworkGamer(LocalNetworkGamer gamer)
        {
            this.LocalGamers.RemoveGamer(gamer);
            this._RemoveNetworkGamer(gamer);
        }

        /// <summary>
        /// Game data layout: recipient gamer id, sender gamer id (both uint16), then the payload;
        /// more than 4 bytes must remain, so an empty payload is ignored. The sender must be a
        /// known remote gamer or one on a machine still waiting in networkMachinesJustFullyJoined,
        /// and its machine's round-trip time and responding flag are refreshed from FalconPeer
        /// before delivery.
        /// </summary>
        private void ProcessGameData(Packet packet)
        {
            if (packet.BytesRemaining > 4)
            {
                int recipientId = packet.ReadUInt16();
                int senderId = packet.ReadUInt16();

                NetworkGamer senderNetworkGamer;
                if (NetExtensions.TryFindNetworkGamer(RemoteGamers, senderId, out senderNetworkGamer)
                    || networkMachinesJustFullyJoined.Any(m => NetExtensions.TryFindNetworkGamer(m.Gamers, senderId, out senderNetworkGamer)))
                {
                    FalconUDP.QualityOfService qos = FalconPeer.GetPeerQualityOfService(senderNetworkGamer.FalconPeerId);
                    senderNetworkGamer.Machine.RoundTripTime = qos.RoudTripTime;
                    senderNetworkGamer.Machine.IsNotResponding = qos.IsNotResponding;

                    // Recipient UInt16.MaxValue is delivered to LocalGamers[0] only; with no local
                    // gamers the packet is dropped.
                    if (recipientId == UInt16.MaxValue)
                    {
                        if (LocalGamers.Count > 0)
                        {
                            // The data is copied into a pooled packet that goes into the
                            // recipient's receive queue.
                            Packet receivedPacket = FalconPeer.BorrowPacketFromPool();
                            Packet.Clone(packet, receivedPacket, false);
                            LocalGamers[0].AddReceivedPacket(receivedPacket, senderNetworkGamer);
                        }
                    }
                    else
                    {
                        LocalNetworkGamer localRecipientGamer;
                        // A unicast to an id that is not one of our local gamers is dropped.
                        if (NetExtensions.TryLocalFindNetworkGamer(this.LocalGamers, recipientId, out localRecipientGamer))
                        {
                            Packet receivedPacket = FalconPeer.BorrowPacketFromPool();
                            Packet.Clone(packet, receivedPacket, false);
                            localRecipientGamer.AddReceivedPacket(receivedPacket, senderNetworkGamer);
                        }
                    }
                }
            }
        }

        #region Avaliable sessions request / response

        /// <summary>
        /// Find request: type byte, then a flag and the search properties if any; the host filters
        /// on them in ProcessAvaliableSessionRequest.
        /// </summary>
        private static void SendAvaliableSessionRequest(int falconPeerId)
        {
            Packet packet = FalconPeer.BorrowPacketFromPool();
            packet.WriteByte((byte) NetworkPacketType.AvaliableSessionInfoRequest); // NOTE: We could write this into opcode like FalconNotify operation request, gain a single byte but would complicate things out everywhere
            if (findAvaliableSessionsSearchProperties == null)
                packet.WriteBool(false);
            else
            {
                packet.WriteBool(true);
                findAvaliableSessionsSearchProperties.WriteToPacket(packet);
            }

            FalconPeer.EnqueueSendTo(falconPeerId, SendOptions.ReliableOrdered, packet);
        }

        /// <summary>
        /// Only a host answers, and only when no search properties were sent or ours match them.
        /// </summary>
        private void ProcessAvaliableSessionRequest(Packet packet)
        {
            if (IsHost)
            {

                bool match = true;
                bool hasChecker = packet.ReadBool();

                if (hasChecker)
                {
                    NetworkSessionProperties searchProperties = NetworkSessionProperties.ReadFromPacket(packet);
                    if (this.SessionProperties != null)
                        match = this.SessionProperties.MatchesSearchProperties(searchProperties);
                }
                if (match)
                    SendAvaliableSessionResponse(packet.PeerId);
            }
        }

        /// <summary>
        /// Response layout: host gamertag (UTF-8, size-prefixed), player count and max gamers as
        /// bytes, then a flag and the session properties. Host must be set, as its gamertag is
        /// written first.
        /// </summary>
        private void SendAvaliableSessionResponse(int falconPeerId)
        {
            Packet packet = FalconPeer.BorrowPacketFromPool();
            packet.WriteByte((byte) NetworkPacketType.AvaliableSessionInfoResponse); // NOTE: We could write this into opcode like FalconNotify operation request, gain a single byte but would complicate things out everywhere
            packet.WriteStringPrefixSize(Host.Gamertag, Encoding.UTF8);
            packet.WriteByte((byte)AllGamers.Count);
            packet.WriteByte((byte)MaxGamers);
            bool hasSessionProperties = SessionProperties != null;
            packet.WriteBool(hasSessionProperties);
            if (hasSessionProperties)
                SessionProperties.WriteToPacket(packet);
            FalconPeer.EnqueueSendTo(falconPeerId, SendOptions.ReliableOrdered, packet);
            FalconPeer.ReturnPacketToPool(packet);
        }

        /// <summary>
        /// Builds a SystemLink entry from the host's reply, passing the difference of max and
        /// current players, e.g. 8 - 3 = 5. Ignored after the find has completed; a reply whose
        /// sender endpoint the peer cannot resolve is not listed.
        /// </summary>
        private static void ProcessAvaliableSessionResponse(Packet packet)
        {
            if (findAvaliableSessionsCallback == null) return;

            string hostGamerTag = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            int playerCount = packet.ReadByte();
            int maxPlayers = packet.ReadByte();
            NetworkSessionProperties sessionProperties;
            bool hasSessionProperties = packet.ReadBool();
            if (hasSessionProperties)
                sessionProperties = NetworkSessionProperties.ReadFromPacket(packet);
            else
                sessionProperties = new NetworkSessionProperties();

            AvailableNetworkSession session = new AvailableNetworkSession(packet.PeerId, 
                NetworkSessionType.SystemLink, 
                findAvaliableSessionsMaxLocalGamers, 
                playerCount, 
                maxPlayers - playerCount, 
                0, 
                sessionProperties);

            session.HostGamertag = hostGamerTag;
            IPEndPoint ipEndPoint;
            if (FalconPeer.TryGetPeerIPEndPoint(packet.PeerId, out ipEndPoint))
            {
                session.HostIPEndPoints = new[] {ipEndPoint};
                foundAvaliableSessions.Add(session);
            }
        }

        #endregion

        #region Join session request / response

        /// <summary>
        /// Join request: a byte count of signed-in gamers with their details, then a byte count of
        /// our endpoints. For a server game our public endpoint as the server saw it goes first;
        /// for system link we become visible under the game name so existing members can join us
        /// after the host announces us.
        /// </summary>
        private static void SendJoinSession(AvailableNetworkSession avaliableSession)
        {
            Packet packet = FalconPeer.BorrowPacketFromPool();
            packet.WriteByte((byte) NetworkPacketType.JoinSession); // NOTE: We could write this into opcode like FalconNotify operation request, gain a single byte but would complicate things out everywhere
            packet.WriteByte((byte)Gamer.SignedInGamers.Count);
            foreach (SignedInGamer signedInGamer in Gamer.SignedInGamers)
            {
                GamerDetail gamerDetail = new GamerDetail
                    {
                        Gamertag = signedInGamer.Gamertag, 
                        GamerData = signedInGamer.GamerData,
                        SignInOptions = signedInGamer.SignInOptions
                    };
                gamerDetail.WriteToPacket(packet);
            }

            List<IPEndPoint> localIpEndPoints = FalconPeer.GetLocalIPEndPoints();
            if (avaliableSession.IsServerGame)
            {
                localIpEndPoints.Insert(0, avaliableSession.OurPublicIPEndPoint);
            }
            else
            {
                FalconPeer.SetVisibility(true, uniqueGameName);
            }


            packet.WriteByte((byte)localIpEndPoints.Count);
            foreach (IPEndPoint ipEndPoint in localIpEndPoints)
            {
                packet.WriteIPEndPoint(ipEndPoint);   
            }

            FalconPeer.EnqueueSendTo(avaliableSession.FalconPeerId, SendOptions.ReliableOrdered, packet);
            FalconPeer.ReturnPacketToPool(packet);
        }

        /// <summary>
        /// Host side of a join. Reads the requester's gamers and endpoints, refuses with false plus
        /// result byte 0 when they would exceed MaxGamers or no id is granted, otherwise replies
        /// with the assigned machine id, gamer id range and machine list, queues the new machine
        /// and announces it to the existing machines.
        /// </summary>
        private void ProcessJoinSession(Packet packet)
        {
            if (IsHost) // to be paranoid
            {
                int gamerDetailsCount = packet.ReadByte();
                List<GamerDetail> gamerDetails = new List<GamerDetail>(gamerDetailsCount);
                int publicGamers = 0;
                for (int i = 0; i < gamerDetailsCount; i++)
                {
                    GamerDetail detail = GamerDetail.ReadFromPacket(packet);
                    gamerDetails.Add(detail);
                    if (!detail.IsHidden)
                        publicGamers++;
                }

                int ipEndPointCount = packet.ReadByte();
                List<IPEndPoint> localIpEndPoints = new List<IPEndPoint>(ipEndPointCount);
                for (int i = 0; i < ipEndPointCount; i++)
                {
                    localIpEndPoints.Add(packet.ReadIPEndPoint());
                }

                Packet responsePacket = FalconPeer.BorrowPacketFromPool();
                responsePacket.WriteByte((byte) NetworkPacketType.JoinSessionResponse); // NOTE: We could write this into opcode like FalconNotify operation request, gain a single byte but would complicate things out everywhere

                // do not include machine in player details
                int machineId = 0;
                
                // ok but joining more players would exceed max player limit
                if ( AllGamers.Count + gamerDetails.Count > MaxGamers)
                {
                    // Every requested gamer counts here, hidden or not. Example: 3 in the session,
                    // MaxGamers 4, 2 requested: 5 > 4, so refused.
                    responsePacket.WriteBool(false);
                    responsePacket.WriteByte(0);
                    FalconPeer.EnqueueSendTo(packet.PeerId, SendOptions.ReliableOrdered, responsePacket);
                    return;
                }
                // not possible, should not happen because requestor would know it gets a reject this way already
                int firstGamerId;
                int numGamerIdsGranted;
                if (!TryGetNewGamerIds(false, gamerDetails, out firstGamerId, out numGamerIdsGranted))
                {
                    responsePacket.WriteBool(false);
                    responsePacket.WriteByte(0);
                    FalconPeer.EnqueueSendTo(packet.PeerId, SendOptions.ReliableOrdered, responsePacket);
                    return;
                }
                else // was accepted
                {
                    // we need to punchthrough a random IP for requestor to machines behind simple NAT firewall
                    IPEndPoint publicIp;
                    // The endpoint we see the requester on is put at the front of the list sent to
                    // other members unless it is already in it.
                    if (FalconPeer.TryGetPeerIPEndPoint(packet.PeerId, out publicIp))
                    {
                        bool publicExists = 
                            localIpEndPoints.Exists(
                                ip => ip.Address.Equals(publicIp.Address) && ip.Port == publicIp.Port);
                        
                        if (!publicExists)
                            localIpEndPoints.Insert(0, publicIp);
                    }

                    machineId = GetNewRemoteNetworkMachineId();

                    // Accept layout: true, machine id and first gamer id (uint16), granted count,
                    // max gamers and machine count (bytes), our machine, each remote machine, then
                    // a punch-through Guid for internet sessions. The new machine is not yet in
                    // RemoteMachines, so it is not listed back to itself.
                    responsePacket.WriteBool(true);
                    responsePacket.WriteUInt16((ushort)machineId);
                    responsePacket.WriteUInt16((ushort)firstGamerId);
                    responsePacket.WriteByte((byte)numGamerIdsGranted);
                    responsePacket.WriteByte((byte)MaxGamers);
                    responsePacket.WriteByte((byte)(RemoteMachines.Count + 1));

                    // add our local machine which has gamers created when host
                    this.localNetworkMachine.WriteToPacket(responsePacket);

                    // now add machines with remote gamers who shall already be in session
                    foreach (NetworkMachine machine in this.RemoteMachines)
                    {
                        machine.WriteToPacket(responsePacket);
                    }

                    // The newcomer's gamers take ids firstGamerId, firstGamerId + 1, ... in
                    // request order.
                    List<NetworkGamer> networkGamers = new List<NetworkGamer>(numGamerIdsGranted);
                    
                    for (int i = 0; i < numGamerIdsGranted; i++)
                    {
                        GamerDetail detail = gamerDetails[i];
                        NetworkGamer networkGamer = new NetworkGamer(this, firstGamerId + i, detail.Gamertag, false, false, detail.GamerData);
                        networkGamer.IsHidden = (detail.SignInOptions & SignInOptions.Hidden) == SignInOptions.Hidden;
                        networkGamers.Add(networkGamer);
                    }

                    // The same token goes to the joiner here and to existing members through
                    // SendNewMachine, pairing both sides of each punch-through.
                    Nullable<Guid> punchThroughToken = null;
                    if (SessionType == NetworkSessionType.Ranked || SessionType == NetworkSessionType.PlayerMatch)
                    {
                        punchThroughToken = Guid.NewGuid();
                        responsePacket.WriteGuid(punchThroughToken.Value);
                    }

                    NetworkMachine newMachine = NetworkMachine.CreateRemoteNetworkMachine(this, machineId, packet.PeerId, localIpEndPoints, networkGamers);
                    // Queued so that Read adds the machine and raises the join events.
                    // SendNewMachine goes to RemoteMachines, which the newcomer is not yet part
                    // of, so it is not told about itself.
                    networkMachinesJustFullyJoined.Enqueue(newMachine);
                    FalconPeer.EnqueueSendTo(packet.PeerId, SendOptions.ReliableOrdered, responsePacket);
                    SendNewMachine(newMachine, punchThroughToken);
                }
            }
        }

        /// <summary>
        /// Joiner side of the host's reply. A refusal hides us, clears the pending lists and
        /// reports the result byte. An acceptance creates the session, marks the host and already
        /// connected members as joined, leaves the rest pending, starts assisted punch-throughs for
        /// server games, adds our local gamers and sets Instance before invoking the callback.
        /// </summary>
        private static void ProcessJoinSessionResponse(Packet packet)
        {
            if (joinSessionCallback == null) return;

            bool accepted = packet.ReadBool();
            if (!accepted)
            {
                FalconPeer.SetVisibility(false);
                networkMachinesPendingFalconJoin.Clear();
                networkMachinesPendingJoinSessionResponse.Clear();
                NetworkSessionJoinResult result = (NetworkSessionJoinResult) packet.ReadByte();
                JoinNetworkSessionCallback callback = joinSessionCallback;
                joinSessionCallback = null;
                callback(result, null,null);
            }
            else
            {
                // Reads the accept layout written by ProcessJoinSession. The granted count becomes
                // maxLocalGamers of the session created below; the host accepts only with at least
                // one id, which that constructor requires.
                int machineId = packet.ReadUInt16();
                int firstGamerId = packet.ReadUInt16();
                int numGamerIdsGranted = packet.ReadByte();
                int maxGamers = packet.ReadByte();
                int machineCount = packet.ReadByte();
                
                // create session
                NetworkSession session = new NetworkSession(avaliableSessionJoining.SessionType, numGamerIdsGranted, 
                    maxGamers, 0, avaliableSessionJoining.SessionProperties, false);

                List<IPEndPoint> ipsToPunchThroughTo = new List<IPEndPoint>();

                numOfNewMachinesStillToJoin = 0;
                for (int i = 0; i < machineCount; i++)
                {
                   // The first machine is the host's, as written by ProcessJoinSession, and it is
                   // already connected on this packet's peer.
                   NetworkMachine machine = NetworkMachine.ReadFromPacket(packet, session, -1);
                   if (i == 0)
                   {
                       // the host
                       machine.FalconPeerId = packet.PeerId;
                       networkMachinesJustFullyJoined.Enqueue(machine);
                       session.Host = machine.Gamers.FirstOrDefault(g => g.IsHost);
                   }
                   else
                   {
                       // Server games: every other member must punch through to us, so it is
                       // counted and its endpoints collected. System link: a member that already
                       // connected was recorded by OnFalconPeerAdded and is complete now.
                       bool punchedThrough = false;
                       if (avaliableSessionJoining.IsServerGame)
                       {
                           numOfNewMachinesStillToJoin++;
                           ipsToPunchThroughTo.AddRange(machine.IPEndPoints);
                       }
                       else
                       {
                           for (int j = 0; j < networkMachinesPendingJoinSessionResponse.Count; j++)
                           {
                               Tuple<int, int> pair = networkMachinesPendingJoinSessionResponse[j];
                               int pendingMachineId = pair.Item1;
                               if (pendingMachineId == machine.Id)
                               {
                                   networkMachinesPendingJoinSessionResponse.RemoveAt(j);
                                   networkMachinesJustFullyJoined.Enqueue(machine);
                                   punchedThrough = true;
                                   break;
                               }
                           }
                       }

                       if (!punchedThrough)
                       {
                           networkMachinesPendingFalconJoin.Add(machine);
                       }
                   }
                }

                // The token is read only when there is at least one member besides the host to
                // punch through with.
                if (avaliableSessionJoining.IsServerGame && ipsToPunchThroughTo.Count > 0)
                {
                    Guid punchThroughToken = packet.ReadGuid();
                    FalconPeer.SetVisibility(true, uniqueGameName);
         
                    foreach (IPEndPoint ip in ipsToPunchThroughTo)
                    {
                        FalconPeer.AssistPunchThroughFromAsync(ip, punchThroughTimeout, punchThroughNumberOfSignals,
                            punchThroughToken);
                    }
                }

                session.localNetworkMachine = NetworkMachine.CreateLocalNetworkMachine(session, machineId);

                // Ids follow signed-in order; gamers beyond the granted count stay out. Example: 3
                // signed in, 2 granted from id 7 gives local ids 7 and 8.
                for (int i = 0; i < Math.Min(Gamer.SignedInGamers.Count, numGamerIdsGranted); i++)
                {
                    SignedInGamer signedInGamer = Gamer.SignedInGamers[i];
                    LocalNetworkGamer localNetworkGamer = new LocalNetworkGamer(session, signedInGamer,
                        firstGamerId + i, false);
                    session.AddLocalNetworkGamer(localNetworkGamer);
                }

                NetworkSession.Instance = session;

                JoinNetworkSessionCallback callback = joinSessionCallback;
                joinSessionCallback = null;
                callback(NetworkSessionJoinResult.Success, session, null);
            }
        }
        #endregion

        #region new newMachine

        /// <summary>
        /// Announces the newcomer, plus the punch-through token for internet sessions, to every
        /// existing remote machine with the same packet.
        /// </summary>
        private void SendNewMachine(NetworkMachine newMachine, Nullable<Guid> punchThroughToken)
        {
            Packet packet = FalconPeer.BorrowPacketFromPool();
            packet.WriteByte((byte) NetworkPacketType.NewMachine); // NOTE: We could write this into opcode like FalconNotify operation request, gain a single byte but would complicate things out everywhere
            newMachine.WriteToPacket(packet);
            if (punchThroughToken != null)
                packet.WriteGuid(punchThroughToken.Value);

            foreach (NetworkMachine machine in this.RemoteMachines)
            {
                FalconPeer.EnqueueSendTo(machine.FalconPeerId, SendOptions.ReliableOrdered, packet);
            }
        }

        /// <summary>
        /// Existing member's side of a newcomer announcement, accepted only from the host. The
        /// machine is parked in networkMachinesPendingFalconJoin and we connect to it with our and
        /// its machine ids attached so OnFalconPeerAdded on the newcomer can match us: on each
        /// endpoint directly for system link, or after a punch-through with the host's token for
        /// internet sessions.
        /// </summary>
        private void ProcessNewMachine(Packet packet)
        {
            if (GetIsPacketFromHost(packet)) // don't trust other machines saying you should connect to them instead as host 
                                                 // but we shall trust a host no matter what!
            {
                NetworkMachine newMachine = NetworkMachine.ReadFromPacket(packet, this, FalconPeer.GetEllapsedSinceStarted());
                networkMachinesPendingFalconJoin.Add(newMachine);

                switch (SessionType)
                {
                    default:
                        break;

                    case NetworkSessionType.Local:
                    case NetworkSessionType.LocalWithLeaderboards:
                        // Local sessions take no remote machines, so an announcement there throws.
                        throw new InvalidOperationException();

                    case NetworkSessionType.SystemLink:

                        Packet syn = FalconPeer.BorrowPacketFromPool();
                        syn.WriteUInt16((ushort)this.localNetworkMachine.Id);
                        syn.WriteUInt16((ushort)newMachine.Id);
                        foreach (IPEndPoint ip in newMachine.IPEndPoints)
                            FalconPeer.TryJoinPeerAsync(ip, uniqueGameName, null, syn);
                        FalconPeer.ReturnPacketToPool(syn);

                        break;

                    case NetworkSessionType.PlayerMatch:
                    case NetworkSessionType.Ranked:

                        Guid guid = packet.ReadGuid();
                        FalconPeer.PunchThroughToAsync(newMachine.IPEndPoints, punchThroughTimeout, punchThroughNumberOfSignals, guid,
                            (success, ip) =>
                                {
                                    // On success the punched address is joined with the same
                                    // machine-id payload as in the system-link case.
                                    if (success)
                                    {
                                        Packet ack = FalconPeer.BorrowPacketFromPool();
                                        ack.WriteUInt16((ushort)this.localNetworkMachine.Id);
                                        ack.WriteUInt16((ushort)newMachine.Id);
                                        FalconPeer.TryJoinPeerAsync(ip, uniqueGameName, null, ack);
                                        FalconPeer.ReturnPacketToPool(ack);
                                    }
                                    else
                                    {
                                        // couldn't punch through, so give up, so returns to main menu with error
                                        if (joinSessionCallback != null)
                                            joinSessionCallback(NetworkSessionJoinResult.SessionNotJoinable, null, null);
                                    }
                                });
                                
                        break;
                }
            }
        }
        #endregion

        #region StartGame
        /// <summary>
        /// Host broadcast to each remote machine; receivers act only when GetIsPacketFromHost
        /// accepts it.
        /// </summary>
        private void SendStartGame()
        {
            Packet packet = FalconPeer.BorrowPacketFromPool();
            packet.WriteByte((byte) NetworkPacketType.StartGame); // NOTE: We could write this into opcode like FalconNotify operation request, gain a single byte but would complicate things out everywhere

            foreach (NetworkMachine machine in this.RemoteMachines)
            {
                FalconPeer.EnqueueSendTo(machine.FalconPeerId, SendOptions.ReliableOrdered, packet);
            }
        }

        /// <summary>
        /// Ignored while already Playing, so a repeated StartGame packet raises GameStarted once.
        /// </summary>
        private void ProcessStartGame(Packet packet)
        {
            if(GetIsPacketFromHost(packet))
            {
                if (this.SessionState != NetworkSessionState.Playing)
                    this.StartPlayingGame();
            }
        }
        #endregion

        #region EndGame
        private void SendEndGame()
        {
            Packet packet = FalconPeer.BorrowPacketFromPool();
            packet.WriteByte((byte) NetworkPacketType.EndGame); // NOTE: We could write this into opcode like FalconNotify operation request, gain a single byte but would complicate things out everywhere

            foreach (NetworkMachine machine in this.RemoteMachines)
            {
                FalconPeer.EnqueueSendTo(machine.FalconPeerId, SendOptions.ReliableOrdered, packet);
            }
        }

        private void ProcessEndGame(Packet packet)
        {
            if (GetIsPacketFromHost(packet))
            {
                this.EndPlayingGame();
            }
        }

        /// <summary>
        /// A host-ordered drop; if the id is our own machine, DropMachine ends our session with
        /// RemovedByHost.
        /// </summary>
        private void ProcessDropMachine(Packet packet)
        {
            if (GetIsPacketFromHost(packet))
            {
                int machineId = packet.ReadUInt16();
                this.DropMachine(machineId);
            }
        }

        /// <summary>
        /// Sends the drop order for one machine to every remote machine, the dropped one included
        /// while it is still listed.
        /// </summary>
        internal void SendDropMachine(int machineId)
        {
            Packet packet = FalconPeer.BorrowPacketFromPool();
            packet.WriteByte((byte) NetworkPacketType.DropMachine); // NOTE: We could write this into opcode like FalconNotify operation request, gain a single byte but would complicate things out everywhere
            packet.WriteUInt16((ushort)machineId);
            foreach (NetworkMachine machine in this.RemoteMachines)
            {
                FalconPeer.EnqueueSendTo(machine.FalconPeerId, SendOptions.ReliableOrdered, packet);
            }
        }
        #endregion

        /// <summary>
        /// Sets Ended and raises SessionEnded before disposing, so handlers still see the session
        /// before Dispose clears Instance and the event handlers; an already disposed session is
        /// not disposed again.
        /// </summary>
        internal void EndSession(NetworkSessionEndReason reason)
        {
            SessionState = NetworkSessionState.Ended;
            if (this.SessionEnded != null)
            {
                NetworkSessionEndedEventArgs eventArgs = new NetworkSessionEndedEventArgs(reason);
                this.SessionEnded(this, eventArgs);
            }
            if (!IsDisposed)
                this.Dispose();
        }

        /// <summary>
        /// Removes a remote machine's gamers, raising GamerLeft for each, builds the disconnect
        /// notice, removes the machine, updates the server's player count when hosting an internet
        /// game and drops the connection. An unknown id does nothing; our own id ends the session.
        /// </summary>
        internal void DropMachine(int id)
        {
            if (id == localNetworkMachine.Id)
            {
                this.EndSession(NetworkSessionEndReason.RemovedByHost);
            }
            else
            {
                for (int i = 0; i < RemoteMachines.Count; i++)
                {
                    NetworkMachine machine = RemoteMachines[i];
                    if (machine.Id == id)
                    {
                        NetworkSession.stringBuilder.Clear();
                        for (int j = 0; j < machine.Gamers.Count; j++)
                        {
                            NetworkGamer gamer = machine.Gamers[j];
                            RemoveRemoteGamer(gamer);
                            stringBuilder.Append(gamer.Gamertag);
                            // The last name is followed by a space, the others by a comma and
                            // space, e.g. "Ann, Bo " before the notice text.
                            if (j == machine.Gamers.Count - 1)
                                NetworkSession.stringBuilder.Append(" ");
                            else
                                NetworkSession.stringBuilder.Append(", ");
                        }
                        RemoteMachines.RemoveAt(i);
                        NetworkSession.stringBuilder.Append(Strings.GuideNotify_PlayersDisconnected);

                        if (IsHost && IsInternetGame)
                        {
                            SendUpdateGamePlayerCount(GetNonHiddenPlayerCount());
                        }
                        
                        FalconPeer.RemovePeer(machine.FalconPeerId);
                        Guide.Notify(NotificationPosition.BottomCenter, NetworkSession.stringBuilder.ToString());
                        return;
                    }
                }
            }
        }
        #region ready

        /// <summary>
        /// Applies a readiness change only when it comes from the peer of the gamer's own machine;
        /// changes for local gamers or from other peers are ignored, so no host check is needed.
        /// </summary>
        private static void ProcessNotifyIsReady(Packet packet)
        {
            if (NetworkSession.Instance != null)
            {
                int gamerId = packet.ReadUInt16();
                bool isReady = packet.ReadBool();
                NetworkGamer gamer;
                if (NetExtensions.TryFindNetworkGamer(NetworkSession.Instance.RemoteGamers, gamerId, out gamer)
                    && gamer.FalconPeerId == packet.PeerId)
                {
                    gamer.IsReady = isReady;
                }
            }
        }

        /// <summary>
        /// Layout: gamer id (uint16) and ready flag, sent to every remote machine.
        /// </summary>
        internal void SendNotifyIsReady(NetworkGamer gamer)
        {
            Packet packet = FalconPeer.BorrowPacketFromPool();
            packet.WriteByte((byte) NetworkPacketType.NotifyIsReadyChanged);
            packet.WriteUInt16((ushort)gamer.Id);
            packet.WriteBool(gamer.IsReady);

            foreach (NetworkMachine machine in this.RemoteMachines)
            {
                FalconPeer.EnqueueSendTo(machine.FalconPeerId, SendOptions.ReliableOrdered, packet);
            }
        }

        private void SendResetIsReady()
        {
            Packet packet = FalconPeer.BorrowPacketFromPool();
            packet.WriteByte((byte) NetworkPacketType.ResetIsReady); // NOTE: We could write this into opcode like FalconNotify operation request, gain a single byte but would complicate things out everywhere

            foreach (NetworkMachine machine in this.RemoteMachines)
            {
                FalconPeer.EnqueueSendTo(machine.FalconPeerId, SendOptions.ReliableOrdered, packet);
            }
        }

        /// <summary>
        /// Clears the readiness of every gamer, local ones included, when the host orders it.
        /// </summary>
        private void ProcessResetIsReady(Packet packet)
        {
            if (GetIsPacketFromHost(packet))
            {
                for (int i = 0; i < this.AllGamers.Count; i++)
                {
                    NetworkGamer gamer = this.AllGamers[i];
                    gamer.IsReady = false;
                }
            }
        }

        #endregion

        /// <summary>
        /// Hidden gamers are left out of the count reported to the server.
        /// </summary>
        private int GetNonHiddenPlayerCount()
        {
            int count = 0;
            
            foreach (NetworkGamer player in AllGamers)
            {
                if (!player.IsHidden) count++;
            }

            return count;
        }

        #region public connect methods

        /// <summary>
        /// Last step of reaching an internet host: on success its peer id is stored on the session
        /// being joined and the join request is sent; failure reports SessionNotJoinable.
        /// </summary>
        private static void JoinHostOfServerGameCallback(FalconOperationResult<int>  result)
        {
            if (result.Success)
            {
                avaliableSessionJoining.FalconPeerId = result.ReturnValue;
                SendJoinSession(avaliableSessionJoining);
            }
            else 
            {
                if (joinSessionCallback != null)
                {
                    var callback = joinSessionCallback;
                    joinSessionCallback = null;
                    callback(NetworkSessionJoinResult.SessionNotJoinable, null, null);
                }
            }
        }

        /// <summary>
        /// After the server-arranged punch-through, the host is joined with the suffixed password
        /// it advertises; failure reports SessionNotJoinable.
        /// </summary>
        private static void PunchThroughToHostOfServerGameCallback(bool success, IPEndPoint ip)
        {
            if (success)
            {
                FalconPeer.TryJoinPeerAsync(ip, uniqueGameName + ServerGameHostPassModifier, JoinHostOfServerGameCallback);
            }
            else
            {
                if (joinSessionCallback != null)
                {
                    var callback = joinSessionCallback;
                    joinSessionCallback = null;
                    callback(NetworkSessionJoinResult.SessionNotJoinable, null, null);
                }
            }
        }
        #endregion

        /// <summary>
        /// Records when and how often the host was pinged and waits for a new pong. Server-listed
        /// hosts have no connection, so each listed endpoint is pinged; system-link hosts are
        /// pinged by peer id.
        /// </summary>
        private static void PingAvaliableSessionHost(AvailableNetworkSession session)
        {
            session.EllapsedAtLastPing = FalconPeer.GetEllapsedSinceStarted();
            session.NumberOfPings++;
            session.ReceivedPongFromLastPing = false;
            if (session.IsServerGame)
            {
                foreach (var ip in session.HostIPEndPoints)
                {
                    FalconPeer.PingEndPoint(ip);    
                }
            }
            else
            {
                FalconPeer.PingPeer(session.FalconPeerId); // Asking peer about us and QoS    
            }
            
        }

        /// <summary>
        /// Pings the server-requested endpoint and counts it; Read repeats this every Interval
        /// until NumberOfPingsToSend is reached.
        /// </summary>
        private static void PingUnkownPeer(PingUnkownPeerTask task)
        {
            task.EllapsedAtLastPing = FalconPeer.GetEllapsedSinceStarted();
            task.NumberOfPingsSent++;
            FalconPeer.PingEndPoint(task.IPEndPoint);
        }

        /// <summary>
        /// Dispatches lobby-server messages by their type byte, ignoring anything not from the
        /// server peer. Replies to create, find, join, password reset and statistics return early
        /// when no callback is waiting, so late or unrequested replies are dropped.
        /// </summary>
        private static void ProcessServerMessage(Packet packet)
        {
            // ignore any not from server
            if (packet.PeerId != ServerFalconPeerId)
                return;
            ServerMessageType opType = (ServerMessageType) packet.ReadByte();
            switch (opType)
            {
                case ServerMessageType.PublishGameResponse:
                    if (createSessionCallback == null)
                        return;

                    RequestResponseMessage msg = RequestResponseMessage.Deserialize(packet);
                    // Success is the moment an internet session becomes Instance; either way the
                    // pending create state is cleared.
                    if (msg.Success)
                    {
                        NetworkSession.Instance = createSessionSession;
                        NetOperationResult<NetworkSession> result = new NetOperationResult<NetworkSession>(true, null, createSessionSession);
                        createSessionCallback(result);
                    }
                    else
                    {
                        NetOperationResult<NetworkSession> result = new NetOperationResult<NetworkSession>(false, msg.NonSuccessMessage);
                        createSessionCallback(result);
                    }
                    createSessionCallback = null;
                    createSessionSession = null;
                    break;

                case ServerMessageType.GetGamesResponse:
                    if (findAvaliableSessionsCallback == null)
                        return;

                    GetGamesResponseMessage getGamesResponse = packet.ReadGetGamesResponse();
                    if (getGamesResponse.Success)
                    {
                        // Server-listed sessions get peer id -1 because there is no connection to
                        // their host yet; JoinHostOfServerGameCallback fills it in.
                        foreach (GameMessage game in getGamesResponse.Games)
                        {
                            var session =  new AvailableNetworkSession(-1,
                                findAvaliableSessionType,
                                findAvaliableSessionsMaxLocalGamers,
                                game.NumOfPlayers,
                                game.MaxNumPlayers - game.NumOfPlayers,
                                0,
                                game.SessionProperties ?? new NetworkSessionProperties());

                            session.IsServerGame = true;
                            session.HostGamertag = game.Name;
                            session.HostIPEndPoints = game.IPEndPoints;
                            session.OurPublicIPEndPoint = getGamesResponse.RequestorIPEndPoint;
                            session.HasPassword = game.HasPassword;

                            foundAvaliableSessions.Add(session);
                            foundAvaliableSessions.IsMore = getGamesResponse.IsMore;

                            // Marked as already ponged now, so __PumpFalconPeer sends the first
                            // QoS ping after MinPeriodBetweenQoSPings.
                            session.ReceivedPongFromLastPing = true;
                            session.EllapsedAtLastPing = FalconPeer.GetEllapsedSinceStarted();
                        }
                    }
                    
                    // The find completes on the first games response, successful or not, with
                    // whatever was collected.
                    var callback = findAvaliableSessionsCallback;
                    findAvaliableSessionsCallback = null;
                    callback(foundAvaliableSessions);
                    break;

                case ServerMessageType.RequestIntroductionResponse:
                    if (joinSessionCallback == null)
                        return;
                    var requestIntroductionResponse = RequestIntroductionResponseMessage.Deserialize(packet);
                    // The server accepted the introduction and returned a token; punch through to
                    // the host's listed endpoints with it.
                    if (requestIntroductionResponse.Success)
                    {
                        FalconPeer.PunchThroughToAsync(avaliableSessionJoining.HostIPEndPoints,
                            punchThroughTimeout,
                            punchThroughNumberOfSignals,
                            requestIntroductionResponse.Token, PunchThroughToHostOfServerGameCallback);
                    }
                    else
                    {
                        var cb = joinSessionCallback;
                        joinSessionCallback = null;

                        // NOTE: error strings when login fails are defined in en-US and have the format
                        // "$ %0", where $ is the ID of the text to display (0 for incorrect password) and %0
                        // is the attempt number.
                        if (requestIntroductionResponse.NonSuccessMessage == null)
                        {
                            cb(NetworkSessionJoinResult.SessionNotJoinable, null, null);
                        }
                        else
                        {
                            cb(NetworkSessionJoinResult.Failed, null,requestIntroductionResponse.NonSuccessMessage);
                        }
                    }
                    break;

                case ServerMessageType.ConnectToPeer:

                    // The server asks us to take part in a punch-through from a peer's public
                    // endpoint with the given token.
                    ConnectToPeerMessage connectToPeerMessage = packet.ReadConnectToPeer();
                    FalconPeer.AssistPunchThroughFromAsync(connectToPeerMessage.PeerPublicIPEndPoint,
                                                           punchThroughTimeout, punchThroughNumberOfSignals,
                                                           connectToPeerMessage.Token);
                    break;

                case ServerMessageType.GamerLogonResponse:
                    GamerLogonResponseMessage gamerLogonResponseMessage = 
                        GamerLogonResponseMessage.Deserialize(packet, gameVersion);

                    if (SignInScreen.Instance != null)
                        SignInScreen.Instance.ProcessSignInResponse(gamerLogonResponseMessage, false);

                    break;

                case ServerMessageType.CreateGamerResponse:

                    CreateGamerResponse createGamerResponse = CreateGamerResponse.Deserialize(packet);
                    if (SignInScreen.Instance != null)
                        SignInScreen.Instance.ProcessCreateGamerResponse(createGamerResponse);
                    break;

                case ServerMessageType.EditGamerResponse:

                    var editGamerResponse = EditGamerResponse.Deserialize(packet);
                    SignedInGamer mostRecent = null;
               
                    // On success the signed-in gamer with the old gamertag takes the new gamertag
                    // and email from the stored request; the callback runs before local storage is
                    // updated. SendEditGamer must have stored the request.
                    if (editGamerResponse.Success)
                    {
                        foreach (SignedInGamer gamer in Gamer.SignedInGamers)
                        {
                            if (gamer.Gamertag == editGamerRequestMsg.GamertagOld)
                            {
                                mostRecent = gamer;
                                mostRecent.Gamertag = editGamerRequestMsg.GamertagNew;
                                mostRecent.Email = editGamerRequestMsg.Email;
                                break;
                            }
                        }
                    }

                    if (editGamerResponseCallback != null)
                    {
                        editGamerResponseCallback(editGamerResponse.Success, editGamerResponse.NonSuccessMessage);
                        editGamerResponseCallback = null;
                    }

                    if (editGamerResponse.Success && mostRecent != null)
                    {
                        GamersLocalStorage.TryAddOrUpdateStoredGamer(mostRecent, editGamerRequestMsg.GamertagOld);
                    }
                        
                    editGamerRequestMsg = null;

                    break;

                case ServerMessageType.PingUnknownPeer:
                    // Only a host runs ping jobs; the first ping goes out now and Read sends the
                    // rest.
                    if (Instance == null || !Instance.IsHost)
                        return;

                    PingUnkownPeerMessage pingUnkownPeerMessage = PingUnkownPeerMessage.Deserialize(packet);

                    var pingUnkownPeerTask = new PingUnkownPeerTask(pingUnkownPeerMessage.IPEndPoint, pingUnkownPeerMessage.NumOfPings);
                    pingUnkownPeerTask.Interval = TimeSpan.FromMilliseconds(pingUnkownPeerMessage.MillisecondsInterval);

                    PingUnkownPeer(pingUnkownPeerTask);
                    Instance.pingUnkownPeerTasks.Add(pingUnkownPeerTask);
                    break;

                case ServerMessageType.RequestPasswordResetResponse:
                    if (requestPasswordResetCallback == null)
                        return;

                    RequestResponseMessage requestPasswordResetResponseMessage = RequestResponseMessage.Deserialize(packet);
                    // Cleared before invoking, so the handler can start another reset request.
                    var resetCallback = requestPasswordResetCallback;
                    requestPasswordResetCallback = null;

                    if (requestPasswordResetResponseMessage.Success)
                    {
                        resetCallback(NetOperationResult<object>.SuccessResult);
                    }
                    else
                    {
                        resetCallback(new NetOperationResult<object>(false, requestPasswordResetResponseMessage.NonSuccessMessage));
                    }

                    break;

                case ServerMessageType.ServerStatisticsResponse:
                    if (serverStatisticsCallback == null)
                        return;

                    ServerStatisticsResponse serverStatisticsResponse = ServerStatisticsResponse.Deserialize(packet, gameVersion);
                    serverStatisticsCallback(serverStatisticsResponse.SignedInGamerProfiles,
                        serverStatisticsResponse.OnlineGames, 
                        serverStatisticsResponse.TickerText, 
                        serverStatisticsResponse.ChatMessageAgeInSeconds,  
                        serverStatisticsResponse.SecondsUntilNextBonusHour);

                    break;

                case ServerMessageType.RequestProfileResponse:

                    RequestProfileResponse requestProfileResponse = RequestProfileResponse.Deserialize(packet, gameVersion);

                    if (SignInScreen.Instance != null)
                        SignInScreen.Instance.ProcessRequestProfileResponse(requestProfileResponse);

                    break;

                case ServerMessageType.LoginSteamUserResponse:

                    LoginSteamUserResponse loginSteamUserResponse = LoginSteamUserResponse.Deserialize(packet, gameVersion);
                    if (SignInScreen.Instance != null)
                        SignInScreen.Instance.ProcessSignInSteamUserResponse(loginSteamUserResponse, false);
                    break;

                case ServerMessageType.ChatMessage:
                    ChatMessage chatMessage = ChatMessage.Deserialize(packet);
                    if (chatMessageCallback != null)
                        chatMessageCallback(chatMessage.hue, chatMessage.gamerTag, chatMessage.message, chatMessage.time);

                    break;

                case ServerMessageType.LeaderboardData:

                    LeaderboardData lbd = LeaderboardData.Deserialize(packet);

                    // One-shot: cleared after use, so the next request needs a new callback.
                    if (getLeaderboardDataCallback != null)
                    {
                        LeaderboardValues vals = LeaderboardValues.FromLeaderboardData(lbd);
                        getLeaderboardDataCallback(vals);
                        getLeaderboardDataCallback = null;
                    }

                    break;

                // Request types the client sends rather than replies it expects; they are ignored.
                case ServerMessageType.GamerLogon:
                case ServerMessageType.GamerLogout:
                case ServerMessageType.CreateGamer:
                case ServerMessageType.EditGamer:
                case ServerMessageType.UpdateGamer:
                case ServerMessageType.UpdateGamerResponse:
                case ServerMessageType.AddUpdateGamerData:
                case ServerMessageType.Log:
                case ServerMessageType.GetServerStatistics:
                case ServerMessageType.RequestProfile:
                case ServerMessageType.LoginSteamUser:
                case ServerMessageType.GetLeaderboardData:

                default:
                    break;
            }
            
        }

        /// <summary>
        /// Handler given to FalconPeer for every incoming packet. The first byte selects the type;
        /// session packets need a current Instance and are dropped otherwise, while find and join
        /// responses go to static handlers because no session exists yet. Any exception while
        /// reading or handling is caught and the rest of that packet discarded, including the
        /// NewGamer and DropGamer throws.
        /// </summary>
        private static void ProcessReceivedPacket(Packet packet)
        {
            try
            {
                NetworkPacketType type = (NetworkPacketType)packet.ReadByte();
                
                switch (type)
               {
                    case NetworkPacketType.GameData: // NOTE: We could write this into opcode like FalconNotify operation request, gain a single byte but would complicate things out everywhere
                        if (NetworkSession.Instance != null)
                            NetworkSession.Instance.ProcessGameData(packet);
                        break;
                    case NetworkPacketType.StartGame: 
                        if (NetworkSession.Instance != null)
                            NetworkSession.Instance.ProcessStartGame(packet);
                        break;
                    case NetworkPacketType.EndGame:
                         if (NetworkSession.Instance != null)
                            NetworkSession.Instance.ProcessEndGame(packet);
                        break;
                    case NetworkPacketType.AvaliableSessionInfoRequest:
                         if (NetworkSession.Instance != null)
                        NetworkSession.Instance.ProcessAvaliableSessionRequest(packet);
                        break;
                    case NetworkPacketType.AvaliableSessionInfoResponse:
                            NetworkSession.ProcessAvaliableSessionResponse(packet);
                        break;
                    case NetworkPacketType.JoinSession:
                        if (NetworkSession.Instance != null)
                            NetworkSession.Instance.ProcessJoinSession(packet);
                        break;
                    case NetworkPacketType.JoinSessionResponse:
                        NetworkSession.ProcessJoinSessionResponse(packet);
                        break;
                    case NetworkPacketType.DropMachine:
                        if (NetworkSession.Instance != null)
                            NetworkSession.Instance.ProcessDropMachine(packet);
                        break;
                    case NetworkPacketType.NewMachine:
                        if (NetworkSession.Instance != null)
                            NetworkSession.Instance.ProcessNewMachine(packet);
                        break;
                    case NetworkPacketType.NewGamer:
                    case NetworkPacketType.DropGamer:
                        throw new NotImplementedException();
                    case NetworkPacketType.NotifyIsReadyChanged:
                        ProcessNotifyIsReady(packet);
                        break;
                    case NetworkPacketType.ResetIsReady:
                        if (NetworkSession.Instance != null)
                            NetworkSession.Instance.ProcessResetIsReady(packet);
                        break;

                    case NetworkPacketType.ServerMessage:
                        ProcessServerMessage(packet);
                        break;
                } 
                
            }
            catch (Exception)
            {
            }
        }

        #region Server messages
        /// <summary>
        /// Asks the server for games matching the properties and host-name filter for our game
        /// version.
        /// </summary>
        private static void SendGetGamesMessage(NetworkSessionProperties searchProperties, string hostNameFilter)
        {
            GetGamesMessage msg = new GetGamesMessage();
            msg.Version = gameVersion;
            msg.SearchProperties = searchProperties;
            msg.HostNameFilter = hostNameFilter;
            SendServerMessage(ServerMessageType.GetGames, msg);
        }

        /// <summary>
        /// Publishes the pending session. The player count is capped first by MaxGamers, then by
        /// the number of non-hidden signed-in gamers. Example: 3 signed in, 2 hidden, MaxGamers 4:
        /// min(3, 4) = 3, then min(3, 1) = 1.
        /// </summary>
        private static void SendPublishGameMessage(SignedInGamer hostGamer, string password)
        {
            PublishGameMessage msg = new PublishGameMessage
            {
                HasPassword = false,
                LocalIPEndPoints = createSessionSession.localNetworkMachine.IPEndPoints.ToArray(), 
                MaxNumPlayers = (byte)createSessionSession.MaxGamers, 
                CurrentNumPlayers = (byte)Math.Min(Gamer.SignedInGamers.Count, createSessionSession.MaxGamers),
                Name = hostGamer.Gamertag, 
                SessionState = createSessionSession.SessionState, 
                SessionType = createSessionSession.SessionType,
                SessionProperties = createSessionSession.SessionProperties,
                Version = gameVersion,
                Password = password
            };
            msg.CurrentNumPlayers = Math.Min(msg.CurrentNumPlayers, (byte) Gamer.GetNonHiddenCount());
            SendServerMessage(ServerMessageType.PublishGame, msg);
        }

        private static void SendAddUpdateGamerDataMessage(SignedInGamer gamer)
        {
            AddUpdateGamerDataMessage msg = new AddUpdateGamerDataMessage
                                                {
                                                    Gamertag = gamer.Gamertag,
                                                    Code = gamer.Code,
                                                    GamerData = gamer.GamerData
                                                };
            SendServerMessage(ServerMessageType.AddUpdateGamerData, msg);
        }

        /// <summary>
        /// Completes ConnectToServerAsync for every waiting caller at once, since the field may
        /// hold several combined delegates; it is cleared first so a callback can start a new
        /// connect.
        /// </summary>
        private static void ConnectToServerCallback(FalconOperationResult<int> result)
        {
            if (connectToServerCallback == null) return;

            var callback = connectToServerCallback;
            connectToServerCallback = null;

            if (result.Success)
            {
                NetworkSession.ServerFalconPeerId = result.ReturnValue;
                callback(NetOperationResult<object>.SuccessResult);
            }
            else
            {
                NetworkSession.ServerFalconPeerId = -1;
                callback(new NetOperationResult<object>(false, result.NonSuccessMessage));
            }
        }

        /// <summary>
        /// Continues CreateAsync after the server connect: publishes with the first local gamer's
        /// name on success, reports failure otherwise.
        /// </summary>
        private static void CreateConnectToServerCallback(FalconOperationResult<int> result)
        {
            if (!result.Success)
            {
                createSessionCallback(new NetOperationResult<NetworkSession>(false, result.NonSuccessMessage));
            }
            else
            {
                NetworkSession.ServerFalconPeerId = result.ReturnValue;
                SendPublishGameMessage(createSessionSession.LocalGamers[0].SignedInGamer, createSessionPassword);
            }
        }

        /// <summary>
        /// Continues FindAsync after the server connect: a failed connect completes the find with
        /// null instead of a collection.
        /// </summary>
        private static void FindConnectToServerCallback(FalconOperationResult<int> result)
        {
            if (!result.Success)
            {
                if (findAvaliableSessionsCallback != null)
                {
                    var callback = findAvaliableSessionsCallback;
                    findAvaliableSessionsCallback = null;
                    callback(null);
                }
                return;
            }
            
            NetworkSession.ServerFalconPeerId = result.ReturnValue;
            SendGetGamesMessage(findAvaliableSessionsSearchProperties, findAvaliableSessionHostNameFilter);
        }

        private static void DiscoveryCallback(IPEndPoint[] ipsDiscovered)
        {
            // do nothing at the moment
        }

        /// <summary>
        /// Sets the server id on success only; a failure changes nothing.
        /// </summary>
        private static void AutoConnectToServerCallback(FalconOperationResult<int> result)
        {
            if (result.Success)
            {
                NetworkSession.ServerFalconPeerId = result.ReturnValue;
            }
        }
        #endregion

        /// <summary>
        /// Shared by logon and profile requests so both carry the game version and language.
        /// </summary>
        private static GamerLogonMessage CreateGamerLogonMessage(string gamertagOrEmail, byte[] code, string lang)
        {
            GamerLogonMessage msg = new GamerLogonMessage();
            msg.GamerTag = gamertagOrEmail;
            msg.Code = code;
            msg.GameVersion = gameVersion;
            msg.Language = lang;
            return msg;
        }

        #region debug logging
        /// <summary>
        /// Calls are omitted unless the LOGGING symbol is defined.
        /// </summary>
        [Conditional("LOGGING")]
        internal static void Log(Velrovia.IO.LogCategory category, string type, string msg)
        {
            Velrovia.IO.Logger.Log(category, type, msg);
        }
        #endregion

        #region internal server methods

        internal static void SendLogonMessage(string gamertag, byte[] hash, string lang)
        {
            GamerLogonMessage msg = CreateGamerLogonMessage(gamertag, hash, lang);
            SendServerMessage(ServerMessageType.GamerLogon, msg);
        }

        internal static void SendLoginSteamUserMessage(ulong steamId, string langCode)
        {
            LoginSteamUser m = new LoginSteamUser();
            m.SteamId = steamId;
            m.GameVersion = gameVersion;
            m.Language = langCode;
            SendServerMessage(ServerMessageType.LoginSteamUser, m);
        }

        internal static void SendLogoutMessage(string gamertag)
        {
            GamerLogoutMessage msg = new GamerLogoutMessage();
            msg.Gamertag = gamertag;
            SendServerMessage(ServerMessageType.GamerLogout, msg);
        }

        /// <summary>
        /// The request stays in editGamerRequestMsg until the EditGamerResponse handler applies it;
        /// a second call before the reply replaces both the request and the callback.
        /// </summary>
        internal static void SendEditGamer(string gamertagOld, string gamertagNew, string email, Action<bool, string> callback)
        {
            editGamerResponseCallback = callback;
            editGamerRequestMsg = new EditGamerMessage();
            editGamerRequestMsg.GamertagOld = gamertagOld;
            editGamerRequestMsg.GamertagNew = gamertagNew;
            editGamerRequestMsg.Email = email;
            SendServerMessage(ServerMessageType.EditGamer, editGamerRequestMsg);
        }

        internal static void SendCreateNewGamer(string gamertag, string email, byte[] code, ulong? steamId, byte[] gamerData)
        {
            CreateGamerMessage msg = new CreateGamerMessage();
            msg.Gamertag = gamertag;
            msg.Code = code;
            msg.Email = email;
            msg.SteamId = steamId;
            msg.GamerData = gamerData;
            SendServerMessage(ServerMessageType.CreateGamer, msg);
        }

        internal static void SendRequestProfile(string gamertagOrEmail, byte[] code, string langCode)
        {
            RequestProfileRequest msg = new RequestProfileRequest();
            msg.LogonMessage = CreateGamerLogonMessage(gamertagOrEmail, code, langCode);
            SendServerMessage(ServerMessageType.RequestProfile, msg);
        }

        /// <summary>
        /// When not connected, connects first and calls itself again on success; a failed connect
        /// shows an error message and the reset callback is not called.
        /// </summary>
        internal static void SendRequestPasswordReset(string gamertagOrEmailAddress, NetOperationCallback<object> callback)
        {
            if (IsConnectedToServer)
            {
                // store callback 
                requestPasswordResetCallback = callback;

                ForgotPasswordMessage msg = new ForgotPasswordMessage();
                msg.GamertagOrEmail = gamertagOrEmailAddress;
                SendServerMessage(ServerMessageType.RequestPasswordReset, msg);
            }
            else
            {
                // try connect first
                NetOperationCallback<object> connectCallback = result =>
                {
                    if (result.Success)
                    {
                        SendRequestPasswordReset(gamertagOrEmailAddress, callback);
                    }
                    else
                    {
                        Guide.ShowMessage(MessageBoxIcon.Error,
                            Strings.GuideMessage_FailedToConnect,
                            result.NonSuccessMessage);
                    }
                };
                ConnectToServerAsync(connectCallback);
            }
        }

        #endregion

        /// <summary>
        /// Creates the peer if needed, reporting start failures through the callback, then joins
        /// the server. Calls made while a join is pending add their callback to the pending one and
        /// return, so one join attempt serves them all.
        /// </summary>
        public static void ConnectToServerAsync(NetOperationCallback<object> callback)
        {
            if (FalconPeer == null)
            {
                try
                {
                    CreateAndStartFalconPeer(localPort);
                }
                catch (NetworkException ex)
                {
                    callback(new NetOperationResult<object>(false, ex.Message + (ex.InnerException == null ? "" : " - " + ex.InnerException.Message)));
                    return;
                }
            }

            if (connectToServerCallback == null)
                connectToServerCallback = callback;
            else
            {
                connectToServerCallback += callback;
                return;
            }

            FalconPeer.TryJoinPeerAsync(serverIPEndPoint, ServerPass, ConnectToServerCallback);
        }



        /// <summary>
        /// Stops and detaches the peer. Setting ServerFalconPeerId to -1 runs the setter's
        /// disconnect handling, so a connected server triggers the notice and sign-out logic. A new
        /// peer needs CreateAndStartFalconPeer afterwards.
        /// </summary>
        public static void StopFalconPeerIfStarted()
        {
            if (FalconPeer != null && FalconPeer.IsStarted)
            {
                FalconPeer.Stop();
                NetworkSession.ServerFalconPeerId = -1;
                FalconPeer.PeerAdded -= OnFalconPeerAdded;
                FalconPeer.PeerDiscovered -= OnFalconPeerDiscovered;
                FalconPeer.PeerDropped -= OnFalconPeerDropped;
                FalconPeer.PongReceivedFromUnknownPeer -= OnPongReceivedFromUnknownPeer;
                FalconPeer.PongReceivedFromPeer -= OnPongReceivedFromPeer;
                FalconPeer = null;
                PacketWriter.ReInitOnNextUse();
            }
        }

        /// <summary>
        /// Host-only: clears every gamer's readiness locally and sends one ResetIsReady per gamer
        /// in AllGamers; each receiver clears all gamers each time.
        /// </summary>
        public void ResetReady()
        {
            if (!this.IsHost)
                throw new InvalidOperationException("only host can perform this operation");
            if (this.SessionState == NetworkSessionState.Ended)
                throw new InvalidOperationException("the session has ended");
            this.CheckNotDisposed();
            
            for (int j = 0; j < this.AllGamers.Count; j++)
            {
                NetworkGamer gamer = this.AllGamers[j];
                gamer.IsReady = false;
                this.SendResetIsReady();
            }
        }

        /// <summary>
        /// Pumps the peer only while no session exists; once Instance is set, Update drives it.
        /// Also completes a find or join whose timeout has passed and paces QoS pings of found
        /// sessions.
        /// </summary>
        public static void __PumpFalconPeer()
        {
            if (FalconPeer == null)
                return;

            if (NetworkSession.Instance != null)
                return;

            FalconPeer.Update();
            FalconPeer.SendEnquedPackets();

            if (findAvaliableSessionsCallback != null)
            {
                TimeSpan diff = FalconPeer.GetEllapsedSinceStarted() - findAvaliableSessionEllapsedAtStart;

                // The find ends by timeout with whatever was collected, e.g. 4 seconds after
                // FindAsync for system link.
                if (diff > findTimeout)
                {
                    var callback = findAvaliableSessionsCallback;
                    findAvaliableSessionsCallback = null;
                    callback(foundAvaliableSessions);
                }
            }

            if (joinSessionCallback != null)
            {
                TimeSpan diff = FalconPeer.GetEllapsedSinceStarted() - joinSessionEllapsedAtStart;

                // A join not finished within joinTimeout reports SessionNotFound and hides us
                // again.
                if (diff > joinTimeout)
                {
                    FalconPeer.SetVisibility(false);
                    joinSessionCallback(NetworkSessionJoinResult.SessionNotFound, null, null);
                    joinSessionCallback = null;
                }
            }

            if (foundAvaliableSessions != null)
            {
                TimeSpan diff;
                foreach (AvailableNetworkSession session in foundAvaliableSessions)
                {
                    if (session.NumberOfPings > MaxQoSPings)
                        continue;

                    diff = FalconPeer.GetEllapsedSinceStarted() - session.EllapsedAtLastPing;
                    // Example with 4 s and 8 s: a host that ponged is pinged again 4 s after the
                    // last ping; one that did not answer waits until 8 s.
                    if (diff > MaxPeriodBetweenQoSPings)
                    {
                        PingAvaliableSessionHost(session);
                    }
                    else if (session.ReceivedPongFromLastPing && diff > MinPeriodBetweenQoSPings)
                    {
                        PingAvaliableSessionHost(session);
                    }
                }    
            }
        }

        /// <summary>
        /// Builds a host session and completes it by type: Local and SystemLink become Instance at
        /// once, PlayerMatch and Ranked wait for the server to accept the publish.
        /// </summary>
        public static void CreateAsync(NetworkSessionType sessionType, int maxlocalGamers, int maxGamers, int privateGamerSlots, NetworkSessionProperties sessionProperties, NetOperationCallback<NetworkSession> callback, string password)
        {
            NetworkSession networkSession = new NetworkSession(sessionType, maxlocalGamers, maxGamers, privateGamerSlots, sessionProperties, true);
                switch (sessionType)
                {
                    default: break;

                    case NetworkSessionType.Local:
                        NetworkSession.Instance = networkSession;
                        callback(new NetOperationResult<NetworkSession>(true, null, networkSession));
                        break;

                    case NetworkSessionType.LocalWithLeaderboards:
                        throw new NotImplementedException();

                    case NetworkSessionType.SystemLink:
                        NetworkSession.Instance = networkSession; 
                        callback(new NetOperationResult<NetworkSession>(true, null, networkSession));
                        break;

                    case NetworkSessionType.Ranked:
                    case NetworkSessionType.PlayerMatch:
                        createSessionSession = networkSession;
                        createSessionCallback = callback;
                        createSessionPassword = password;

                        // When connected, publishes with the first non-guest gamer's name;
                        // otherwise connects first and CreateConnectToServerCallback publishes.
                        if (IsConnectedToServer)
                        {
                            SendPublishGameMessage(Gamer.SignedInGamers.FirstNonGuestSignedInGamer, password);
                        }
                        else
                        {
                            // connect to server
                            FalconPeer.TryJoinPeerAsync(serverIPEndPoint, ServerPass, CreateConnectToServerCallback);
                        }

                        break;
                }
        }

        /// <summary>
        /// Starts a search and returns; the callback later receives the collection, or null when
        /// the server connect fails. Peers other than the server are dropped, the peer is restarted
        /// on a changed port, and we stay invisible while searching.
        /// </summary>
        public static void FindAsync(NetworkSessionType sessionType, int maxLocalGamers, NetworkSessionProperties searchProperties, FindAvaliableSessionsCallback callback, string hostNameFilter = null)
        {
            if (NetworkSession.Instance != null)
                throw new InvalidOperationException("Only one session allowed at a time, dispose existing session first.");

            if (maxLocalGamers < 1)
                throw new ArgumentOutOfRangeException("maxLocalPlayers");

            if (callback == null)
                throw new ArgumentNullException("callback");

            if (findAvaliableSessionsCallback != null)
                throw new InvalidOperationException("Find operation is already in progress");

            if (joinSessionCallback != null)
                throw new InvalidOperationException("Join operation already in progress");

            // setup falconpeers
            if (FalconPeer != null)
            {
                // remove all peers bar our server one
                if (IsConnectedToServer)
                {
                    FalconPeer.RemoveAllPeersExcept(NetworkSession.ServerFalconPeerId); // keeps existing connection
                }
                else
                {
                    FalconPeer.RemoveAllPeers();
                }

                // The port changed through SetEndPoints, so a fresh peer is needed, which also
                // drops the server connection.
                if (FalconPeer.Port != localPort)
                {
                    StopFalconPeerIfStarted();
                    CreateAndStartFalconPeer(localPort);
                }
            }
            else
            {
                CreateAndStartFalconPeer(localPort);
            }

            FalconPeer.SetVisibility(false);

            findAvaliableSessionType = sessionType;
            findAvaliableSessionsCallback = callback;
            findAvaliableSessionsMaxLocalGamers = maxLocalGamers;
            findAvaliableSessionsSearchProperties = searchProperties;
            findAvaliableSessionEllapsedAtStart = FalconPeer.GetEllapsedSinceStarted();
            findAvaliableSessionHostNameFilter = hostNameFilter; 
            foundAvaliableSessions = new AvailableNetworkSessionCollection();

            switch (sessionType)
            {
                default: 
                    break;

                case NetworkSessionType.Local:
                case NetworkSessionType.LocalWithLeaderboards:
                    throw new NotImplementedException();

                case NetworkSessionType.SystemLink:

                    // Broadcasts discovery to remotePort; answers arrive through
                    // OnFalconPeerDiscovered and the find ends by timeout in __PumpFalconPeer.
                    FalconPeer.DiscoverFalconPeersAsync(discoverTimeout, remotePort, null, DiscoveryCallback, 3);
                    break;

                case NetworkSessionType.PlayerMatch:
                case NetworkSessionType.Ranked:

                    // Internet search: the server's GetGamesResponse completes the find directly.
                    if (IsConnectedToServer)
                    {
                        SendGetGamesMessage(searchProperties, hostNameFilter);
                    }
                    else
                    {
                        // connect to server
                        FalconPeer.TryJoinPeerAsync(serverIPEndPoint, ServerPass, FindConnectToServerCallback);
                    }
                    break;
            }
        }

        /// <summary>
        /// Starts joining a found session; the callback receives the result, the new session and,
        /// on a failed server login, the server's message. Server games are introduced through the
        /// server first; system-link hosts were already joined during the find, so the request goes
        /// straight to them.
        /// </summary>
        public static void JoinAsync(AvailableNetworkSession avaliableSession, JoinNetworkSessionCallback callback, byte options = 0, string password = null)
        {
            if (NetworkSession.Instance != null)
                throw new InvalidOperationException("Only one session allowed at a time, dispose existing session first.");

            if (joinSessionCallback != null)
                throw new InvalidOperationException("Join operation already in progress");

            if (findAvaliableSessionsCallback != null)
                throw new InvalidOperationException("Find operation is already in progress");

            if (avaliableSession == null)
                throw new ArgumentNullException("avaliableSession");

            if (callback == null)
                throw new ArgumentNullException("callback");

            if (avaliableSession.SessionType == NetworkSessionType.PlayerMatch || avaliableSession.SessionType == NetworkSessionType.Ranked)
            {
                if (!SignedInGamer.IsAnyGamerSignedInToLive)
                    throw new InvalidOperationException("SignedInGamer signed in to Live required");
            }

            avaliableSessionJoining = avaliableSession;
            joinSessionCallback = callback;
            joinSessionEllapsedAtStart = FalconPeer.GetEllapsedSinceStarted();
            // Fresh pending lists for this join; the queue is replaced too, so machines left from
            // a previous session are discarded.
            networkMachinesPendingJoinSessionResponse = new List<Tuple<int, int>>();
            networkMachinesPendingFalconJoin = new List<NetworkMachine>();
            networkMachinesJustFullyJoined = new Queue<NetworkMachine>();

            if (avaliableSession.IsServerGame)
            {
                SendServerMessage(ServerMessageType.RequestIntroduction,
                                  new RequestIntroductionMessage
                                      {
                                          GameName = avaliableSession.HostGamertag,
                                          Password = password
                                      });
            }
            else
            {
                SendJoinSession(avaliableSession);
            }
        }

        /// <summary>
        /// Host-only: hides the session unless join-in-progress is allowed, tells every machine,
        /// then enters Playing locally.
        /// </summary>
        public void StartGame()
        {
            if (this.SessionState != NetworkSessionState.Lobby)
                throw new InvalidOperationException("Session state already " + this.SessionState.ToString());
            if (!this.IsHost)
                throw new InvalidOperationException("only host can start the game");
            this.CheckNotDisposed();
                       
            if(!AllowJoinInProgress)
                FalconPeer.SetVisibility(false);

            this.SendStartGame();
            this.StartPlayingGame();
        }

        /// <summary>
        /// Moves machines completed by the connection handlers into the session, announcing their
        /// gamers and, for an internet host, updating the server's count; then pumps the peer and,
        /// on the host, advances server-requested ping jobs.
        /// </summary>
        public void Read()
        {
            this.CheckNotDisposed();

            while (networkMachinesJustFullyJoined.Count > 0)
            {
                NetworkMachine machine = networkMachinesJustFullyJoined.Dequeue();
                RemoteMachines.Add(machine);
                stringBuilder.Clear();
                for (int i = 0; i < machine.Gamers.Count; i++)
                {
                    NetworkGamer gamer = machine.Gamers[i];
                    AddRemoteGamer(gamer);
                    stringBuilder.Append(gamer.Gamertag);
                    if (i == machine.Gamers.Count - 1)
                       stringBuilder.Append(" ");
                    else
                        stringBuilder.Append(", ");
                }
                stringBuilder.Append(Strings.GuideNotify_PlayersJoined);

                Guide.Notify(NotificationPosition.BottomCenter, stringBuilder.ToString());
                
                if (IsHost && IsInternetGame) 
                {
                    SendUpdateGamePlayerCount(GetNonHiddenPlayerCount());
                }
            }

            FalconPeer.Update();

            if (this.IsHost)
            {
                for (int i = 0; i < pingUnkownPeerTasks.Count; i++)
                {
                    var task = pingUnkownPeerTasks[i];
                    TimeSpan diff = FalconPeer.GetEllapsedSinceStarted() - task.EllapsedAtLastPing;
                    if (diff > task.Interval)
                    {
                        PingUnkownPeer(task);
                        // Finished jobs are removed and i stepped back, so the task shifted into
                        // slot i is not skipped.
                        if (task.NumberOfPingsSent >= task.NumberOfPingsToSend)
                        {
                            pingUnkownPeerTasks.RemoveAt(i);
                            i--;
                        }
                    }
                }
            }

        }

        public void Send()
        {
            this.CheckNotDisposed();
            FalconPeer.SendEnquedPackets();
        }

        /// <summary>
        /// Read may end and dispose the session, e.g. through a host drop order, so Send is skipped
        /// then instead of throwing from CheckNotDisposed.
        /// </summary>
        public void Update()
        {
            this.Read();
            if (!this.IsDisposed)
                this.Send();
        }

        /// <summary>
        /// Host-only; hides the session, tells every machine and returns to Lobby; it is also
        /// accepted in Lobby.
        /// </summary>
        public void EndGame()
        {
            if (this.SessionState == NetworkSessionState.Ended)
                throw new InvalidOperationException("Session already Ended");
            if (!this.IsHost)
                throw new InvalidOperationException("only host can end the game");
            this.CheckNotDisposed();
            
           FalconPeer.SetVisibility(false);
            
            this.SendEndGame();
            this.EndPlayingGame();
        }


        /// <summary>
        /// A second call throws through CheckNotDisposed. Clears Instance, removes an internet game
        /// from the server when we host it, drops every peer but the server, completes a deferred
        /// sign-out after a lost server connection and clears the handlers of some events.
        /// </summary>
        public void Dispose()
        {
            this.CheckNotDisposed();
            this.IsDisposed = true;

            NetworkSession.Instance = null;

            if (IsConnectedToServer && IsHost)
            {
                if (SessionType == NetworkSessionType.PlayerMatch || SessionType == NetworkSessionType.Ranked)
                {
                    RemoveGameMessage msg = new RemoveGameMessage();
                    msg.GameName = Host.Gamertag;
                    SendServerMessage(ServerMessageType.RemoveGame, msg);
                }
            }

            if (FalconPeer != null && FalconPeer.IsStarted)
            {
                FalconPeer.RemoveAllPeersExcept(serverFalconPeerId); // keep connection to server but disconnect from everything else
            }

            if (wasConnectionToServerLost)
            {
                wasConnectionToServerLost = false;
                while (Gamer.SignedInGamers.Count > 0)
                {
                    SignedInGamer.RemoveSignedInGamer(Gamer.SignedInGamers[0], false);
                }
            }

            editGamerResponseCallback = null;
            gamerJoined = null;
            GamerLeft = null;
            SessionEnded = null;
            GameStarted = null;
            GameEnded = null;
        }

        #region public static methods
        /// <summary>
        /// Takes effect when the peer is next created; FindAsync and the constructor restart it
        /// when localPort differs.
        /// </summary>
        public static void SetEndPoints(int localPort, int remotePort, IPEndPoint serverIPEndPoint)
        {
            NetworkSession.localPort = localPort;
            NetworkSession.remotePort = remotePort;
            NetworkSession.serverIPEndPoint = serverIPEndPoint;
        }

        public static void SetUniqueGameName(string gameName)
        {
            uniqueGameName = gameName;
        }

      
        public static void SetGameVersion(ushort version)
        {
            gameVersion = version;
        }
     
        /// <summary>
        /// Sends gamer data for each signed-in, online, non-guest gamer that has any; nothing is
        /// sent while disconnected.
        /// </summary>
        public static void AddUpdateGamerData()
        {
            if (IsConnectedToServer)
            {
                for (int i = 0; i < Gamer.SignedInGamers.Count; i++)
                {
                    SignedInGamer gamer = Gamer.SignedInGamers[i];
                    if (gamer.GamerData != null && gamer.IsSignedInToLive && !gamer.IsGuest)
                    {
                        SendAddUpdateGamerDataMessage(gamer);
                    }
                }
            }
        }

        /// <summary>
        /// Dropped without notice when not connected or no peer is running.
        /// </summary>
        public static void PostServerLog(ServerLogCategory category, string msg)
        {
            if (IsConnectedToServer && FalconPeer != null && FalconPeer.IsStarted)
            {
                LogMessage message = new LogMessage();
                message.Category = category;
                message.Message = msg;
                SendServerMessage(ServerMessageType.Log, message);
            }
        }

        /// <summary>
        /// Removes every peer, the server included.
        /// </summary>
        public void SimulateNetworkLost()
        {
            if (FalconPeer != null)
            {
                NetworkSession.FalconPeer.RemoveAllPeers();
            }
        }

        public static void SetChatMessageCallback(ChatMessageCallback callback)
        {
            NetworkSession.chatMessageCallback = callback;
        }

        public static void SetGetServerStatisticsCallback(ServerStatisticsCallback callback)
        {
            NetworkSession.serverStatisticsCallback = callback;
        }

        /// <summary>
        /// Throws without a handler; when disconnected nothing is sent and the handler is not
        /// called.
        /// </summary>
        public static void GetServerStatisticsAsync()
        {
            if (NetworkSession.serverStatisticsCallback == null)
                throw new InvalidOperationException("set callback first using SetGetServerStatisticksCallback()");

            if (IsConnectedToServer)
            {
                SendServerMessage(ServerMessageType.GetServerStatistics, null);
            }   
        }

        public static void SetOnServerConnectionChangedCallback(ServerConnectionChanged callback)
        {
            NetworkSession.serverConnectionChangedCallback = callback;
        }

        /// <summary>
        /// Host-only: updates the local properties and, for an internet game with a server
        /// connection, forwards the same changes to the server.
        /// </summary>
        public void UpdateSessionProperties(List<Tuple<int, int?>> newProperties)
        {
            if (!IsHost)
                throw new InvalidOperationException("Only host can update NetworkSessionProperties");
            SessionProperties.Update(newProperties);

            if(IsInternetGame && IsConnectedToServer)
            {
                UpdateGameProperties msg = new UpdateGameProperties { NewProperties = newProperties };
                SendServerMessage(ServerMessageType.UpdateGameProperties, msg);
            }
        }

        public static void ChatSubscribe()
        {
            SendServerMessage(ServerMessageType.ChatSubscribe, null);
        }

        public static void ChatUnsubscribe()
        {
            SendServerMessage(ServerMessageType.ChatUnsubscribe, null);
        }

        public static void ChatSendMessage(byte hue, string gamerTag, string message)
        {
            ChatMessage chat = new ChatMessage();
            chat.hue = hue;
            chat.gamerTag = gamerTag;
            chat.message = message;
            SendServerMessage(ServerMessageType.ChatMessage, chat);
        }

        static void GetLeaderboardDataInternal(uint? index, ushort count, Action<LeaderboardValues> callback)
        {
            getLeaderboardDataCallback = callback;

            GetLeaderboadDataMessage message = new GetLeaderboadDataMessage();
            message.Index = index;
            message.Count = count;
            SendServerMessage(ServerMessageType.GetLeaderboardData, message);
        }

        public static void GetLeaderboardData(ushort count, Action<LeaderboardValues> callback)
        {
            GetLeaderboardDataInternal(null, count, callback);
        }

        /// <summary>
        /// The index is cast to uint, so a negative index wraps, e.g. -1 becomes 4294967295.
        /// </summary>
        public static void GetLeaderboardData(int index, ushort count, Action<LeaderboardValues> callback)
        {
            GetLeaderboardDataInternal((uint)index, count, callback);
        }

        /// <summary>
        /// The win flag is set only for team games; each result keeps only score and team.
        /// </summary>
        static void PostMatchResults(List<KeyValuePair<string, PlayerPostMatchResult>> results, bool isTeamGame, bool? didRedTeamWin)
        {
            PostMatchResults msg = new PostMatchResults();
            msg.IsTeamGame = isTeamGame;
            if (isTeamGame)
                msg.DidRedTeamWin = didRedTeamWin;
            foreach (var result in results)
            {
                PlayerMatchResult playerResult = new PlayerMatchResult();
                playerResult.Score = result.Value.Score;
                playerResult.IsRedTeam = result.Value.IsRedTeam;
                msg.PlayerResults.Add(new KeyValuePair<string, PlayerMatchResult>(result.Key, playerResult));
            }

            SendServerMessage(ServerMessageType.PostMatchResults, msg);
        }

        public static void PostMatchResults(List<KeyValuePair<string, PlayerPostMatchResult>> results)
        {
            PostMatchResults(results, false, null);
        }

        public static void PostTeamMatchResults(List<KeyValuePair<string, PlayerPostMatchResult>> results, Nullable<bool> didRedTeamWin)
        {
            PostMatchResults(results, true, didRedTeamWin);
        }
       #endregion
   }
}
