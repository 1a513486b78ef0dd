/*
 * Outcome codes: Ok is 0, and the others follow from 1 upward.
 */
namespace CutterProtocol2.Types
{
	public enum AsyncResult
	{
		Ok = 0,
		Disconnected,
		SlotsFull,
		SendingFailed,
		NoDevices,
		InvalidHandler,
	}
}
