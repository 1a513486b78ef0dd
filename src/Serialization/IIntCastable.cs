/*
 * Exposes a value as an int; CArray reads array counts through it.
 */
namespace CutterProtocol2.Serialization
{
	interface IIntCastable
	{
		int ToInt();
	}
}
