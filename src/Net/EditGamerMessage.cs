/*
 * Requests a change of gamertag and email. The old tag, new tag and email are sent as three UTF-8
 * length-prefixed strings with no labels, so only their order identifies them.
 */
using System.Text;
using FalconUDP;
using Gnomic.IO;

namespace Microsoft.Xna.Framework.Net
{
    class EditGamerMessage : ServerMessage
    {
        public string GamertagOld;
        public string GamertagNew;
        public string Email;

        public override void Serialize(FalconUDP.Packet packet)
        {
            packet.WriteStringPrefixSize(this.GamertagOld, Encoding.UTF8);
            packet.WriteStringPrefixSize(this.GamertagNew, Encoding.UTF8);
            packet.WriteStringPrefixSize(this.Email, Encoding.UTF8);
        }

        public static EditGamerMessage Deserialize(Packet packet)
        {
            // Object-initializer assignments run in the order written, so these reads follow the
            // write order in Serialize.
            var msg = new EditGamerMessage()
            {
                GamertagOld = packet.ReadStringPrefixedWithSize(Encoding.UTF8),
                GamertagNew = packet.ReadStringPrefixedWithSize(Encoding.UTF8),
                Email = packet.ReadStringPrefixedWithSize(Encoding.UTF8)
            };
            return msg;
        }
    }
}
