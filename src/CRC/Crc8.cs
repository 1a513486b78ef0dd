/*
 * Computes a table-driven, bit-reflected CRC-8 with polynomial 0x8C and starting value 0;
 * StreamParser uses it to check packet headers and bodies.
 */
namespace CutterProtocol2.CRC
{
	public static class Crc8
	{
		// polynomial: x^8 + x^5 + x^4 + 1 (reversed)
		private const byte cPolynominal = 0x8C;

		private static byte[] mLookUpTable;

		/// <summary>
		/// Fills the table the same way as Crc16; for n = 1 the eight shift steps give 0x5E.
		/// </summary>
		static Crc8()
		{
			mLookUpTable = new byte[256];

			byte i, crc;
			for (int n = 0; n < 256; n++)
			{
				i = (byte)n;
				crc = 0;
				for (int j = 0; j < 8; j++)
				{
					if (((crc ^ i) & 1) > 0)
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
		public static byte Get(byte[] data)
		{
			byte crc = 0;
			for (int i = 0; i < data.Length; ++i)
			{
				crc = mLookUpTable[crc ^ data[i]];
			}

			return crc;
		}

		/// <summary>
		/// Starts from init instead of 0, so Get(Get(a), b) equals the CRC of a followed by b.
		/// </summary>
		public static byte Get(byte init, byte[] data)
		{
			byte val = init;

			for (int i = 0; i < data.Length; ++i)
			{
				val = mLookUpTable[val ^ data[i]];
			}

			return val;
		}

		public static byte Get(byte data)
		{
			return mLookUpTable[data];
		}

		public static byte Get(byte[] data, int offset, int length)
		{
			byte crc = 0;
			for (int i = 0; i < length; ++i)
			{
				crc = mLookUpTable[crc ^ data[offset + i]];
			}

			return crc;
		}
	}
}
