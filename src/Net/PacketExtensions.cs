/*
 * Extension methods that read and write vectors, colors and half-precision values as sequences of
 * single, byte, 16-bit and 32-bit fields. Each read must mirror its write field for field and in
 * order.
 */
namespace Microsoft.Xna.Framework.Net
{
	public static class PacketExtensions
	{
		public static Vector2 ReadVector2(this PacketReader packet)
		{
			// Object initializers run in written order, so X is read before Y, matching
			// WriteVector2.
			return new Vector2 { X = packet.ReadSingle(), Y = packet.ReadSingle() };
		}

		public static Vector3 ReadVector3(this PacketReader packet)
		{
			return new Vector3 { X = packet.ReadSingle(), Y = packet.ReadSingle(), Z = packet.ReadSingle() };
		}

		public static Vector4 ReadVector4(this PacketReader packet)
		{
			// Order is W, X, Y, Z, matching WriteVector4; the four floats take 16 bytes.
			return new Vector4 { W = packet.ReadSingle(), X = packet.ReadSingle(), Y = packet.ReadSingle(), Z = packet.ReadSingle() };
		}

		/// <summary>
		/// Reads two bytes holding a half-precision value, so the float is lossy compared with
		/// ReadSingle.
		/// </summary>
		public static float ReadSingleFromHalfSingle(this PacketReader packet)
		{
			var h = new Graphics.PackedVector.HalfSingle();
			h.PackedValue = packet.ReadUInt16();
			return h.ToSingle();
		}

		/// <summary>
		/// Reads one 32-bit field holding two half-precision components.
		/// </summary>
		public static Vector2 ReadVector2FromHalfVector2(this PacketReader packet)
		{
			var h = new Graphics.PackedVector.HalfVector2();
			h.PackedValue = packet.ReadUInt32();
			return h.ToVector2();
		}

		public static Color ReadColor(this PacketReader packet)
		{
			return new Color { R = packet.ReadByte(), G = packet.ReadByte(), B = packet.ReadByte(), A = packet.ReadByte() };
		}

		/// <summary>
		/// Reads three bytes and forces alpha to 255, pairing with WriteSolidColor, which sends no
		/// alpha.
		/// </summary>
		public static Color ReadSolidColor(this PacketReader packet)
		{
			return new Color { R = packet.ReadByte(), G = packet.ReadByte(), B = packet.ReadByte(), A = 255 };
		}
		
		/// <summary>
		/// These Write overloads only forward, letting callers use packet.Write(value) for floats
		/// and vectors.
		/// </summary>
		public static void Write(this PacketWriter packet, float value)
		{
			packet.WriteSingle(value);
		}

		public static void Write(this PacketWriter packet, Vector2 value)
		{
			packet.WriteVector2(value);
		}

		public static void WriteVector2(this PacketWriter packet, Vector2 value)
		{
			packet.WriteSingle(value.X);
			packet.WriteSingle(value.Y);
		}

		public static void Write(this PacketWriter packet, Vector3 value)
		{
			packet.WriteVector3(value);
		}

		public static void WriteVector3(this PacketWriter packet, Vector3 value)
		{
			packet.WriteSingle(value.X);
			packet.WriteSingle(value.Y);
			packet.WriteSingle(value.Z);
		}

		public static void Write(this PacketWriter packet, Vector4 value)
		{
			packet.WriteVector4(value);
		}

		public static void WriteVector4(this PacketWriter packet, Vector4 value)
		{
			packet.WriteSingle(value.W);
			packet.WriteSingle(value.X);
			packet.WriteSingle(value.Y);
			packet.WriteSingle(value.Z);
		}

		public static void WriteHalfSingle(this PacketWriter packet, float value)
		{
			var h = new Graphics.PackedVector.HalfSingle(value);
			packet.WriteUInt16(h.PackedValue);
		}

		public static void WriteHalfVector2(this PacketWriter packet, Vector2 value)
		{
			var h = new Graphics.PackedVector.HalfVector2(value);
			packet.WriteUInt32(h.PackedValue);
		}

		public static void WriteColor(this PacketWriter packet, Color value)
		{
			packet.WriteByte(value.R);
			packet.WriteByte(value.G);
			packet.WriteByte(value.B);
			packet.WriteByte(value.A);
		}

		/// <summary>
		/// Sends three bytes; alpha is dropped and must be read back with ReadSolidColor, not
		/// ReadColor.
		/// </summary>
		public static void WriteSolidColor(this PacketWriter packet, Color value)
		{
			packet.WriteByte(value.R);
			packet.WriteByte(value.G);
			packet.WriteByte(value.B);
		}
	}
}
