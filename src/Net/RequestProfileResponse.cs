/*
 * Answers a profile request with a one-byte result and an optional logon response behind a
 * presence flag. Unlike the Steam login reply, the embedded response is sent whenever it is
 * non-null, whatever the result.
 */
using FalconUDP;
using Gnomic.IO;

namespace Microsoft.Xna.Framework.Net
{
    class RequestProfileResponse : ServerMessage
    {
        public RequestProfileResult Result;
        public GamerLogonResponseMessage LogonResponseMessage;

        public override void Serialize(Packet packet)
        {
            packet.WriteByte((byte)this.Result);
            if (this.LogonResponseMessage != null)
            {
                packet.WriteBool(true);
                this.LogonResponseMessage.Serialize(packet);
            }
            else
            {
                packet.WriteBool(false);
            }
        }

        public static RequestProfileResponse Deserialize(Packet packet, int gameVersion)
        {
            var message = new RequestProfileResponse();
            message.Result = (RequestProfileResult)packet.ReadByte();
            bool hasResponse = packet.ReadBool();
            if (hasResponse)
            {
                // The game version passed here must match the sender's, so the version-dependent
                // email field inside the response is read correctly.
                message.LogonResponseMessage = GamerLogonResponseMessage.Deserialize(packet, gameVersion);
            }
            return message;
        }
    }
}
