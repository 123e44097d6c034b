/*
 * Holds the outcome of a sign-in: gamertag, email, gamer data, online-play permission, server
 * message and language code. The internal constructor sets these once, and afterwards only
 * FailedToConnectToServer and GamerData have public setters.
 */
namespace Microsoft.Xna.Framework.GamerServices
{
    internal class SignInReturnValues
    {
        /// <summary>
        /// The constructor does not set this, so it stays false unless a caller sets it.
        /// </summary>
        public bool FailedToConnectToServer { get; set; }
        public string Gamertag { get; private set; }
        public string Email { get; private set; }
        public byte[] GamerData { get; set; }
        public bool IsAllowedToPlayOnline { get; private set; }
        public string ServerMessage { get; private set; }
        public string LanguageCode { get; private set; }

        internal SignInReturnValues(string gamertag, string email, byte[] gamerData, bool isAllowedToPlayOnline, string serverMessage, string langCode)
        {
            this.Gamertag = gamertag;
            this.Email = email;
            this.GamerData = gamerData;
            this.IsAllowedToPlayOnline = isAllowedToPlayOnline;
            this.ServerMessage = serverMessage;
            this.LanguageCode = langCode;
        }
    }
}
