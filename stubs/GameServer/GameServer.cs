// The game server stand-in: a plain stand-in for the game's own server, so the library's server
// jobs run. It keeps everything in memory and answers with the library's own message classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using FalconUDP;
using Microsoft.Xna.Framework.Net;

namespace GameServerStandIn
{
    /// <summary>
    /// Accounts, the game listing, chat, statistics and leaderboards over one FalconPeer. All state
    /// is touched only on the pump thread that Start creates.
    /// </summary>
    public sealed class GameServer
    {
        private const int MaxGamesInReply = 255;

        private sealed class Account
        {
            public string Gamertag;
            public byte[] Code;
            public string Email;
            public ulong? SteamId;
            public byte[] GamerData;
        }

        private sealed class ListedGame
        {
            public GameMessage Game;
            public string Password;
            public Dictionary<int, int> AttemptsByPeer = new Dictionary<int, int>();
        }

        private readonly ushort gameVersion;
        private readonly string tickerText;
        private readonly FalconPeer peer;
        private readonly List<Account> accounts = new List<Account>();
        private readonly List<ListedGame> games = new List<ListedGame>();
        private readonly Dictionary<int, HashSet<string>> signedInByPeer = new Dictionary<int, HashSet<string>>();
        private readonly Dictionary<int, ushort> versionByPeer = new Dictionary<int, ushort>();
        private readonly List<int> chatSubscribers = new List<int>();
        private readonly Dictionary<string, int> totals = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> logLines = new List<string>();
        private DateTime? lastChatTime;
        private Thread thread;
        private volatile bool stopping;

        public GameServer(int port, ushort gameVersion, string tickerText)
        {
            this.gameVersion = gameVersion;
            this.tickerText = tickerText;
            this.peer = new FalconPeer(port, ProcessReceivedPacket, FalconPoolSizes.Default);
            this.peer.PeerDropped += OnPeerDropped;
        }

        /// <summary>
        /// The port bound, known once started (the one asked for, or the one picked for port 0).
        /// </summary>
        public int Port
        {
            get { return this.peer.Port; }
        }

        public void Start()
        {
            if (this.thread != null)
                throw new InvalidOperationException("The game server is already started.");

            FalconOperationResult result = this.peer.TryStart();
            if (!result.Success)
                throw new InvalidOperationException(result.NonSuccessMessage, result.Exception);

            this.peer.SetVisibility(true, NetworkSession.ServerPass);
            this.stopping = false;
            this.thread = new Thread(Pump) { IsBackground = true, Name = "GameServer pump" };
            this.thread.Start();
        }

        public void Stop()
        {
            if (this.thread == null)
                return;

            this.stopping = true;
            this.thread.Join();
            this.thread = null;
            this.peer.Stop();
        }

        public string[] GetLogLines()
        {
            lock (this.logLines)
            {
                return this.logLines.ToArray();
            }
        }

        private void Pump()
        {
            while (!this.stopping)
            {
                try
                {
                    this.peer.Update();
                    this.peer.SendEnquedPackets();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("GameServer: " + ex);
                }
                Thread.Sleep(3);
            }
        }

        #region Receiving

