/*
 * Answers a Steam login with a one-byte result and, only when the result is Success, an embedded
 * logon response whose layout depends on the game version.
 */
using FalconUDP;
using Gnomic.IO;

namespace Microsoft.Xna.Framework.Net
{
    class LoginSteamUserResponse : ServerMessage
    {
        public LoginSteamUserResult Result;
        public GamerLogonResponseMessage LogonResponseMessage;

        public override void Serialize(Packet packet)
        {
            packet.WriteByte((byte)this.Result);
            if (Result == LoginSteamUserResult.Success)
            {
                // LogonResponseMessage must be set whenever Result is Success, because it is
                // dereferenced here.
                this.LogonResponseMessage.Serialize(packet);
            }
        }

        public static LoginSteamUserResponse Deserialize(Packet packet, int gameVersion)
        {
            var message = new LoginSteamUserResponse();
            message.Result = (LoginSteamUserResult)packet.ReadByte();
            if (message.Result == LoginSteamUserResult.Success)
            {
                // The caller must pass the sender's game version, because the embedded response
                // includes an email field only for versions 259 and up.
                message.LogonResponseMessage = GamerLogonResponseMessage.Deserialize(packet, gameVersion);
            }
            return message;
        }
    }
}
