/*
 * Sends changed game properties as a count byte followed by, for each property, a one-byte index
 * and a nullable Int32 value behind a presence flag. A null value travels as a false flag with no
 * number after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FalconUDP;

namespace Microsoft.Xna.Framework.Net
{
    class UpdateGameProperties : ServerMessage
    {
        public List<Tuple<int, int?>> NewProperties;
        public override void Serialize(Packet packet)
        {
            // The count and each index are narrowed to a byte, so at most 255 entries and indices
            // in 0–255 round-trip.
            packet.WriteByte((byte)NewProperties.Count);
            foreach (var property in NewProperties)
            {
                packet.WriteByte((byte)property.Item1);
                packet.WriteBool(property.Item2 != null);
                if (property.Item2 != null)
                {
                    packet.WriteInt32(property.Item2.Value);
                }
            }
        }

        public static UpdateGameProperties Deserialize(Packet packet)
        {
            var message = new UpdateGameProperties();
            var countOfProperties = packet.ReadByte();
            // The capacity comes from the count byte, and a zero count yields an empty list rather
            // than null.
            message.NewProperties = new List<Tuple<int, int?>>(countOfProperties);
            for (int i = 0; i < countOfProperties; i++)
            {
                var index = packet.ReadByte();
                int? value = null;
                var hasValue = packet.ReadBool();
                if (hasValue)
                {
                    value = packet.ReadInt32();
                }
                message.NewProperties.Add(new Tuple<int, int?>(index, value));
            }
            return message;
        }
    }
}
