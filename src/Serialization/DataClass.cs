/*
 * Serializes an object by walking its public fields in the order GetFields returns them and
 * joining each field's own bytes. It passes this object and the field's FieldInfo, so CArray
 * members can find their ArraySize and count fields.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using CutterProtocol2.Interfaces;

namespace CutterProtocol2.Serialization
{
	public class DataClass : IDataField
	{
		public byte[] GetData(IDataField parent, FieldInfo info)
		{
			List<byte> result = new List<byte>(256);

			FieldInfo[] fields = GetType().GetFields();
			foreach (FieldInfo fld in fields)
			{
				IDataField data = null;

				try
				{
					data = (IDataField)fld.GetValue(this);
				}
				catch (Exception) { }

				// A null field, or one that is not an IDataField, is written as a fresh default
				// instance that is not stored back.
				if (data == null)
				{
					data = (IDataField)fld.FieldType.GetConstructor(new Type[0]).Invoke(new object[0]);
				}

				result.AddRange(data.GetData(this, fld));
			}

			return result.ToArray();
		}
		public int SetData(IDataField parent, FieldInfo info, byte[] data, int offset)
		{
			int length = offset;

			FieldInfo[] fields = GetType().GetFields();
			foreach (FieldInfo fld in fields)
			{
				try
				{
					IDataField val = (IDataField)fld.GetValue(this);
					if (val == null)
					{
						val = (IDataField)fld.FieldType.GetConstructor(new Type[0]).Invoke(new object[0]);
						fld.SetValue(this, val);
					}

					// length is the running position; because fields are read in order, a count
					// field must come before the CArray that names it.
					length += val.SetData(this, fld, data, length);
				}
				catch (Exception ex)
				{
					// A field that cannot be read fails the whole object instead of leaving it
					// partial.
					throw new ArgumentException("Field " + fld.Name + " could not be read!", "data", ex);
				}
			}

			return length - offset;
		}
	}
}
