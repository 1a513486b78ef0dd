/*
 * Reserved 16-bit addresses; BroadCast sets all bits (0xFFFF), the rest sit at zero or just below.
 */
namespace CutterProtocol2.Types
{
    public static class SpecialAddress
    {
        public const ushort Identification = 0x0000;
        public const ushort BroadCast = 0xFFFF;
        public const ushort PC = 0xFFF0;
        public const ushort ISRequest = 0xFFF1;
        public const ushort Debugger = 0xFFFA;
    }
}
