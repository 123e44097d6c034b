/*
 * Wraps a logon message as a profile request. The packet body is only what the embedded logon
 * message writes, with nothing before or after it.
 */
using FalconUDP;

namespace Microsoft.Xna.Framework.Net
{
    class RequestProfileRequest : ServerMessage
    {
        public GamerLogonMessage LogonMessage;

        public override void Serialize(FalconUDP.Packet packet)
        {
            LogonMessage.Serialize(packet);
        }

        public static RequestProfileRequest Deserialize(Packet packet)
        {
            var message = new RequestProfileRequest();
            message.LogonMessage = GamerLogonMessage.Deserialize(packet);

            return message;
        }
    }
}
