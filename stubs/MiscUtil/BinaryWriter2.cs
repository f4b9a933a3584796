// Stand-in for the writer of the MiscUtil library, which no package registry here serves.
// Integers are written big-endian; a string is a 4-byte big-endian byte count, then that many UTF-8 bytes;
// byte arrays go out raw.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace MiscUtil.IO
{
	public class BinaryWriter2 : BinaryWriter
	{
		public BinaryWriter2(Stream stream) : base(stream, Encoding.UTF8)
		{
		}

		public override void Write(ulong value)
		{
			Span<byte> bytes = stackalloc byte[8];
			BinaryPrimitives.WriteUInt64BigEndian(bytes, value);
			Write(bytes);
		}

		public override void Write(string value)
		{
			int length = 0;
			Write(value, ref length);
		}

		public void Write(string value, ref int length)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value);
			length = bytes.Length;
			Span<byte> count = stackalloc byte[4];
			BinaryPrimitives.WriteUInt32BigEndian(count, (uint)length);
			Write(count);
			Write(bytes);
		}
	}
}
