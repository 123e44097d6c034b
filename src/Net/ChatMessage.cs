/*
 * Carries one chat line (hue byte, gamertag, text) and the time it was sent. The time travels as
 * an age in whole seconds, so each end rebuilds it against its own clock.
 */
using System;
using System.Linq;
using System.Text;
using FalconUDP;
using Gnomic.IO;

namespace Microsoft.Xna.Framework.Net
{
    class ChatMessage : ServerMessage
    {
        internal DateTime time;
        internal byte hue;
        internal string gamerTag;
        internal string message;

        public override void Serialize(Packet packet)
        {
            packet.WriteByte(this.hue);
            packet.WriteStringPrefixSize(this.gamerTag, Encoding.UTF8);
            packet.WriteStringPrefixSize(this.message, Encoding.UTF8);
            var age = (DateTime.Now - this.time);
            // The age is capped to fit a UInt16. For example, a message two days old (172800 s) is
            // sent as 65535, which is about 18 hours.
            var ageSeconds = Math.Min(UInt16.MaxValue, (int)age.TotalSeconds);
            packet.WriteUInt16((UInt16)ageSeconds);
        }

        public static ChatMessage Deserialize(Packet packet)
        {
            var response = new ChatMessage();
            response.hue = packet.ReadByte();
            response.gamerTag = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            response.message = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            // Packets without the trailing age leave time at default(DateTime).
            if (packet.BytesRemaining > 0)
            {
                var ageSeconds = packet.ReadUInt16();
                var age = new TimeSpan(0, 0, ageSeconds);
                response.time = DateTime.Now - age;
            }
            return response;
        }
    }
}
