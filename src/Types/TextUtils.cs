/*
 * Decodes bytes as ASCII; bytes above 127 become question marks.
 */
using System.Text;

namespace CutterProtocol2.Types
{
	public static class TextUtils
	{
		public static string AsciiToString(byte[] data)
		{
			return Encoding.ASCII.GetString(data);
		}
	}
}
