/*
 * Replies to account creation with a success flag, followed by the 48-byte code on success or a
 * failure message otherwise. After Deserialize, exactly one of Code and NonSuccessMessage is set.
 */
using System.Text;
using FalconUDP;
using Gnomic.IO;

namespace Microsoft.Xna.Framework.Net
{
    class CreateGamerResponse : ServerMessage
    {
        public bool Success;
        public byte[] Code;
        public string NonSuccessMessage;

        public override void Serialize(FalconUDP.Packet packet)
        {
            packet.WriteBool(this.Success);
            if (this.Success)
            {
                // The code is written without a length because the reader always takes exactly 48
                // bytes here.
                packet.WriteBytes(this.Code);
            }
            else
            {
                packet.WriteStringPrefixSize(this.NonSuccessMessage, Encoding.UTF8);
            }
        }

        public static CreateGamerResponse Deserialize(Packet packet)
        {
            var msg = new CreateGamerResponse();
            msg.Success = packet.ReadBool();
            if (msg.Success)
            {
                msg.Code = packet.ReadBytes(48);
            }
            else
            {
                msg.NonSuccessMessage = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            }
            return msg;
        }
    }
}
