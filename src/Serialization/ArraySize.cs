using System;

namespace CutterProtocol2.Serialization
{
	/// <summary>
	/// Describes if the array is fixedSize or variable length. And how to handle IDataField type varibles when serializing and deserializing.
	/// </summary>
	public class ArraySize : Attribute
	{
		/// <summary>
		/// Gets the type of the size behind the attribute.
		/// </summary>
		/// <value>Integer type size or string type for a variable length name.</value>
		public Type Type
		{
			// This is Int32 for a fixed size or for -1, and String for a field name.
			get { return mSize.GetType(); }
		}
		/// <summary>
		/// Gets the value of the size. If this is a string is represents a variable length name (a attribute)
		/// </summary>
		/// <value>Integer size of array or string with a variable to hold the size or (-1) to represent a IDataField varible.</value>
		public object Value
		{
			get { return mSize; }
		}

		/// <summary>
		/// Size value.
		/// Integer size of array or string with a variable to hold the size or (-1) to represent a IDataField varible.
		/// </summary>
		private object mSize = -1;

		/// <summary>
		/// Initializes a new instance of the <see cref="CutterProtocol2.Serialization.ArraySize"/> class.
		/// </summary>
		/// <param name="fieldName">Field name that represents a DataField which contains a integer value with this arrays length.</param>
		public ArraySize(string fieldName)
		{
			mSize = fieldName;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="CutterProtocol2.Serialization.ArraySize"/> class.
		/// </summary>
		/// <param name="length">Fixed size for this array.</param>
		public ArraySize(int length)
		{
			mSize = length;
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="CutterProtocol2.Serialization.ArraySize"/> class.
		/// </summary>
		public ArraySize()
		{
			mSize = -1;
		}
	}
}
