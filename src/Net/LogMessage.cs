/*
 * Carries a log line as a category byte followed by the UTF-8 message text.
 */
using System.Text;
using FalconUDP;
using Gnomic.IO;

namespace Microsoft.Xna.Framework.Net
{
    class LogMessage : ServerMessage
    {
        public ServerLogCategory Category;
        public string Message;

        public override void Serialize(Packet packet)
        {
            // The category is narrowed to one byte, so ServerLogCategory values must fit in 0–255
            // to round-trip.
            packet.WriteByte((byte)this.Category);
            packet.WriteStringPrefixSize(this.Message, Encoding.UTF8);
        }

        public static LogMessage Deserialize(Packet packet)
        {
            var msg = new LogMessage()
            {
                Category = (ServerLogCategory)packet.ReadByte(),
                Message = packet.ReadStringPrefixedWithSize(Encoding.UTF8)
            };
            return msg;
        }
    }
}
