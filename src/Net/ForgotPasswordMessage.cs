/*
 * Sends a password-reset request as one UTF-8 length-prefixed string in the gamertag-or-email
 * field. The packet carries no marker saying which kind of value it holds.
 */
using System.Text;
using FalconUDP;
using Gnomic.IO;

namespace Microsoft.Xna.Framework.Net
{
    class ForgotPasswordMessage : ServerMessage
    {
        public string GamertagOrEmail;

        public override void Serialize(FalconUDP.Packet packet)
        {
            packet.WriteStringPrefixSize(this.GamertagOrEmail, Encoding.UTF8);
        }

        public static ForgotPasswordMessage Deserialize(Packet packet)
        {
            var msg = new ForgotPasswordMessage();
            msg.GamertagOrEmail = packet.ReadStringPrefixedWithSize(Encoding.UTF8);

            return msg;
        }
    }
}
