// Stand-in for the outside FalconUDP library: a small working replacement written from this project's callers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace FalconUDP
{
    /// <summary>
    /// One UDP socket on 127.0.0.1 that joins other peers, exchanges packets with them, and discovers,
    /// punches through to and pings end points. All work is done on the caller's thread, in Update and
    /// SendEnquedPackets. Everything is sent to 127.0.0.1 only.
    /// </summary>
    public class FalconPeer
    {
        // A datagram starts with its kind. Data is followed by the application bytes; every other kind
        // by [Int32 number][bool hasToken][Guid token][UInt64 ticks][UInt16-sized text][rest].
        private enum Kind : byte
        {
            JoinRequest = 1, JoinAccept, JoinReject, Bye, DiscoverRequest, DiscoverReply,
            PunchRequest, PunchReply, Ping, Pong, Data, KeepAlive,
        }

        private sealed class RemotePeer
        {
            public int Id;
            public IPEndPoint EndPoint;
            public List<KeyValuePair<SendOptions, byte[]>> Queue = new List<KeyValuePair<SendOptions, byte[]>>();
            public TimeSpan LastReceived, LastSent, RoundTripTime, LastInOrderDue;
        }

        private sealed class PendingJoin
        {
            public int Number;
            public IPEndPoint EndPoint;
            public byte[] Request;
            public byte[] UserData;
            public Action<FalconOperationResult<int>> Callback;
            public TimeSpan StartedAt, LastSentAt;
        }

        // Count signals of Datagram sent to EndPoints over Duration: a discovery, punch-through or assist.
        private sealed class Signals
        {
            public IPEndPoint[] EndPoints;
            public byte[] Datagram;
            public Guid? Token;
            public TimeSpan StartedAt, Duration;
            public int Count, Sent;
            public List<IPEndPoint> Found = new List<IPEndPoint>();
            public Action<IPEndPoint[]> DiscoveryCallback;
            public Action<bool, IPEndPoint> PunchThroughCallback;
        }

        private sealed class DelayedDatagram
        {
            public TimeSpan Due;
            public int PeerId;
            public IPEndPoint EndPoint;
            public byte[] Datagram;
        }

        private static readonly TimeSpan JoinTimeout = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan JoinResendInterval = TimeSpan.FromMilliseconds(500);
        private static readonly TimeSpan NotRespondingAfter = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan KeepAliveAfter = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan DropSilentPeerAfter = TimeSpan.FromSeconds(10);

        private readonly Action<Packet> processReceivedPacket;
        private readonly Stopwatch stopwatch = new Stopwatch();
        private readonly Random random = new Random();
        private readonly byte[] receiveBuffer = new byte[65536];
        private readonly Stack<Packet> pool = new Stack<Packet>();
        private readonly Dictionary<int, RemotePeer> peers = new Dictionary<int, RemotePeer>();
        private readonly List<PendingJoin> pendingJoins = new List<PendingJoin>();
        private readonly List<Signals> discoveries = new List<Signals>();
        private readonly List<Signals> punchThroughs = new List<Signals>();
        private readonly List<Signals> assists = new List<Signals>();
        private readonly HashSet<Guid?> assistedTokens = new HashSet<Guid?>();
        private readonly List<DelayedDatagram> delayed = new List<DelayedDatagram>();
        private Socket socket;
        private int nextPeerId = 1, nextJoinNumber = 1;
        private bool collectingStatistics, acceptJoinRequests, replyToDiscoveryRequests, replyToAnonymousPings;
        private string joinPassword;

        public FalconPeer(int port, Action<Packet> processReceivedPacketDelegate, FalconPoolSizes poolSizes)
        {
            // The pool sizes argument is ignored here: packets are made on demand by
            // BorrowPacketFromPool, and at most 256 are kept for reuse. FalconUDP instead sizes
            // its pools from FalconPoolSizes.
            this.Port = port;
            this.processReceivedPacket = processReceivedPacketDelegate;
            this.Statistics = new Statistics(this.stopwatch);
        }

        public event Action<int, Packet> PeerAdded;
        public event Action<int> PeerDropped;
        public event Action<IPEndPoint> PeerDiscovered;
        public event Action<int, TimeSpan> PongReceivedFromPeer;
        public event Action<IPEndPoint, TimeSpan> PongReceivedFromUnknownPeer;

        public int Port { get; private set; }
        public bool IsStarted { get; private set; }
        public Statistics Statistics { get; private set; }
        public TimeSpan SimulateDelayTimeSpan { get; set; }
        public TimeSpan SimulateDelayJitterTimeSpan { get; set; }
        public double SimulatePacketLossChance { get; set; }

        /// <summary>
        /// True when any network interface is up, loopback included.
        /// </summary>
        public static bool GetIsNetworkAvaliable()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces().Any(ni => ni.OperationalStatus == OperationalStatus.Up
                    || (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback && ni.OperationalStatus != OperationalStatus.Down));
            }
            catch (NetworkInformationException)
            {
                return false;
            }
        }

        public FalconOperationResult TryStart()
        {
            if (this.IsStarted)
                return new FalconOperationResult(false, "Already started.");
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                s.Bind(new IPEndPoint(IPAddress.Loopback, this.Port));
                s.Blocking = false;
            }
            catch (Exception ex)
            {
                s.Dispose();
                return new FalconOperationResult(false, "Could not bind 127.0.0.1:" + this.Port + ": " + ex.Message, ex);
            }
            this.socket = s;
            this.Port = ((IPEndPoint)s.LocalEndPoint).Port;
            this.stopwatch.Restart();
            this.IsStarted = true;
            return new FalconOperationResult(true, null);
        }

        /// <summary>
        /// Says bye to every peer, then closes the socket; PeerDropped is not raised.
        /// </summary>
        public void Stop()
        {
            if (!this.IsStarted)
                return;
            foreach (int id in this.peers.Keys.ToList())
                SayByeAndForget(id);
            this.IsStarted = false;
            this.socket.Dispose();
            this.socket = null;
            this.pendingJoins.Clear();
            this.discoveries.Clear();
            this.punchThroughs.Clear();
            this.assists.Clear();
            this.assistedTokens.Clear();
        }

        public TimeSpan GetEllapsedSinceStarted() => this.stopwatch.Elapsed;

        public List<IPEndPoint> GetLocalIPEndPoints() => new List<IPEndPoint> { new IPEndPoint(IPAddress.Loopback, this.Port) };

        public void SetVisibility(bool acceptJoinRequests, string joinPassword = null, bool replyToDiscoveryRequests = false,
            bool replyToAnonymousPings = false)
        {
            this.acceptJoinRequests = acceptJoinRequests;
            this.joinPassword = joinPassword;
            this.replyToDiscoveryRequests = replyToDiscoveryRequests;
            this.replyToAnonymousPings = replyToAnonymousPings;
        }

        public void StartCollectingStatistics() => this.collectingStatistics = true;

        public Packet BorrowPacketFromPool() => this.pool.Count > 0 ? this.pool.Pop() : new Packet();

        public void ReturnPacketToPool(Packet packet)
        {
            if (packet == null || this.pool.Count >= 256 || this.pool.Contains(packet))
                return;
            packet.Reset();
            this.pool.Push(packet);
        }

        public Dictionary<int, IPEndPoint> GetAllRemotePeers() => this.peers.Values.ToDictionary(p => p.Id, p => p.EndPoint);

        public bool TryGetPeerIPEndPoint(int peerId, out IPEndPoint ipEndPoint)
        {
            ipEndPoint = this.peers.TryGetValue(peerId, out RemotePeer peer) ? peer.EndPoint : null;
            return peer != null;
        }

        public QualityOfService GetPeerQualityOfService(int peerId)
        {
            if (!this.peers.TryGetValue(peerId, out RemotePeer peer))
                return new QualityOfService();
            return new QualityOfService
            {
                RoudTripTime = peer.RoundTripTime,
                IsNotResponding = this.stopwatch.Elapsed - peer.LastReceived > NotRespondingAfter,
            };
        }

        /// <summary>
        /// Asks the end point to take it as a peer; the callback, which may be null, gets the peer id or why not.
        /// </summary>
        public void TryJoinPeerAsync(IPEndPoint endPoint, string pass, Action<FalconOperationResult<int>> callback,
            Packet userData = null)
        {
            RemotePeer existing = endPoint == null ? null : FindPeer(endPoint);
            if (!this.IsStarted || endPoint == null || existing != null)
            {
                callback?.Invoke(existing != null ? new FalconOperationResult<int>(true, existing.Id)
                    : new FalconOperationResult<int>(false, "Not started, or no end point to join."));
                return;
            }
            PendingJoin join = new PendingJoin
            {
                Number = this.nextJoinNumber++,
                EndPoint = ToLoopback(endPoint),
                UserData = userData == null ? null : userData.ToArray(),
                Callback = callback,
                StartedAt = this.stopwatch.Elapsed,
                LastSentAt = this.stopwatch.Elapsed,
            };
            // rest: whether there is user data, then the user data
            byte[] rest = new byte[] { join.UserData == null ? (byte)0 : (byte)1 }.Concat(join.UserData ?? new byte[0]).ToArray();
            join.Request = Control(Kind.JoinRequest, join.Number, null, 0, pass, rest);
            this.pendingJoins.Add(join);
            SendRaw(join.EndPoint, join.Request);
        }

        public void DiscoverFalconPeersAsync(TimeSpan timeSpan, int port, Guid? token, Action<IPEndPoint[]> callback,
            int signalsToEmit)
        {
            Signals discovery = StartSignals(this.discoveries, new[] { new IPEndPoint(IPAddress.Loopback, port) }, timeSpan,
                signalsToEmit, token, Kind.DiscoverRequest);
            if (discovery != null)
                discovery.DiscoveryCallback = callback;
        }

        public void PunchThroughToAsync(IEnumerable<IPEndPoint> endPoints, TimeSpan timeSpan, int numOfRequests, Guid? token,
            Action<bool, IPEndPoint> callback)
        {
            Signals punchThrough = StartSignals(this.punchThroughs, endPoints.Select(ToLoopback).ToArray(), timeSpan,
                numOfRequests, token, Kind.PunchRequest);
            if (punchThrough != null)
                punchThrough.PunchThroughCallback = callback;
        }

        /// <summary>
        /// From now on answers punch-through requests carrying the token, and sends its own to the end point.
        /// </summary>
        public void AssistPunchThroughFromAsync(IPEndPoint endPoint, TimeSpan timeSpan, int numOfRequests, Guid? token)
        {
            if (StartSignals(this.assists, new[] { ToLoopback(endPoint) }, timeSpan, numOfRequests, token, Kind.PunchRequest) != null)
                this.assistedTokens.Add(token);
        }

        public void PingPeer(int peerId)
        {
            if (this.peers.TryGetValue(peerId, out RemotePeer peer))
                SendRaw(peer.EndPoint, Control(Kind.Ping, 0, null, this.stopwatch.Elapsed.Ticks, null, null));
        }

        public void PingEndPoint(IPEndPoint ipEndPoint)
        {
            // number 1 marks a ping to an end point, whose pong is reported as from an unknown peer
            if (ipEndPoint != null)
                SendRaw(ipEndPoint, Control(Kind.Ping, 1, null, this.stopwatch.Elapsed.Ticks, null, null));
        }

        /// <summary>
        /// Copies the packet's written bytes into the peer's queue; an unknown peer is ignored.
        /// </summary>
        public void EnqueueSendTo(int peerId, SendOptions opts, Packet packet)
        {
            if (this.peers.TryGetValue(peerId, out RemotePeer peer))
                peer.Queue.Add(new KeyValuePair<SendOptions, byte[]>(opts, new[] { (byte)Kind.Data }.Concat(packet.ToArray()).ToArray()));
        }

        /// <summary>
        /// Sends the queues, applying the simulated delay, jitter and loss.
        /// </summary>
        public void SendEnquedPackets()
        {
            if (!this.IsStarted)
                return;
            TimeSpan now = this.stopwatch.Elapsed;
            SendDueDelayed(now);
            foreach (RemotePeer peer in this.peers.Values)
            {
                foreach (KeyValuePair<SendOptions, byte[]> item in peer.Queue)
                {
                    // the transport would resend a Reliable datagram, so only the others can be lost
                    if ((item.Key & SendOptions.Reliable) == 0 && this.random.NextDouble() < this.SimulatePacketLossChance)
                        continue;
                    double jitter = this.SimulateDelayJitterTimeSpan.Ticks * (this.random.NextDouble() * 2 - 1);
                    TimeSpan due = now + TimeSpan.FromTicks(Math.Max(0, this.SimulateDelayTimeSpan.Ticks + (long)jitter));
                    if ((item.Key & SendOptions.InOrder) != 0)
                    {
                        due = due < peer.LastInOrderDue ? peer.LastInOrderDue : due;
                        peer.LastInOrderDue = due;
                    }
                    peer.LastSent = now;
                    if (due <= now)
                        SendRaw(peer.EndPoint, item.Value);
                    else
                        this.delayed.Add(new DelayedDatagram { Due = due, PeerId = peer.Id, EndPoint = peer.EndPoint, Datagram = item.Value });
                }
                peer.Queue.Clear();
            }
        }

        /// <summary>
        /// Sends what is queued for the peer, delayed datagrams included, then a bye, then forgets it
        /// and raises PeerDropped, as the other side does when the bye arrives.
        /// </summary>
        public void RemovePeer(int peerId)
        {
            if (SayByeAndForget(peerId))
                PeerDropped?.Invoke(peerId);
        }

        public void RemoveAllPeers() => RemoveAllPeersExcept(0);

        public void RemoveAllPeersExcept(int peerId)
        {
            foreach (int id in this.peers.Keys.Where(id => id != peerId).ToList())
                RemovePeer(id);
        }

        private bool SayByeAndForget(int peerId)
        {
            if (!this.peers.TryGetValue(peerId, out RemotePeer peer))
                return false;
            foreach (DelayedDatagram d in this.delayed.Where(d => d.PeerId == peerId))
                SendRaw(d.EndPoint, d.Datagram);
            this.delayed.RemoveAll(d => d.PeerId == peerId);
            foreach (KeyValuePair<SendOptions, byte[]> item in peer.Queue)
                SendRaw(peer.EndPoint, item.Value);
            SendRaw(peer.EndPoint, Control(Kind.Bye, 0, null, 0, null, null));
            this.peers.Remove(peerId);
            return true;
        }

        /// <summary>
        /// Handles every datagram that arrived since the last call, in arrival order, then the timeouts.
        /// </summary>
        public void Update()
        {
            if (!this.IsStarted)
                return;
            SendDueDelayed(this.stopwatch.Elapsed);
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            while (this.IsStarted && this.socket.Available > 0)
            {
                int size;
                try
                {
                    size = this.socket.ReceiveFrom(this.receiveBuffer, ref from);
                }
                catch (SocketException ex)
                {
                    if (ex.SocketErrorCode == SocketError.ConnectionReset || ex.SocketErrorCode == SocketError.ConnectionRefused)
                        continue;
                    break;
                }
                if (this.collectingStatistics && this.receiveBuffer[0] != (byte)Kind.KeepAlive)
                    this.Statistics.AddBytesReceived(size);
                HandleDatagram(ToLoopback((IPEndPoint)from), size);
            }
            if (this.IsStarted)
                HandleTimers(this.stopwatch.Elapsed);
        }

        private void HandleDatagram(IPEndPoint from, int size)
        {
            if (from.Port == this.Port || size == 0)
                return;
            Kind kind = (Kind)this.receiveBuffer[0];
            Packet packet = new Packet(this.receiveBuffer.AsSpan(1, size - 1).ToArray());
            int number = 0;
            Guid? token = null;
            long ticks = 0;
            string text = null;
            byte[] rest;
            try
            {
                if (kind != Kind.Data)
                {
                    number = packet.ReadInt32();
                    bool hasToken = packet.ReadBool();
                    Guid guid = packet.ReadGuid();
                    token = hasToken ? guid : (Guid?)null;
                    ticks = (long)packet.ReadUInt64();
                    text = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
                }
                rest = packet.ReadBytes(packet.BytesRemaining);
            }
            catch (InvalidOperationException)
            {
                return; // a malformed datagram is skipped
            }

            TimeSpan now = this.stopwatch.Elapsed;
            RemotePeer peer = FindPeer(from);
            if (peer != null)
                peer.LastReceived = now;
            switch (kind)
            {
                case Kind.JoinRequest:
                    HandleJoinRequest(from, peer, number, text, rest);
                    break;
                case Kind.JoinAccept:
                case Kind.JoinReject:
                    HandleJoinAnswer(from, kind == Kind.JoinAccept, number, text);
                    break;
                case Kind.Bye:
                    if (peer != null)
                        Drop(peer);
                    break;
                case Kind.DiscoverRequest:
                    if (this.replyToDiscoveryRequests || (token.HasValue && this.assistedTokens.Contains(token)))
                        SendRaw(from, Control(Kind.DiscoverReply, 0, token, 0, null, null));
                    break;
                case Kind.DiscoverReply:
                    foreach (Signals discovery in this.discoveries.Where(d => d.EndPoints[0].Port == from.Port && !d.Found.Contains(from)).ToList())
                    {
                        discovery.Found.Add(from);
                        PeerDiscovered?.Invoke(from);
                    }
                    break;
                case Kind.PunchRequest:
                    if (this.assistedTokens.Contains(token))
                        SendRaw(from, Control(Kind.PunchReply, 0, token, 0, null, null));
                    break;
                case Kind.PunchReply:
                    foreach (Signals punchThrough in this.punchThroughs.Where(p => p.Token == token && p.EndPoints.Contains(from)).ToList())
                    {
                        this.punchThroughs.Remove(punchThrough);
                        punchThrough.PunchThroughCallback?.Invoke(true, from);
                    }
                    break;
                case Kind.Ping:
                    if (peer != null || this.replyToAnonymousPings)
                        SendRaw(from, Control(Kind.Pong, number, null, ticks, null, null));
                    break;
                case Kind.Pong:
                    TimeSpan roundTrip = TimeSpan.FromTicks(Math.Max(0, now.Ticks - ticks));
                    if (peer != null)
                        peer.RoundTripTime = roundTrip;
                    if (number == 0 && peer != null)
                        PongReceivedFromPeer?.Invoke(peer.Id, roundTrip);
                    else
                        PongReceivedFromUnknownPeer?.Invoke(from, roundTrip);
                    break;
                case Kind.Data:
                    if (peer != null && this.processReceivedPacket != null)
                        this.processReceivedPacket(new Packet(rest) { PeerId = peer.Id });
                    break;
            }
        }

        private void HandleJoinRequest(IPEndPoint from, RemotePeer peer, int number, string pass, byte[] rest)
        {
            // an endpoint that already is a peer may have missed the first accept
            if (peer == null && (!this.acceptJoinRequests || (pass ?? string.Empty) != (this.joinPassword ?? string.Empty)))
            {
                string reason = this.acceptJoinRequests ? "Wrong password." : "Not accepting join requests.";
                SendRaw(from, Control(Kind.JoinReject, number, null, 0, reason, null));
                return;
            }
            bool isNew = peer == null;
            peer = peer ?? AddPeer(from);
            SendRaw(from, Control(Kind.JoinAccept, number, null, 0, null, null));
            if (isNew)
                PeerAdded?.Invoke(peer.Id, rest.Length > 0 && rest[0] != 0 ? new Packet(rest.AsSpan(1).ToArray()) { PeerId = peer.Id } : null);
        }

        private void HandleJoinAnswer(IPEndPoint from, bool accepted, int number, string reason)
        {
            PendingJoin join = this.pendingJoins.Find(j => j.Number == number && j.EndPoint.Equals(from));
            if (join == null)
                return;
            this.pendingJoins.Remove(join);
            RemotePeer peer = FindPeer(from);
            if (accepted && peer == null)
            {
                peer = AddPeer(from);
                PeerAdded?.Invoke(peer.Id, join.UserData == null ? null : new Packet(join.UserData) { PeerId = peer.Id });
            }
            join.Callback?.Invoke(accepted ? new FalconOperationResult<int>(true, peer.Id)
                : new FalconOperationResult<int>(false, reason ?? "Join refused."));
        }

        private void Drop(RemotePeer peer)
        {
            this.peers.Remove(peer.Id);
            this.delayed.RemoveAll(d => d.PeerId == peer.Id);
            PeerDropped?.Invoke(peer.Id);
        }

        private void HandleTimers(TimeSpan now)
        {
            // a peer that went without a bye falls silent; the other side ignores a keep-alive, and
            // neither side counts it in the statistics
            foreach (RemotePeer peer in this.peers.Values.ToList())
            {
                if (!this.peers.ContainsKey(peer.Id))
                    continue; // an earlier PeerDropped handler removed it
                if (now - peer.LastReceived >= DropSilentPeerAfter)
                    Drop(peer);
                else if (now - peer.LastSent >= KeepAliveAfter)
                {
                    peer.LastSent = now;
                    SendRaw(peer.EndPoint, Control(Kind.KeepAlive, 0, null, 0, null, null));
                }
            }
            foreach (PendingJoin join in this.pendingJoins.ToList())
            {
                if (now - join.StartedAt >= JoinTimeout)
                {
                    if (this.pendingJoins.Remove(join)) // not when an earlier callback stopped this peer
                        join.Callback?.Invoke(new FalconOperationResult<int>(false, "No answer to the join request from " + join.EndPoint + "."));
                }
                else if (now - join.LastSentAt >= JoinResendInterval)
                {
                    join.LastSentAt = now;
                    SendRaw(join.EndPoint, join.Request);
                }
            }
            foreach (Signals signals in this.discoveries.Concat(this.punchThroughs).Concat(this.assists).ToList())
            {
                EmitDueSignals(signals, now);
                if (now - signals.StartedAt < signals.Duration)
                    continue;
                if (this.discoveries.Remove(signals))
                    signals.DiscoveryCallback?.Invoke(signals.Found.ToArray());
                else if (this.punchThroughs.Remove(signals))
                    signals.PunchThroughCallback?.Invoke(false, null);
                else
                    this.assists.Remove(signals);
            }
        }

        private Signals StartSignals(List<Signals> list, IPEndPoint[] endPoints, TimeSpan duration, int count, Guid? token, Kind kind)
        {
            if (!this.IsStarted)
                return null;
            Signals signals = new Signals
            {
                EndPoints = endPoints,
                Datagram = Control(kind, 0, token, 0, null, null),
                Token = token,
                StartedAt = this.stopwatch.Elapsed,
                Duration = duration,
                Count = Math.Max(1, count),
            };
            list.Add(signals);
            EmitDueSignals(signals, signals.StartedAt);
            return signals;
        }

        private void EmitDueSignals(Signals signals, TimeSpan now)
        {
            while (signals.Sent < signals.Count && now - signals.StartedAt >= signals.Duration * signals.Sent / signals.Count)
            {
                foreach (IPEndPoint endPoint in signals.EndPoints)
                    SendRaw(endPoint, signals.Datagram);
                signals.Sent++;
            }
        }

        private void SendDueDelayed(TimeSpan now)
        {
            // in list order, so that an InOrder datagram never overtakes an earlier one
            List<DelayedDatagram> due = this.delayed.Where(d => d.Due <= now).ToList();
            this.delayed.RemoveAll(d => d.Due <= now);
            foreach (DelayedDatagram d in due)
                SendRaw(d.EndPoint, d.Datagram);
        }

        private RemotePeer AddPeer(IPEndPoint endPoint)
        {
            RemotePeer peer = new RemotePeer { Id = this.nextPeerId++, EndPoint = endPoint, LastReceived = this.stopwatch.Elapsed, LastSent = this.stopwatch.Elapsed };
            this.peers.Add(peer.Id, peer);
            return peer;
        }

        private RemotePeer FindPeer(IPEndPoint endPoint) => this.peers.Values.FirstOrDefault(p => p.EndPoint.Port == endPoint.Port);

        private static IPEndPoint ToLoopback(IPEndPoint endPoint) => new IPEndPoint(IPAddress.Loopback, endPoint.Port);

        private static byte[] Control(Kind kind, int number, Guid? token, long ticks, string text, byte[] rest)
        {
            Packet packet = new Packet();
            packet.WriteByte((byte)kind);
            packet.WriteInt32(number);
            packet.WriteBool(token.HasValue);
            packet.WriteGuid(token ?? Guid.Empty);
            packet.WriteUInt64((ulong)ticks);
            packet.WriteStringPrefixSize(text, Encoding.UTF8);
            packet.WriteBytes(rest);
            return packet.ToArray();
        }

        private void SendRaw(IPEndPoint endPoint, byte[] datagram)
        {
            if (!this.IsStarted)
                return;
            try
            {
                // the stand-in's network is this machine: only 127.0.0.1 is ever sent to
                this.socket.SendTo(datagram, new IPEndPoint(IPAddress.Loopback, endPoint.Port));
                if (this.collectingStatistics && datagram[0] != (byte)Kind.KeepAlive)
                    this.Statistics.AddBytesSent(datagram.Length);
            }
            catch (SocketException)
            {
                // nobody listening there, or no room to send: UDP promises nothing
            }
        }
    }
}
