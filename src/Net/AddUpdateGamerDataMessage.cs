/*
 * Writes a gamertag, a code and optional gamer data to a packet in that fixed order. Deserialize
 * reads the code as exactly 48 bytes and takes every remaining byte as gamer data.
 */
using System.Text;
using FalconUDP;
using Gnomic.IO;

namespace Microsoft.Xna.Framework.Net
{
    class AddUpdateGamerDataMessage : ServerMessage
    {
        public string Gamertag;
        public byte[] Code;
        public byte[] GamerData;

        public override void Serialize(FalconUDP.Packet packet)
        {
            packet.WriteStringPrefixSize(this.Gamertag, Encoding.UTF8);
            // The code is written without a length prefix, so it must be 48 bytes long or the
            // reader will misplace the gamer data that follows.
            packet.WriteBytes(this.Code);
            packet.WriteBytes(this.GamerData);
        }

        public static AddUpdateGamerDataMessage Deserialize(Packet packet)
        {
            var msg = new AddUpdateGamerDataMessage();
            msg.Gamertag = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            msg.Code = packet.ReadBytes(48);
            // If the packet ends right after the code, GamerData stays null.
            if (packet.BytesRemaining > 0)
            {
                msg.GamerData = packet.ReadBytes(packet.BytesRemaining);
            }
            return msg;
        }
    }
}
