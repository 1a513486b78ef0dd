/*
 * Routing direction bits in a byte; Both equals Up | Down (0xC0).
 */
namespace CutterProtocol2.Types
{
    public enum RouteFlags : byte
    {
		Route_None = 0x00,
		Route_Up = 0x40,
		Route_Down = 0x80,
        Route_Both = 0xC0
    }
}
