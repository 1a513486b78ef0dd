/*
 * Serializes a char as one byte holding only its low 8 bits, so U+00E9 writes 0xE9 and U+0141
 * writes 0x41; reading maps each byte to the char with that code.
 */
using System.Reflection;

using CutterProtocol2.Interfaces;

namespace CutterProtocol2.Serialization
{
	public class CCharASCII : BaseData<char>
	{
		public CCharASCII() : base() { mValue = '\0'; }
		public CCharASCII(char value) : base() { mValue = value; }
		public static implicit operator CCharASCII(char value)
		{
			return new CCharASCII(value);
		}
		public override byte[] GetData(IDataField parent, FieldInfo info)
		{
			byte[] data = new byte[1];
			data[0] = (byte)(mValue & 0xFF);
			return data;
		}

		public override int SetData(IDataField parent, FieldInfo info, byte[] data, int offset)
		{
			mValue = (char)data[offset];
			return 1;
		}
	}
}
