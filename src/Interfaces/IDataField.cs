namespace CutterProtocol2.Interfaces
{
	using System.Reflection;

	/// <summary>
	/// Each serializable field reports its byte encoding and how many bytes it consumed on read.
	/// </summary>
	public interface IDataField
	{
		// IDataField parent -> for recursive serialization, to save parent fields for calculating length of specific array, see general cases
		// FieldInfo info -> information about actual field (could be null) used for retriving metadata about serialization (length of array for instance)

		// Method gets bytes to array which are to be sent to the device
		byte[] GetData(IDataField parent, FieldInfo info);
		// Method reads data from array, to the device structure and returns number of read bytes
		int SetData(IDataField parent, FieldInfo info, byte[] data, int offset);
	}
}
