/*
 * Binary messages exchanged with the server for listing, publishing, updating and removing games,
 * introductions, peer pings and gamer logon, written into FalconUDP packets. Each class's
 * Serialize writes its fields in a fixed order, and its Deserialize, or an extension method on
 * Packet, reads them back in that same order, so both sides must change together.
 * SerializeWithHeader prefixes any message with a 0xFF byte and a ServerMessageType byte. Several
 * readers check BytesRemaining, so a trailing field may be left off.
 */
using System;
using System.Net;
using FalconUDP;
using System.Text;

namespace Microsoft.Xna.Framework.Net
{
    internal static class ServerMessageExtensions
    {
        /// <summary>
        /// Reads the layout GetGamesResponseMessage.Serialize writes: success flag, message, a
        /// one-byte game count, each game, the requestor's endpoint and the IsMore flag. That class
        /// has no Deserialize of its own, so this is its reader.
        /// </summary>
        public static GetGamesResponseMessage ReadGetGamesResponse(this Packet packet)
        {
            GetGamesResponseMessage message = new GetGamesResponseMessage();

            message.Success = packet.ReadBool();
            message.NonSuccessMessage = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            byte gameCount = packet.ReadByte();
            message.Games = new GameMessage[gameCount];
            for (int i = 0; i < gameCount; i++)
                message.Games[i] = GameMessage.Deserialize(packet);
            message.RequestorIPEndPoint = packet.ReadIPEndPoint();
            message.IsMore = packet.ReadBool();
            return message;
        }

        /// <summary>
        /// Reader for ConnectToPeerMessage, which has no Deserialize. It reads the token and then
        /// the endpoint, matching that class's Serialize.
        /// </summary>
        public static ConnectToPeerMessage ReadConnectToPeer(this Packet packet)
        {
            return new ConnectToPeerMessage
            {
                Token = packet.ReadGuid(),
                PeerPublicIPEndPoint = packet.ReadIPEndPoint(),

            };
        }

    }

    abstract class ServerMessage
    {
        private const byte PrefixByte = 0xFF;

        public abstract void Serialize(Packet packet);

        /// <summary>
        /// The header is the fixed 0xFF prefix followed by the type byte, and Serialize appends the
        /// body after them. Calling Serialize alone writes the body with no header.
        /// </summary>
        public void SerializeWithHeader(Packet packet, ServerMessageType type)
        {
            packet.WriteByte(PrefixByte);
            packet.WriteByte((byte)type);
            this.Serialize(packet);
        }
    }

    class RequestResponseMessage : ServerMessage
    {
        public bool Success;
        public string NonSuccessMessage;

        public override void Serialize(Packet packet)
        {
            packet.WriteBool(this.Success);
            packet.WriteStringPrefixSize(this.NonSuccessMessage, Encoding.UTF8);
        }

        public static RequestResponseMessage Deserialize(Packet packet)
        {
            return new RequestResponseMessage()
            {
                Success = packet.ReadBool(),
                NonSuccessMessage = packet.ReadStringPrefixedWithSize(Encoding.UTF8)
            };
        }
    }

    class GameMessage : ServerMessage
    {
        public string Name;
        public IPEndPoint[] IPEndPoints;
        public bool HasPassword;
        public byte NumOfPlayers;
        public byte MaxNumPlayers;
        public NetworkSessionType SessionType;
        public NetworkSessionState SessionState;
        public ushort Version;
        public NetworkSessionProperties SessionProperties;
        
        /// <summary>
        /// Used only by the server to allow the removal of a game
        /// when the connection with a peer is lost.
        /// </summary>
        public int HostPeerId
        {
            // Not part of Serialize or Deserialize, so a deserialized GameMessage always has 0
            // here.
            get;
            set;
        }

        /// <summary>
        /// Parameterless constructor used by Deserialize, which leaves HostPeerId at 0.
        /// </summary>
        internal GameMessage() { }

        public GameMessage(int hostPeerId)
        {
            this.HostPeerId = hostPeerId;
        }

        public override void Serialize(Packet packet)
        {
            packet.WriteStringPrefixSize(this.Name, Encoding.UTF8);
            // The endpoint count is written as a single byte, so at most 255 endpoints can be
            // described. The same limit applies to the game count in GetGamesResponseMessage and
            // the endpoint count in PublishGameMessage.
            packet.WriteByte((byte)this.IPEndPoints.Length);
            for (int i = 0; i < this.IPEndPoints.Length; i++)
                packet.WriteIPEndPoint(this.IPEndPoints[i]);
            packet.WriteBool(this.HasPassword);
            packet.WriteByte(this.NumOfPlayers);
            packet.WriteByte(this.MaxNumPlayers);
            packet.WriteByte((byte)this.SessionType);
            packet.WriteByte((byte)this.SessionState);
            packet.WriteUInt16(this.Version);

            // A flag byte tells the reader whether a properties block follows, which lets
            // SessionProperties be null.
            bool hasSearchProperties = this.SessionProperties != null;
            packet.WriteBool(hasSearchProperties); // indicate if we have search properties

            if (hasSearchProperties)
                this.SessionProperties.WriteToPacket(packet);
        }

