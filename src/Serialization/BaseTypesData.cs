/*
 * Serializes primitive values through BitConverter methods found by reflection. GetData calls the
 * GetBytes overload for T and makes the bytes little-endian. SetData decodes with the BitConverter
 * To method chosen once per instance in the constructor. The C-prefixed subclasses bind T to one
 * primitive and add implicit conversions from it and, for most of them, to int.
 */
using System;
using System.Reflection;

using CutterProtocol2.Interfaces;

namespace CutterProtocol2.Serialization
{
	public class BaseTypesData<T> : BaseData<T>
	{
		private MethodInfo mBitConverterMethod;
		public BaseTypesData()
		{
			FindMethod();
		}
		public BaseTypesData(T value)
			: base(value)
		{
			FindMethod();
		}
		/// <summary>
		/// Takes the first public static BitConverter method, in GetMethods order, whose name
		/// starts with "to" in any case and whose return type is T, such as ToInt32 for int or
		/// ToBoolean for bool. With no match the field stays null.
		/// </summary>
		private void FindMethod()
		{
			MethodInfo[] methods = typeof(BitConverter).GetMethods();
			foreach (MethodInfo info in methods)
			{
				if (info.IsStatic && info.Name.ToLower().StartsWith("to") && info.ReturnType == typeof(T))
				{
					mBitConverterMethod = info;
					break;
				}
			}
		}
		public override byte[] GetData(IDataField parent, FieldInfo info)
		{
			byte[] ret = (byte[])typeof(BitConverter).GetMethod("GetBytes", new Type[] { typeof(T) }).Invoke(null, new object[] { mValue });
			// Reversing on big-endian hosts keeps the output little-endian: an int 0x01020304
			// always gives 04 03 02 01.
			if (!BitConverter.IsLittleEndian)
			{
				Array.Reverse(ret);
			}

			return ret;
		}

		public override int SetData(IDataField parent, FieldInfo info, byte[] data, int offset)
		{
			mValue = (T)mBitConverterMethod.Invoke(null, new object[] { data, offset });
			// The byte count comes from serializing the decoded value again: 1 for bool, 2 for
			// short, 4 for int and float, 8 for long and double.
			return GetData(parent, info).Length;
		}
	}
	public class CBool : BaseTypesData<bool>
	{
		public CBool() : base() { }
		public CBool(bool value) : base(value) { }
		public static implicit operator CBool(bool value)
		{
			return new CBool(value);
		}
		/// <summary>
		/// true becomes 1 and false becomes 0.
		/// </summary>
		public static implicit operator int(CBool value)
		{
			if ((bool)value == false)
			{
				return 0;
			}
			return 1;
		}
	}
	public class CDouble : BaseTypesData<double>
	{
		public CDouble() : base() { }
		public CDouble(double value) : base(value) { }
		public static implicit operator CDouble(double value)
		{
			return new CDouble(value);
		}
	}
	public class CShort : BaseTypesData<short>
	{
		public CShort() : base() { }
		public CShort(short value) : base(value) { }
		public static implicit operator CShort(short value)
		{
			return new CShort(value);
		}
		public static implicit operator int(CShort value)
		{
			return value.mValue;
		}
	}
	public class CInt : BaseTypesData<int>
	{
		public CInt() : base() { }
		public CInt(int value) : base(value) { }
		public static implicit operator CInt(int value)
		{
			return new CInt(value);
		}
		public static implicit operator int(CInt value)
		{
			return value.mValue;
		}
	}
	public class CLong : BaseTypesData<long>
	{
		public CLong() : base() { }
		public CLong(long value) : base(value) { }
		public static implicit operator CLong(long value)
		{
			return new CLong(value);
		}
		/// <summary>
		/// The cast keeps the low 32 bits in an unchecked context, so large values wrap; the CUInt
		/// and CULong conversions do the same, and 4294967295 becomes -1.
		/// </summary>
		public static implicit operator int(CLong value)
		{
			return (int)value.mValue;
		}
	}
	public class CFloat : BaseTypesData<float>
	{
		public CFloat() : base() { }
		public CFloat(float value) : base(value) { }
		public static implicit operator CFloat(float value)
		{
			return new CFloat(value);
		}
	}
	public class CUShort : BaseTypesData<ushort>
	{
		public CUShort() : base() { }
		public CUShort(ushort value) : base(value) { }
		public static implicit operator CUShort(ushort value)
		{
			return new CUShort(value);
		}
		public static implicit operator int(CUShort value)
		{
			return value.mValue;
		}
	}
	public class CUInt : BaseTypesData<uint>
	{
		public CUInt() : base() { }
		public CUInt(uint value) : base(value) { }
		public static implicit operator CUInt(uint value)
		{
			return new CUInt(value);
		}
		public static implicit operator int(CUInt value)
		{
			return (int)value.mValue;
		}
	}
	public class CULong : BaseTypesData<ulong>
	{
		public CULong() : base() { }
		public CULong(ulong value) : base(value) { }
		public static implicit operator CULong(ulong value)
		{
			return new CULong(value);
		}
		public static implicit operator int(CULong value)
		{
			return (int)value.mValue;
		}
	}
}
