// Stand-in for the reader of the MiscUtil library, which no package registry here serves.
// Integers are read big-endian; a string is a 4-byte big-endian byte count, then that many UTF-8 bytes.
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace MiscUtil.IO
{
	public class BinaryReader2 : BinaryReader
	{
		public BinaryReader2(Stream stream) : base(stream, Encoding.UTF8)
		{
		}

		public override int ReadInt32()
		{
			return BinaryPrimitives.ReadInt32BigEndian(ReadExactly(4));
		}

		public override uint ReadUInt32()
		{
			return BinaryPrimitives.ReadUInt32BigEndian(ReadExactly(4));
		}

		public override ulong ReadUInt64()
		{
			return BinaryPrimitives.ReadUInt64BigEndian(ReadExactly(8));
		}

		public string ReadString(ref int length)
		{
			length = (int)ReadUInt32();
			return Encoding.UTF8.GetString(ReadExactly(length));
		}

		byte[] ReadExactly(int count)
		{
			byte[] bytes = ReadBytes(count);
			if (bytes.Length < count)
			{
				throw new EndOfStreamException();
			}
			return bytes;
		}
	}
}
