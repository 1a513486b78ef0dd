/*
 * Result of parsing received packet bytes; Ok has value zero.
 */
namespace CutterProtocol2.Types
{
    public enum PacketParsingError
    {
        Ok,
        NoData,
        IncomleteHeader,
        CorruptedHeader,
        IncomleteData,
        CorruptedData
    }
}