        private void ProcessReceivedPacket(Packet packet)
        {
            int peerId = packet.PeerId;
            if (packet.BytesRemaining == 0)
                return;
            ServerMessageType type = (ServerMessageType)packet.ReadByte();
            try
            {
                switch (type)
                {
                    case ServerMessageType.CreateGamer:
                        OnCreateGamer(peerId, CreateGamerMessage.Deserialize(packet));
                        break;
                    case ServerMessageType.GamerLogon:
                        OnGamerLogon(peerId, GamerLogonMessage.Deserialize(packet));
                        break;
                    case ServerMessageType.GamerLogout:
                        OnGamerLogout(peerId, GamerLogoutMessage.Deserialize(packet));
                        break;
                    case ServerMessageType.RequestProfile:
                        OnRequestProfile(peerId, RequestProfileRequest.Deserialize(packet));
                        break;
                    case ServerMessageType.LoginSteamUser:
                        OnLoginSteamUser(peerId, LoginSteamUser.Deserialize(packet));
                        break;
                    case ServerMessageType.EditGamer:
                        OnEditGamer(peerId, EditGamerMessage.Deserialize(packet));
                        break;
                    case ServerMessageType.AddUpdateGamerData:
                        OnAddUpdateGamerData(peerId, AddUpdateGamerDataMessage.Deserialize(packet));
                        break;
                    case ServerMessageType.Log:
                        OnLog(LogMessage.Deserialize(packet));
                        break;
                    case ServerMessageType.PublishGame:
                        OnPublishGame(peerId, PublishGameMessage.Deserialize(packet));
                        break;
                    case ServerMessageType.UpdateGameHumanPlayersCount:
                        OnUpdateGame(peerId, UpdateGameMessage.Deserialize(packet));
                        break;
                    case ServerMessageType.UpdateGameProperties:
                        OnUpdateGameProperties(peerId, UpdateGameProperties.Deserialize(packet));
                        break;
                    case ServerMessageType.RemoveGame:
                        RemoveGameMessage.Deserialize(packet);
                        this.games.RemoveAll(g => g.Game.HostPeerId == peerId);
                        break;
                    case ServerMessageType.GetGames:
                        OnGetGames(peerId, GetGamesMessage.Deserialize(packet));
                        break;
                    case ServerMessageType.RequestIntroduction:
                        OnRequestIntroduction(peerId, RequestIntroductionMessage.Deserialize(packet));
                        break;
                    case ServerMessageType.GetServerStatistics:
                        OnGetServerStatistics(peerId);
                        break;
                    case ServerMessageType.ChatSubscribe:
                        if (!this.chatSubscribers.Contains(peerId))
                            this.chatSubscribers.Add(peerId);
                        break;
                    case ServerMessageType.ChatUnsubscribe:
                        this.chatSubscribers.Remove(peerId);
                        break;
                    case ServerMessageType.ChatMessage:
                        OnChatMessage(ChatMessage.Deserialize(packet));
                        break;
                    case ServerMessageType.PostMatchResults:
                        OnPostMatchResults(PostMatchResults.Deserialize(packet));
                        break;
                    case ServerMessageType.GetLeaderboardData:
                        OnGetLeaderboardData(peerId, GetLeaderboadDataMessage.Deserialize(packet));
                        break;
                    default:
                        Console.Error.WriteLine("GameServer: ignored " + type + " from peer " + peerId);
                        break;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("GameServer: bad " + type + " from peer " + peerId + ": " + ex.Message);
            }
        }

        private void OnPeerDropped(int peerId)
        {
            this.games.RemoveAll(g => g.Game.HostPeerId == peerId);
            this.chatSubscribers.Remove(peerId);
            this.signedInByPeer.Remove(peerId);
            this.versionByPeer.Remove(peerId);
        }

        #endregion

        #region Accounts

        private void OnCreateGamer(int peerId, CreateGamerMessage msg)
        {
            var response = new CreateGamerResponse();
            if (string.IsNullOrEmpty(msg.Gamertag))
            {
                response.NonSuccessMessage = "A gamertag is required.";
            }
            else if (FindAccountByTag(msg.Gamertag) != null)
            {
                response.NonSuccessMessage = "The gamertag " + msg.Gamertag + " is already taken.";
            }
            else
            {
                var account = new Account
                {
                    Gamertag = msg.Gamertag,
                    Code = msg.Code,
                    Email = msg.Email,
                    SteamId = msg.SteamId,
                    GamerData = msg.GamerData
                };
                this.accounts.Add(account);
                response.Success = true;
                response.Code = account.Code;
            }
            Send(peerId, response, ServerMessageType.CreateGamerResponse);
        }

        private void OnGamerLogon(int peerId, GamerLogonMessage msg)
        {
            this.versionByPeer[peerId] = msg.GameVersion;
            Account account = FindAccountByTag(msg.GamerTag);
            GamerLogonResponseMessage response;
            if (account == null)
                response = FailedLogon(peerId, "Unknown gamer " + msg.GamerTag + ".");
            else if (!CodesMatch(account.Code, msg.Code))
                response = FailedLogon(peerId, "Wrong password for " + account.Gamertag + ".");
            else
                response = SuccessfulLogon(peerId, account, msg.Language);
            Send(peerId, response, ServerMessageType.GamerLogonResponse);
        }

        private void OnGamerLogout(int peerId, GamerLogoutMessage msg)
        {
            HashSet<string> tags;
            if (msg.Gamertag != null && this.signedInByPeer.TryGetValue(peerId, out tags))
                tags.Remove(msg.Gamertag);
        }

        private void OnRequestProfile(int peerId, RequestProfileRequest msg)
        {
            GamerLogonMessage logon = msg.LogonMessage;
            this.versionByPeer[peerId] = logon.GameVersion;
            Account account = FindAccountByTag(logon.GamerTag);
            if (account == null && !string.IsNullOrEmpty(logon.GamerTag))
                account = this.accounts.FirstOrDefault(a => string.Equals(a.Email, logon.GamerTag, StringComparison.OrdinalIgnoreCase));

            var response = new RequestProfileResponse();
            if (account == null)
            {
                response.Result = RequestProfileResult.UnkownGamer;
            }
            else if (!CodesMatch(account.Code, logon.Code))
            {
                response.Result = RequestProfileResult.OtherFailure;
                response.LogonResponseMessage = FailedLogon(peerId, "Wrong password for " + account.Gamertag + ".");
            }
            else
            {
                response.Result = RequestProfileResult.Success;
                response.LogonResponseMessage = SuccessfulLogon(peerId, account, logon.Language);
            }
            Send(peerId, response, ServerMessageType.RequestProfileResponse);
        }

        private void OnLoginSteamUser(int peerId, LoginSteamUser msg)
        {
            this.versionByPeer[peerId] = msg.GameVersion;
            Account account = this.accounts.FirstOrDefault(a => a.SteamId == msg.SteamId);
            var response = new LoginSteamUserResponse();
            if (account == null)
            {
                response.Result = LoginSteamUserResult.UnknownSteamUser;
            }
            else
            {
                response.Result = LoginSteamUserResult.Success;
                response.LogonResponseMessage = SuccessfulLogon(peerId, account, msg.Language);
            }
            Send(peerId, response, ServerMessageType.LoginSteamUserResponse);
        }

        private void OnEditGamer(int peerId, EditGamerMessage msg)
        {
            var response = new EditGamerResponse();
            Account account = FindAccountByTag(msg.GamertagOld);
            Account holder = FindAccountByTag(msg.GamertagNew);
            if (account == null)
            {
                response.NonSuccessMessage = "Unknown gamer " + msg.GamertagOld + ".";
            }
            else if (string.IsNullOrEmpty(msg.GamertagNew))
            {
                response.NonSuccessMessage = "A gamertag is required.";
            }
            else if (holder != null && holder != account)
            {
                response.NonSuccessMessage = "The gamertag " + msg.GamertagNew + " is already taken.";
            }
            else
            {
                string oldTag = account.Gamertag;
                account.Gamertag = msg.GamertagNew;
                account.Email = msg.Email;
                response.Success = true;
                RenameBookkeeping(oldTag, msg.GamertagNew);
            }
            Send(peerId, response, ServerMessageType.EditGamerResponse);
        }

        private void RenameBookkeeping(string oldTag, string newTag)
        {
            foreach (HashSet<string> tags in this.signedInByPeer.Values)
            {
                if (tags.Remove(oldTag))
                    tags.Add(newTag);
            }

            int total;
            if (this.totals.TryGetValue(oldTag, out total))
            {
                this.totals.Remove(oldTag);
                int existing;
                this.totals.TryGetValue(newTag, out existing);
                this.totals[newTag] = existing + total;
            }
        }

        private void OnAddUpdateGamerData(int peerId, AddUpdateGamerDataMessage msg)
        {
            Account account = FindAccountByTag(msg.Gamertag);
            if (account == null)
                return;
            HashSet<string> tags;
            if ((this.signedInByPeer.TryGetValue(peerId, out tags) && tags.Contains(account.Gamertag)) || CodesMatch(account.Code, msg.Code))
                account.GamerData = msg.GamerData;
        }

        private GamerLogonResponseMessage SuccessfulLogon(int peerId, Account account, string language)
        {
            HashSet<string> tags;
            if (!this.signedInByPeer.TryGetValue(peerId, out tags))
            {
                tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                this.signedInByPeer.Add(peerId, tags);
            }
            tags.Add(account.Gamertag);

            return new GamerLogonResponseMessage(VersionOf(peerId))
            {
                Success = true,
                Gamertag = account.Gamertag,
                Email = account.Email,
                IsAllowedToPlayOnlineGames = true,
                LanguageCode = language,
                GamerData = account.GamerData
            };
        }

        private GamerLogonResponseMessage FailedLogon(int peerId, string reason)
        {
            return new GamerLogonResponseMessage(VersionOf(peerId)) { Success = false, NonSuccessMessage = reason };
        }

        private Account FindAccountByTag(string gamertag)
        {
            if (string.IsNullOrEmpty(gamertag))
                return null;
            return this.accounts.FirstOrDefault(a => string.Equals(a.Gamertag, gamertag, StringComparison.OrdinalIgnoreCase));
        }

        private static bool CodesMatch(byte[] stored, byte[] given)
        {
            return stored != null && given != null && stored.SequenceEqual(given);
        }

        private void OnLog(LogMessage msg)
        {
            string line = msg.Category + ": " + msg.Message;
            Console.WriteLine(line);
            lock (this.logLines)
            {
                this.logLines.Add(line);
            }
        }

        #endregion

        #region Games

        private void OnPublishGame(int peerId, PublishGameMessage msg)
        {
            this.versionByPeer[peerId] = msg.Version;

            var endPoints = new List<IPEndPoint>();
            IPEndPoint publicEndPoint;
            if (this.peer.TryGetPeerIPEndPoint(peerId, out publicEndPoint))
                endPoints.Add(publicEndPoint);
            if (msg.LocalIPEndPoints != null)
                endPoints.AddRange(msg.LocalIPEndPoints);

            var game = new GameMessage(peerId)
            {
                Name = msg.Name,
                IPEndPoints = endPoints.Take(byte.MaxValue).ToArray(),
                HasPassword = !string.IsNullOrEmpty(msg.Password),
                NumOfPlayers = msg.CurrentNumPlayers,
                MaxNumPlayers = msg.MaxNumPlayers,
                SessionType = msg.SessionType,
                SessionState = msg.SessionState,
                Version = msg.Version,
                SessionProperties = msg.SessionProperties
            };

            this.games.RemoveAll(g => g.Game.HostPeerId == peerId);
            this.games.Add(new ListedGame { Game = game, Password = msg.Password });

            Send(peerId, new RequestResponseMessage { Success = true }, ServerMessageType.PublishGameResponse);
        }

        private void OnUpdateGame(int peerId, UpdateGameMessage msg)
        {
            ListedGame listed = FindGameOfHost(peerId);
            if (listed != null)
                listed.Game.NumOfPlayers = msg.NumOfPlayers;
        }

        private void OnUpdateGameProperties(int peerId, UpdateGameProperties msg)
        {
            ListedGame listed = FindGameOfHost(peerId);
            if (listed == null || msg.NewProperties == null)
                return;
            if (listed.Game.SessionProperties == null)
                listed.Game.SessionProperties = new NetworkSessionProperties();
            NetworkSessionProperties properties = listed.Game.SessionProperties;
            properties.Update(msg.NewProperties.Where(p => p.Item1 >= 0 && p.Item1 < properties.Count).ToList());
        }

        private void OnGetGames(int peerId, GetGamesMessage msg)
        {
            this.versionByPeer[peerId] = msg.Version;

            List<GameMessage> matches = this.games
                .Select(g => g.Game)
                .Where(g => g.Version == msg.Version)
                .Where(g => (g.SessionProperties ?? new NetworkSessionProperties()).MatchesSearchProperties(msg.SearchProperties))
                .Where(g => string.IsNullOrEmpty(msg.HostNameFilter)
                    || (g.Name ?? string.Empty).IndexOf(msg.HostNameFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();

            IPEndPoint requestor;
            this.peer.TryGetPeerIPEndPoint(peerId, out requestor);

            var response = new GetGamesResponseMessage
            {
                Success = true,
                Games = matches.Take(MaxGamesInReply).ToArray(),
                RequestorIPEndPoint = requestor,
                IsMore = matches.Count > MaxGamesInReply
            };
            Send(peerId, response, ServerMessageType.GetGamesResponse);
        }

        private void OnRequestIntroduction(int peerId, RequestIntroductionMessage msg)
        {
            ListedGame listed = this.games.FirstOrDefault(g => g.Game.Name == msg.GameName);
            if (listed == null)
            {
                Send(peerId, new RequestIntroductionResponseMessage { Success = false },
                    ServerMessageType.RequestIntroductionResponse);
                return;
            }

            int attempt;
            listed.AttemptsByPeer.TryGetValue(peerId, out attempt);
            attempt++;
            listed.AttemptsByPeer[peerId] = attempt;

            if (!string.IsNullOrEmpty(listed.Password) && listed.Password != msg.Password)
            {
                // "$ %0": text id 0 (incorrect password), then the attempt number
                Send(peerId, new RequestIntroductionResponseMessage { Success = false, NonSuccessMessage = "0 " + attempt },
                    ServerMessageType.RequestIntroductionResponse);
                return;
            }

            IPEndPoint askerEndPoint;
            this.peer.TryGetPeerIPEndPoint(peerId, out askerEndPoint);
            Guid token = Guid.NewGuid();
            int hostPeerId = listed.Game.HostPeerId;

            Send(peerId, new RequestIntroductionResponseMessage { Success = true, Token = token },
                ServerMessageType.RequestIntroductionResponse);
            Send(hostPeerId, new ConnectToPeerMessage { Token = token, PeerPublicIPEndPoint = askerEndPoint },
                ServerMessageType.ConnectToPeer);
            Send(hostPeerId, new PingUnkownPeerMessage { IPEndPoint = askerEndPoint, NumOfPings = 3, MillisecondsInterval = 500 },
                ServerMessageType.PingUnknownPeer);
        }

        private ListedGame FindGameOfHost(int peerId)
        {
            return this.games.FirstOrDefault(g => g.Game.HostPeerId == peerId);
        }

        #endregion

        #region Statistics, chat and leaderboards

        private void OnGetServerStatistics(int peerId)
        {
            DateTime now = DateTime.Now;
            DateTime thisHour = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, now.Kind);
            var response = new ServerStatisticsResponse(VersionOf(peerId))
            {
                SignedInGamerProfiles = this.signedInByPeer.Values
                    .SelectMany(tags => tags)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count(),
                OnlineGames = this.games.Count,
                TickerText = this.tickerText,
                ChatMessageAgeInSeconds = this.lastChatTime.HasValue
                    ? (float)(now - this.lastChatTime.Value).TotalSeconds
                    : float.MaxValue,
                SecondsUntilNextBonusHour = (int)(thisHour.AddHours(1) - now).TotalSeconds
            };
            Send(peerId, response, ServerMessageType.ServerStatisticsResponse);
        }

        private void OnChatMessage(ChatMessage msg)
        {
            msg.time = DateTime.Now;
            this.lastChatTime = msg.time;
            foreach (int subscriber in this.chatSubscribers)
                Send(subscriber, msg, ServerMessageType.ChatMessage);
        }

        private void OnPostMatchResults(PostMatchResults msg)
        {
            foreach (KeyValuePair<string, PlayerMatchResult> result in msg.PlayerResults)
            {
                if (string.IsNullOrEmpty(result.Key))
                    continue;
                int total;
                this.totals.TryGetValue(result.Key, out total);
                this.totals[result.Key] = total + result.Value.Score;
            }
        }

        private void OnGetLeaderboardData(int peerId, GetLeaderboadDataMessage msg)
        {
            int index = (int)Math.Min(msg.Index ?? 0, (uint)int.MaxValue);
            List<KeyValuePair<string, int>> ordered = this.totals
                .OrderByDescending(t => t.Value)
                .ThenBy(t => t.Key, StringComparer.OrdinalIgnoreCase)
                .ThenBy(t => t.Key, StringComparer.Ordinal)
                .ToList();

            var response = new LeaderboardData();
            for (int i = index; i < ordered.Count && i - index < msg.Count; i++)
                response.Rows.Add(new LeaderboardRow { Pos = i + 1, Gamertag = ordered[i].Key, Score = ordered[i].Value });
            Send(peerId, response, ServerMessageType.LeaderboardData);
        }

        #endregion

        private ushort VersionOf(int peerId)
        {
            ushort version;
            return this.versionByPeer.TryGetValue(peerId, out version) ? version : this.gameVersion;
        }

        private void Send(int peerId, ServerMessage message, ServerMessageType type)
        {
            Packet packet = this.peer.BorrowPacketFromPool();
            message.SerializeWithHeader(packet, type);
            this.peer.EnqueueSendTo(peerId, SendOptions.ReliableOrdered, packet);
            this.peer.ReturnPacketToPool(packet);
        }
    }
}
