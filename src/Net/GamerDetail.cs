/*
 * Holds one gamer's tag, opaque data bytes and sign-in flags, and serializes them to a FalconUDP
 * packet. ReadFromPacket must consume fields in exactly the order WriteToPacket emits them:
 * size-prefixed UTF-8 tag, UInt16 data length, data bytes, then one byte of flags.
 */
using System;
using System.Text;

using FalconUDP;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    class GamerDetail
    {
        public Boolean IsHidden
        {
            // Bit test against the Hidden flag, so other flags set alongside it do not affect the
            // result.
            get { return (SignInOptions & SignInOptions.Hidden) == SignInOptions.Hidden; }
        }

        public String Gamertag;
        public Byte[] GamerData;
        public SignInOptions SignInOptions;

        public void WriteToPacket(Packet packet)
        {
            packet.WriteStringPrefixSize(Gamertag, Encoding.UTF8);
            // A null array is written as length 0, so a reader cannot tell it apart from an empty
            // array.
            if (GamerData == null)
                packet.WriteUInt16(0);
            else
            {
                packet.WriteUInt16((UInt16)GamerData.Length);
                packet.WriteBytes(GamerData);
            }
            packet.WriteByte((Byte)SignInOptions);
        }

        public static GamerDetail ReadFromPacket(Packet packet)
        {
            GamerDetail detail = new GamerDetail();
            detail.Gamertag = packet.ReadStringPrefixedWithSize(Encoding.UTF8);

            // A zero length leaves GamerData null; an empty array written by the sender comes back
            // as null.
            Int32 size = packet.ReadUInt16();
            if (size > 0)
                detail.GamerData = packet.ReadBytes(size);
            // Flags travel as a single byte, matching the byte cast in WriteToPacket.
            detail.SignInOptions = (SignInOptions)packet.ReadByte();

            return detail;
        }
    }
}
