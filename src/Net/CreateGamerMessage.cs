/*
 * Serializes an account-creation request: gamertag, a 48-byte code and email, then an optional
 * Steam id and optional gamer data, each behind a presence flag. Deserialize accepts packets that
 * end before either optional part.
 */
using System.Text;
using FalconUDP;
using Gnomic.IO;

namespace Microsoft.Xna.Framework.Net
{
    class CreateGamerMessage : ServerMessage
    {
        public string Gamertag;
        public byte[] Code;
        public string Email;
        public ulong? SteamId;
        public byte[] GamerData;

        public override void Serialize(FalconUDP.Packet packet)
        {
            packet.WriteStringPrefixSize(this.Gamertag, Encoding.UTF8);
            // No length prefix is written, and Deserialize reads exactly 48 bytes back, so Code
            // must be that long.
            packet.WriteBytes(this.Code);
            packet.WriteStringPrefixSize(this.Email, Encoding.UTF8);
            if (this.SteamId.HasValue)
            {
                packet.WriteBool(true);
                packet.WriteUInt64(this.SteamId.Value);
            }
            else
            {
                packet.WriteBool(false);
            }
            if (this.GamerData != null)
            {
                packet.WriteBool(true);
                // The length prefix is a UInt16, so gamer data must stay within 65535 bytes to
                // round-trip.
                packet.WriteUInt16((ushort)this.GamerData.Length);
                packet.WriteBytes(this.GamerData);
            }
            else
            {
                packet.WriteBool(false);
            }
        }

        public static CreateGamerMessage Deserialize(Packet packet)
        {
            var msg = new CreateGamerMessage()
            {
                Gamertag = packet.ReadStringPrefixedWithSize(Encoding.UTF8),
                Code = packet.ReadBytes(48),
                Email = packet.ReadStringPrefixedWithSize(Encoding.UTF8),
            };

            //backwards compat - only read if it's present - old versions of xna will not send this data
            if (packet.BytesRemaining > 0 && packet.ReadBool())
            {
                msg.SteamId = packet.ReadUInt64();
            }

            // Checking BytesRemaining before each flag means a packet that ends after the email
            // leaves both SteamId and GamerData null without any further reads. A false flag skips
            // its value because && short-circuits.
            if (packet.BytesRemaining > 0 && packet.ReadBool())
            {
                var gamerDataLength = packet.ReadUInt16();
                msg.GamerData = packet.ReadBytes(gamerDataLength);
            }

            return msg;
        }
    }
}