        public static GameMessage Deserialize(Packet packet)
        {
            GameMessage response = new GameMessage();

            response.Name = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            byte numOfIPEndPoints = packet.ReadByte();
            response.IPEndPoints = new IPEndPoint[numOfIPEndPoints];
            for (int i = 0; i < numOfIPEndPoints; i++)
                response.IPEndPoints[i] = packet.ReadIPEndPoint();
            response.HasPassword = packet.ReadBool();
            response.NumOfPlayers = packet.ReadByte();
            response.MaxNumPlayers = packet.ReadByte();
            response.SessionType = (NetworkSessionType)packet.ReadByte();
            response.SessionState = (NetworkSessionState)packet.ReadByte();
            response.Version = packet.ReadUInt16();

            bool hasSearchProperties = packet.ReadBool(); // if we have search properties

            if(hasSearchProperties)
                response.SessionProperties = NetworkSessionProperties.ReadFromPacket(packet);

            return response;
        }
    }

    class GetGamesMessage : ServerMessage
    {
        public ushort Version;
        public NetworkSessionProperties SearchProperties;
        public string HostNameFilter;

        public override void Serialize(Packet packet)
        {
            packet.WriteUInt16(this.Version);

            if (this.SearchProperties == null)
                packet.WriteBool(false);
            else
            {
                packet.WriteBool(true);
                this.SearchProperties.WriteToPacket(packet);
            }

            // HostNameFilter is written last, so Deserialize can treat it as optional and leave it
            // null when the packet ends first.
            packet.WriteStringPrefixSize(this.HostNameFilter, Encoding.UTF8);
        }

        public static GetGamesMessage Deserialize(Packet packet)
        {
            GetGamesMessage message = new GetGamesMessage();

            message.Version = packet.ReadUInt16();

            bool hasSearchProperties = packet.ReadBool();
            if (hasSearchProperties)
                message.SearchProperties = NetworkSessionProperties.ReadFromPacket(packet);

            if(packet.BytesRemaining > 0)
                message.HostNameFilter = packet.ReadStringPrefixedWithSize(Encoding.UTF8);

            return message;
        }
    }

    class GetGamesResponseMessage : RequestResponseMessage
    {
        public GameMessage[] Games;
        public IPEndPoint RequestorIPEndPoint;
        public bool IsMore;

        public override void Serialize(Packet packet)
        {
            base.Serialize(packet);

            // A null Games array is sent as an empty list with count 0.
            if (this.Games != null)
            {
                packet.WriteByte((byte)this.Games.Length);
                for (int i = 0; i < this.Games.Length; i++)
                    this.Games[i].Serialize(packet);
            }
            else
            {
                packet.WriteByte(0);
            }

            packet.WriteIPEndPoint(this.RequestorIPEndPoint);
            packet.WriteBool(this.IsMore);
        }
    }

    /// <summary>
    /// Field order differs from GameMessage: here HasPassword and the player counts come before the
    /// endpoints, and Password is appended last.
    /// </summary>
    class PublishGameMessage : ServerMessage
    {
        public string Name;
        public bool HasPassword;
        public byte MaxNumPlayers;
        public byte CurrentNumPlayers;
        public IPEndPoint[] LocalIPEndPoints;
        public NetworkSessionType SessionType;
        public NetworkSessionState SessionState;
        public ushort Version;
        public NetworkSessionProperties SessionProperties;
        public string Password;

        public override void Serialize(Packet packet)
        {
            packet.WriteStringPrefixSize(this.Name, Encoding.UTF8);
            packet.WriteBool(this.HasPassword);
            packet.WriteByte(this.MaxNumPlayers);
            packet.WriteByte(this.CurrentNumPlayers);

            packet.WriteByte((byte)this.LocalIPEndPoints.Length);
            for (int i = 0; i < this.LocalIPEndPoints.Length; i++)
                packet.WriteIPEndPoint(this.LocalIPEndPoints[i]);

            packet.WriteByte((byte)this.SessionType);
            packet.WriteByte((byte)this.SessionState);
            packet.WriteUInt16(this.Version);

            bool hasSearchProperties = this.SessionProperties != null;
            packet.WriteBool(hasSearchProperties);

            if (hasSearchProperties)
                this.SessionProperties.WriteToPacket(packet);

            // Password is the final field. Deserialize reads it only if bytes remain and leaves it
            // null otherwise.
            packet.WriteStringPrefixSize(this.Password, Encoding.UTF8);
        }

        public static PublishGameMessage Deserialize(Packet packet)
        {
            PublishGameMessage message = new PublishGameMessage();

            message.Name = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            message.HasPassword = packet.ReadBool();
            message.MaxNumPlayers = packet.ReadByte();
            message.CurrentNumPlayers = packet.ReadByte();

            byte numOfIPEndPoints = packet.ReadByte();
            message.LocalIPEndPoints = new IPEndPoint[numOfIPEndPoints];
            for (int i = 0; i < numOfIPEndPoints; i++)
                message.LocalIPEndPoints[i] = packet.ReadIPEndPoint();

            message.SessionType = (NetworkSessionType)packet.ReadByte();
            message.SessionState = (NetworkSessionState)packet.ReadByte();
            message.Version = packet.ReadUInt16();

            bool hasSearchProperties = packet.ReadBool(); // if we have search properties
            if (hasSearchProperties)
                message.SessionProperties = NetworkSessionProperties.ReadFromPacket(packet);

            if(packet.BytesRemaining > 0)
                message.Password = packet.ReadStringPrefixedWithSize(Encoding.UTF8);

            return message;
        }
    }

