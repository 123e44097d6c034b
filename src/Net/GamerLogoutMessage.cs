/*
 * Announces a logout with only the gamertag, written and read as one UTF-8 length-prefixed string.
 */
using System.Text;
using FalconUDP;
using Gnomic.IO;

namespace Microsoft.Xna.Framework.Net
{
    class GamerLogoutMessage : ServerMessage
    {
        public string Gamertag;

        public override void Serialize(FalconUDP.Packet packet)
        {
            packet.WriteStringPrefixSize(this.Gamertag, Encoding.UTF8);
        }

        public static GamerLogoutMessage Deserialize(Packet packet)
        {
            return new GamerLogoutMessage()
            {
                Gamertag = packet.ReadStringPrefixedWithSize(Encoding.UTF8)
            };
        }
    }
}
