using System;
using CutterProtocol2.Interfaces;
using System.Reflection;

namespace CutterProtocol2.Serialization
{
	/// <summary>
	/// Contains general static methods for serialization of data in cutter protocol.
	/// Data fields can contain fields of the types int8 (char), int16 (short), 
    /// int32 (int), string, float, double, and other data fields with attributes.
	/// </summary>
	public static class Serializer
	{
		/// <summary>
		/// Serializes the given data.
		/// </summary>
		/// <param name="data">Data.</param>
		public static byte[] Serialize(IDataField data)
		{
			return data.GetData(null, null);
		}

		/// <summary>
		/// Deserializes the given data to the specified data structure.
		/// </summary>
		/// <param name="targetType">Target type to deserialize to.</param>
		/// <param name="data">Data to deserialize.</param>
		public static IDataField Deserialize(Type targetType, byte[] data)
		{
			// The target type must have a public parameterless constructor and implement
			// IDataField, otherwise this throws.
			IDataField ret = (IDataField)targetType.GetConstructor(new Type[]{}).Invoke(new object[] { });
			ret.SetData(null, null, data, 0);

			return ret;
		}
	}
}
