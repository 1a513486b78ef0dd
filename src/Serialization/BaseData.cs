/*
 * Wraps one value of type T that subclasses turn into bytes and back through GetData and SetData.
 * The base class supplies an implicit conversion to T, an integer form through Convert.ToInt32,
 * and ToString and a hash code taken from the wrapped value.
 */
using System;
using CutterProtocol2.CRC;
using System.Reflection;
using CutterProtocol2.Types;
using CutterProtocol2.Interfaces;

namespace CutterProtocol2.Serialization
{
    #region Generic Class

    /// <summary>
    /// Base class that represents a Data that must be serialized.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class BaseData<T> : IDataField, IIntCastable
    {
        protected T mValue = default(T);

        public BaseData()
        { }
        public BaseData(T value)
        {
            mValue = value;
        }

        public abstract byte[] GetData(IDataField parent, FieldInfo info);
        public abstract int SetData(IDataField parent, FieldInfo info, byte[] data, int offset);

        public static implicit operator T(BaseData<T> value)
        {
            return value.mValue;
        }

        public int ToInt()
        {
            // Floating values round to nearest-even, so 2.5 gives 2 and 3.5 gives 4; a null value
            // gives 0.
            return Convert.ToInt32(mValue);
        }

        public override string ToString()
        {
            return mValue.ToString();
        }

        public override int GetHashCode()
        {
            return mValue.GetHashCode();
        }
    }
    #endregion
}