    class UpdateGameMessage : ServerMessage
    {
        public byte NumOfPlayers;

        public override void Serialize(Packet packet)
        {
            packet.WriteByte(this.NumOfPlayers);
        }

        public static UpdateGameMessage Deserialize(Packet packet)
        {
            return new UpdateGameMessage { NumOfPlayers = packet.ReadByte() };
        }
    }

    class RemoveGameMessage : ServerMessage
    {
        public string GameName;

        public override void Serialize(Packet packet)
        {
            packet.WriteStringPrefixSize(this.GameName, Encoding.UTF8);
        }

        public static RemoveGameMessage Deserialize(Packet packet)
        {
            return new RemoveGameMessage { GameName = packet.ReadStringPrefixedWithSize(Encoding.UTF8) };
        }
    }

    class RequestIntroductionMessage : ServerMessage
    {
        public string GameName;
        public string Password;

        public override void Serialize(Packet packet)
        {
            packet.WriteStringPrefixSize(this.GameName, Encoding.UTF8);
            packet.WriteStringPrefixSize(this.Password, Encoding.UTF8);
        }

        public static RequestIntroductionMessage Deserialize(Packet packet)
        {
            RequestIntroductionMessage message = new RequestIntroductionMessage();

            message.GameName = packet.ReadStringPrefixedWithSize(Encoding.UTF8);

            // Password is optional and stays null when the packet ends after the game name.
            if(packet.BytesRemaining > 0)
                message.Password = packet.ReadStringPrefixedWithSize(Encoding.UTF8);

            return message;
        }
    }

    class RequestIntroductionResponseMessage : RequestResponseMessage
    {
        public Guid Token;

        public override void Serialize(Packet packet)
        {
            base.Serialize(packet);

            packet.WriteGuid(this.Token);
        }

        /// <summary>
        /// The new modifier hides RequestResponseMessage.Deserialize, so the type named at the call
        /// site picks the reader. This one reads the base fields and then the token.
        /// </summary>
        public static new RequestIntroductionResponseMessage Deserialize(Packet packet)
        {
            return new RequestIntroductionResponseMessage
            {
                Success = packet.ReadBool(),
                NonSuccessMessage = packet.ReadStringPrefixedWithSize(Encoding.UTF8),
                Token = packet.ReadGuid()
            };
        }
    }

    class PingUnkownPeerMessage : ServerMessage
    {
        public IPEndPoint IPEndPoint;
        public byte NumOfPings;
        public ushort MillisecondsInterval;

        public override void Serialize(Packet packet)
        {
            packet.WriteIPEndPoint(this.IPEndPoint);
            packet.WriteByte(this.NumOfPings);
            packet.WriteUInt16(this.MillisecondsInterval);
        }

        public static PingUnkownPeerMessage Deserialize(Packet packet)
        {
            return new PingUnkownPeerMessage
            {
                IPEndPoint = packet.ReadIPEndPoint(),
                NumOfPings = packet.ReadByte(),
                MillisecondsInterval = packet.ReadUInt16()
            };
        }
    }

    class ConnectToPeerMessage : ServerMessage
    {
        public Guid Token;
        public IPEndPoint PeerPublicIPEndPoint;

        public override void Serialize(Packet packet)
        {
            packet.WriteGuid(this.Token);
            packet.WriteIPEndPoint(this.PeerPublicIPEndPoint);
        }
    }

    class GamerLogonMessage : ServerMessage
    {
        public string GamerTag;
        public byte[] Code;
        public ushort GameVersion;
        public string Language;

        public override void Serialize(Packet packet)
        {
            packet.WriteStringPrefixSize(this.GamerTag, Encoding.UTF8);
            // Code is written raw with no length prefix, and Deserialize reads exactly 48 bytes. A
            // code of any other length shifts where GameVersion is read from.
            packet.WriteBytes(this.Code);
            packet.WriteUInt16(this.GameVersion);

            // Language is left off when it is null or empty, and the reader then supplies "en".
            if (!string.IsNullOrEmpty(this.Language))
                packet.WriteStringPrefixSize(this.Language, Encoding.UTF8);
        }

        public static GamerLogonMessage Deserialize(Packet packet)
        {
            GamerLogonMessage message = new GamerLogonMessage
            {
                GamerTag = packet.ReadStringPrefixedWithSize(Encoding.UTF8),
                Code = packet.ReadBytes(48), 
                GameVersion = packet.ReadUInt16()
            };

            if (packet.BytesRemaining > 0)
                message.Language = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            else
                message.Language = "en"; // default

            return message;
        }
    }
}
