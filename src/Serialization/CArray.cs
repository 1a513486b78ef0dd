/*
 * Serializes an array of IDataField elements whose count comes from an ArraySize attribute on the
 * field that holds the array inside a parent object. GetLength reads that attribute either as a
 * fixed number or as the name of a sibling field whose current value gives the count. Each element
 * type T needs a public parameterless constructor, which GetData and SetData use to create fresh
 * elements.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using CutterProtocol2.Interfaces;

namespace CutterProtocol2.Serialization
{
	public class CArray<T> : BaseData<T[]>
	{
		public CArray()
		{
			mValue = new T[0];
		}
		/// <summary>
		/// Keeps the passed array itself, while the IList and Array constructors copy the elements.
		/// </summary>
		public CArray(T[] value)
		{
			mValue = value;
		}
		public CArray(IList<T> value)
		{
			mValue = new T[value.Count];
			value.CopyTo(mValue, 0);
		}
		public CArray(Array value)
		{
			mValue = new T[value.Length];
			value.CopyTo(mValue, 0);
		}
		public static implicit operator CArray<T>(Array value)
		{
			return new CArray<T>(value);
		}
		public T this[int index]
		{
			// Out-of-range reads return default(T) instead of throwing.
			get
			{
				if (index < 0 || index >= mValue.Length)
				{
					return default(T);
				}
				return mValue[index];
			}
			set
			{
				mValue[index] = value;
			}
		}
		private int GetLength(IDataField parent, FieldInfo info)
		{
			if (info == null || parent == null)
			{
				throw new InvalidOperationException("CArray could be used only as a class member!");
			}
			object[] attributes = info.GetCustomAttributes(typeof(ArraySize), false);
			if (attributes == null)
			{
				throw new InvalidOperationException("CArray must have one ArraySize attribute!");
			}
			if (attributes.Length != 1)
			{
				throw new InvalidOperationException("CArray must have one ArraySize attribute!");
			}
			ArraySize aSize = (ArraySize)attributes[0];
			// A string-typed size names a public field of the parent that must implement
			// IIntCastable; an int-typed size is the count itself.
			if (typeof(string) == aSize.Type)
			{
				// size is field name
				FieldInfo lenField = parent.GetType().GetField(aSize.Value.ToString());
				if (lenField == null)
				{
					throw new ArgumentException(parent.GetType().Name + " does not contain field called " + aSize.Value.ToString() + "!");
				}

				return ((IIntCastable)lenField.GetValue(parent)).ToInt();
			}
			else if (typeof(int) == aSize.Type)
			{
				return (int)aSize.Value;
			}
			throw new ArgumentException("ArraySize contains invalid size type!");
		}
		public override byte[] GetData(IDataField parent, FieldInfo info)
		{
			int len = GetLength(parent, info);
			List<byte> result = new List<byte>(256);

			// With a count of 3 and one stored element, element 0 is written and two
			// default-constructed elements fill the rest; a negative count writes every stored
			// element.
			if (len >= 0)
			{
				for (int i = 0; i < len; ++i)
				{
					try
					{
						result.AddRange(((IDataField)this[i]).GetData(this, null));
					}
					catch (Exception) // allows serialization of not initialized arrays
					{
						T val = (T)typeof(T).GetConstructor(new Type[] { }).Invoke(new object[] { });
						result.AddRange(((IDataField)val).GetData(this, null));
					}
				}
			}
			else
			{
				foreach (T val in mValue)
				{
					result.AddRange(((IDataField)val).GetData(this, null));
				}
			}

			return result.ToArray();
		}
		public override int SetData(IDataField parent, FieldInfo info, byte[] data, int offset)
		{
			int position = offset;
			int len = GetLength(parent, info);

			if (len >= 0)
			{
				// Rejects a count larger than the bytes left after offset before any element is
				// created.
				if (data == null || offset < 0 || offset > data.Length || len > data.Length - offset)
				{
					throw new ArgumentOutOfRangeException("data", "CArray length exceeds the available data!");
				}
				mValue = new T[len];
				for (int i = 0; i < len; ++i)
				{
					mValue[i] = (T)typeof(T).GetConstructor(new Type[] { }).Invoke(new object[] { });
					position += ((IDataField)mValue[i]).SetData(this, null, data, position);
				}
				return position - offset;
			}
			// With a negative count, elements are read until one consumes no bytes or throws, as
			// at the end of data, and that last element is dropped.
			List<T> val = new List<T>();
			while (true)
			{
				T nVal = (T)typeof(T).GetConstructor(new Type[] { }).Invoke(new object[] { });
				try
				{
					int read = ((IDataField)nVal).SetData(this, null, data, position);
					if (read > 0)
					{
						position += read;
						val.Add(nVal);
					}
					else
					{
						break;
					}
				}
				catch (Exception)
				{
					break;
				}
			}

			mValue = val.ToArray();
			return position - offset;
		}
	}
}
