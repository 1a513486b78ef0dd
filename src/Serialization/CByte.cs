/*
 * Serializes one unsigned byte as exactly one byte. SetData copies data[offset] and always reports
 * one byte consumed, and the int conversion widens the value, so 200 stays 200.
 */
using System.Reflection;

using CutterProtocol2.Interfaces;

namespace CutterProtocol2.Serialization
{
	public class CByte : BaseData<byte>
	{
		public CByte()
		{ }
		public CByte(byte value)
			: base(value)
		{ }
		public static implicit operator CByte(byte value)
		{
			return new CByte(value);
		}
		public static implicit operator int(CByte value)
		{
			return value.mValue;
		}
		public override byte[] GetData(IDataField parent, FieldInfo info)
		{
			byte[] ret = new byte[1];

			ret[0] = mValue;

			return ret;
		}

		public override int SetData(IDataField parent, FieldInfo info, byte[] data, int offset)
		{
			mValue = data[offset];
			return 1;
		}
	}
}
