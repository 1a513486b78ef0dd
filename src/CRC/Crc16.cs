/*
 * Computes a table-driven, bit-reflected CRC-16 with polynomial 0x8408, starting value 0 and no
 * final XOR. The static constructor fills the 256-entry table before any Get call.
 */
namespace CutterProtocol2.CRC
{
	public static class Crc16
	{
		// polynomial: x^16 + x^12 + x^5 + 1 (reversed)
		private const ushort cPolynominal = 0x8408;

		private static ushort[] mLookUpTable;

		/// <summary>
		/// Each table entry is the CRC of one byte, shifted out low bit first; for n = 1 the eight
		/// steps give 0x1189.
		/// </summary>
		static Crc16()
		{
			mLookUpTable = new ushort[256];

			byte i;
			ushort crc;
			for (int n = 0; n < 256; n++)
			{
				i = (byte)n;
				crc = 0;
				for (int j = 0; j < 8; j++)
				{
					if (((i ^ crc) & 1) != 0)
					{
						crc >>= 1;
						crc ^= cPolynominal;
					}
					else
					{
						crc >>= 1;
					}
					i >>= 1;
				}
				mLookUpTable[n] = crc;
			}
		}
		public static ushort Get(byte[] data)
		{
			ushort crc = 0;
			for (int i = 0; i < data.Length; ++i)
			{
				// The index is masked because crc is 16 bits wide, and only its low byte mixes
				// with the next data byte.
				crc = (ushort)((crc >> 8) ^ mLookUpTable[(crc ^ data[i]) & 0xFF]);
			}

			return crc;
		}

		public static ushort Get(byte data)
		{
			return mLookUpTable[data];
		}

		public static ushort Get(byte[] data, int offset, int length)
		{
			ushort crc = 0;
			for (int i = 0; i < length; ++i)
			{
				crc = (ushort)((crc >> 8) ^ mLookUpTable[(crc ^ data[offset + i]) & 0xFF]);
			}

			return crc;
		}
	}
}
