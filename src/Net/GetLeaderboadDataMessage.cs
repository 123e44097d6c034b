/*
 * Requests leaderboard rows. It sends the type and span as one byte each, an optional index behind
 * a presence flag, a UInt16 row count and UTF-8 search text, and reads them back in the same
 * order.
 */
using System;
using System.Linq;
using System.Text;
using FalconUDP;
using Gnomic.IO;

namespace Microsoft.Xna.Framework.Net
{
    class GetLeaderboadDataMessage : ServerMessage
    {
        internal LeaderboardType Type;
        internal LeaderboardSpan Span;
        internal uint? Index;

        internal ushort Count;

        internal string SearchText;

        public override void Serialize(Packet packet)
        {
            // Both enums are narrowed to a byte, and Deserialize casts the byte back without
            // checking it, so their values must fit in 0–255.
            packet.WriteByte((byte)this.Type);
            packet.WriteByte((byte)this.Span);
            // When Index is null only the false flag is written, and the reader then leaves Index
            // null.
            packet.WriteBool(this.Index.HasValue);
            if (this.Index.HasValue)
            {
                packet.WriteUInt32(this.Index.Value);
            }
            packet.WriteUInt16(this.Count);
            packet.WriteStringPrefixSize(this.SearchText, Encoding.UTF8);
        }

        public static GetLeaderboadDataMessage Deserialize(Packet packet)
        {
            GetLeaderboadDataMessage msg = new GetLeaderboadDataMessage();
            msg.Type = (LeaderboardType)packet.ReadByte();
            msg.Span = (LeaderboardSpan)packet.ReadByte();
            bool usingIndex = packet.ReadBool();
            if (usingIndex)
            {
                msg.Index = packet.ReadUInt32();
            }
            msg.Count = packet.ReadUInt16();
            msg.SearchText = packet.ReadStringPrefixedWithSize(Encoding.UTF8);
            return msg;
        }


    }
}
