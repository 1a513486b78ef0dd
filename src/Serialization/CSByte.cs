/*
 * Serializes a signed byte as one byte in two's complement, so -1 is written as 0xFF and 0xFF
 * reads back as -1; the int conversion keeps the sign.
 */
using System.Reflection;

using CutterProtocol2.Interfaces;

namespace CutterProtocol2.Serialization
{
	public class CSByte : BaseData<sbyte>
	{
		public CSByte()
		{ }
		public CSByte(sbyte value)
			: base(value)
		{ }
		public static implicit operator CSByte(sbyte value)
		{
			return new CSByte(value);
		}
		public static implicit operator int(CSByte value)
		{
			return value.mValue;
		}
		public override byte[] GetData(IDataField parent, FieldInfo info)
		{
			byte[] ret = new byte[1];

			ret[0] = (byte)mValue;

			return ret;
		}

		public override int SetData(IDataField parent, FieldInfo info, byte[] data, int offset)
		{
			mValue = (sbyte)data[offset];
			return 1;
		}
	}
}
