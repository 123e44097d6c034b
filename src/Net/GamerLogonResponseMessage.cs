using System.Text;
using Gnomic.IO;
using FalconUDP;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Reply to a sign-in. The field layout depends on the game version given to the constructor,
    /// so both ends must agree on that version or every later field is misread.
    /// </summary>
    class GamerLogonResponseMessage : ServerMessage
    {
        /// <summary>
        /// Clients at or above this game version get the Email field after the gamertag; older
        /// clients never see it.
        /// </summary>
        const int EMAIL_VER = 259;

        int gameVersion;
        /// <summary>
        /// set if the logon succeeds
        /// if not you must set NonSuccessMessage with the reason the logon failed
        /// </summary>
        public bool Success;

        /// <summary>
        /// set if the logon fails
        /// </summary>
        public string NonSuccessMessage;

        /// <summary>
        /// set this if the logon succeeds
        /// </summary>
        public string Gamertag;

        /// <summary>
        /// set this if the logon succeeds
        /// </summary>
        public string Email;

        /// <summary>
        /// set this if the logon succeeds
        /// </summary>
        public bool IsAllowedToPlayOnlineGames;
        
        /// <summary>
        /// set this if the logon succeeds
        /// </summary>
        public string LanguageCode;

        /// <summary>
        /// set this if the logon succeeds
        /// </summary>
        public string Message;

        /// <summary>
        /// set this if the logon succeeds
        /// </summary>
        public byte[] GamerData;

        /// <summary>
        /// The version picks the wire layout used by Serialize.
        /// </summary>
        public GamerLogonResponseMessage(int gameVer)
        {
            this.gameVersion = gameVer;
        }

        public override void Serialize(Packet packet)
        {
            packet.WriteBool(this.Success);
            // On success only the profile fields are written; on failure only NonSuccessMessage
            // follows the flag.
            if (this.Success == true)
            {
                packet.WriteStringPrefixSize(this.Gamertag, Encoding.UTF8);
                if (this.gameVersion >= EMAIL_VER)
                {
                    packet.WriteStringPrefixSize(this.Email, Encoding.UTF8);
                }
                packet.WriteBool(this.IsAllowedToPlayOnlineGames);
                packet.WriteStringPrefixSize(this.LanguageCode, Encoding.UTF8);
                packet.WriteStringPrefixSize(this.Message, Encoding.UTF8);
                // A flag precedes the data so a null array can be told apart from none sent.
                if (this.GamerData == null)
                {
                    packet.WriteBool(false);
                }
                else
                {
                    packet.WriteBool(true);
                    // No length is written, so GamerData must be the last field; the reader takes
                    // every remaining byte.
                    packet.WriteBytes(this.GamerData);
                }
            }
            else
            {
                packet.WriteStringPrefixSize(this.NonSuccessMessage, Encoding.UTF8);
            }
        }

        public static GamerLogonResponseMessage Deserialize(Packet packet, int gameVersion)
        {
            GamerLogonResponseMessage msg = new GamerLogonResponseMessage(gameVersion);
            msg.Success = packet.ReadBool();
            if (msg.Success == true)
            {
                msg.Gamertag = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
                if (gameVersion >= EMAIL_VER)
                {
                    msg.Email = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
                }
                msg.IsAllowedToPlayOnlineGames = packet.ReadBool();
                msg.LanguageCode = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
                msg.Message = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
                bool hasGamerData = packet.ReadBool();
                if (hasGamerData)
                {
                    // Reads to the end of the packet, so a message wrapping this one can put
                    // nothing after it.
                    msg.GamerData = packet.ReadBytes(packet.BytesRemaining);
                }
            }
            else
            {
                msg.NonSuccessMessage = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            }
            return msg;
        }
    }
}
