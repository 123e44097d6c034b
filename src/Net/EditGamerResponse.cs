/*
 * Replies to an edit with a success flag, followed by a failure message only when the edit failed.
 * On success nothing else follows and NonSuccessMessage stays null.
 */
using System.Text;
using FalconUDP;
using Gnomic.IO;

namespace Microsoft.Xna.Framework.Net
{
    class EditGamerResponse : ServerMessage
    {
        public bool Success;
        public string NonSuccessMessage;

        public override void Serialize(FalconUDP.Packet packet)
        {
            packet.WriteBool(this.Success);
            if (!this.Success)
            {
                packet.WriteStringPrefixSize(this.NonSuccessMessage, Encoding.UTF8);
            }
        }

        public static EditGamerResponse Deserialize(Packet packet)
        {
            var msg = new EditGamerResponse();
            msg.Success = packet.ReadBool();
            if (!msg.Success)
            {
                msg.NonSuccessMessage = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            }
            return msg;
        }
    }
}
