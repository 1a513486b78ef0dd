/*
 * Bit flags classifying failed responses; values combine by bitwise OR.
 */
using System;

namespace CutterProtocol2.Types
{
    [Flags]
    public enum ErrorResponses : byte
    {
        DataError = 0x01,
        TimeOut = 0x02,
        Unhandled = 0x04,
        Corrupted = 0x08,

        /// <summary>
        /// Equals 0x0F, all four error bits.
        /// </summary>
        All = DataError | TimeOut | Unhandled | Corrupted,
        None = 0x00
    }
}
