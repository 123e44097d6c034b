/*
 * Logs in by Steam id, sending the id, the game version and an optional language code. The
 * language is written only when it is non-empty, and the reader fills in a default when it is
 * absent.
 */
using System.Text;
using FalconUDP;
using Gnomic.IO;

namespace Microsoft.Xna.Framework.Net
{
    class LoginSteamUser : ServerMessage
    {
        public ulong SteamId;
        public ushort GameVersion;
        public string Language;

        public override void Serialize(FalconUDP.Packet packet)
        {
            packet.WriteUInt64(this.SteamId);
            packet.WriteUInt16(this.GameVersion);
            if (!string.IsNullOrEmpty(Language))
            {
                packet.WriteStringPrefixSize(this.Language, Encoding.UTF8);
            }
        }

        public static LoginSteamUser Deserialize(Packet packet)
        {
            var message = new LoginSteamUser();
            message.SteamId = packet.ReadUInt64();
            message.GameVersion = packet.ReadUInt16();
            if (packet.BytesRemaining > 0)
            {
                message.Language = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            }
            else
            {
                // A sender with a null or empty Language writes no bytes here, so the receiver
                // sees nothing left and uses "en". An empty language therefore arrives as "en".
                message.Language = "en"; //default
            }

            return message;
        }
    }
}
