using System;

namespace CutterProtocol2.CRC {
    /// <summary> Calculates the 32-bit Cyclic Redundancy Check, by table lookup across each byte.</summary>
    public static class Crc32 {
        /// <summary>The polynominal for the Crc calculation, as specified by the standard.</summary>
        private const uint cPolynominal = 0xedb88320;
        /// <summary>This will store the Crc for every 8-bit value, for a faster calculation.</summary>
        private static uint[] mLookUpTable;

        /// <summary>Initialise the look up table, with values.</summary>
        static Crc32() {
            // One entry per possible byte value, so each input byte costs a single lookup instead
            // of eight shift steps.
            mLookUpTable = new uint[256];
            for (UInt16 tC = 0; tC < 256; tC++) {
                byte tE = (byte)tC;
                UInt32 tResult = 0;

                // Processes the byte least significant bit first, which is why the reflected
                // polynomial is used and results shift right.
                for (int tB = 0; tB < 8; tB++) {
                    if (((tE ^ tResult) & 1) != 0) {
                        tResult >>= 1;
                        tResult ^= cPolynominal;
                    }
                    else {
                        tResult >>= 1;
                    }
                    tE >>= 1;
                }

                mLookUpTable[tC] = tResult;
            }
        }

        /// <summary>Calculate the Crc, until all bytes have been input.</summary>
        public static UInt32 Get(byte[] data) {
            // An empty array returns zero.
            UInt32 tResult = 0;
            for (int tE = 0; tE < data.Length; tE++) {
                // Low byte of the running value mixed with the input selects the table entry; the
                // rest shifts down by one byte. No initial or final inversion is applied, so
                // results differ from the common zip style checksum.
                tResult = ((tResult >> 8) ^ mLookUpTable[(tResult ^ (data[tE])) & 0xff]);
            }
            return tResult;
        }

        /// <summary>Calculate the Crc, for one byte.</summary>
        public static UInt32 Get(byte data) {
            // Equals Get over a one byte array, since the running value starts at zero.
            return mLookUpTable[data];
        }

        /// <summary>Calculate the Crc, until all bytes have been input.</summary>
        public static UInt32 Get(byte[] data, int offset, int length) {
            UInt32 tResult = 0;
            // The caller must keep offset plus length within the array; a length of zero returns
            // zero.
            for (int tE = 0; tE < length; tE++) {
                tResult = ((tResult >> 8) ^ mLookUpTable[(tResult ^ (data[offset + tE])) & 0xff]);
            }
            return tResult;
        }
    }
}
