/*
 * Serializes a string as one byte per char followed by a zero byte, so "AB" gives 41 42 00.
 */
using System.Reflection;

using CutterProtocol2.Interfaces;

namespace CutterProtocol2.Serialization
{
	public class CStringASCII : BaseData<string>
	{
		public CStringASCII() : base() { mValue = ""; }
		public CStringASCII(string value) : base() { mValue = value; }
		public static implicit operator CStringASCII(string value)
		{
			return new CStringASCII(value);
		}
		public override byte[] GetData(IDataField parent, FieldInfo info)
		{
			int i = 0;
			byte[] data = new byte[mValue.Length + 1];
			for (i = 0; i < mValue.Length; ++i)
			{
				data[i] = (byte)(mValue[i] & 0xFF);
			}
			data[i] = 0;
			return data;
		}

		public override int SetData(IDataField parent, FieldInfo info, byte[] data, int offset)
		{
			mValue = "";
			// Reads up to the first zero byte, and the returned count includes that terminator, so
			// "AB" consumes 3 bytes.
			while (data[offset] != 0)
			{
				mValue += (char)data[offset];
				++offset;
			}
			return mValue.Length + 1;
		}
	}
}
