namespace CutterProtocol2.Types
{
    /// <summary>
    /// The PC's own address and the routing of the requests that the PC sends.
    /// </summary>
    public static class Defines
    {
        public const ushort Address_PCIWantThisPacket = SpecialAddress.PC;
        public const RouteFlags RouteFlags_OriginAndTerminationResponses = RouteFlags.Route_Both;
    }
}
