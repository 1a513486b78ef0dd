/*
 * Reads and writes framed packets on a byte stream. ReadPacket scans for the two-byte signature,
 * reads the rest of the header and checks its CRC-8. It then reads the data bytes plus a trailing
 * CRC-8 and builds a Packet, and each failure maps to a PacketParsingError.
 */
using System;
using System.IO;

using CutterProtocol2.CRC;
using CutterProtocol2.Types;

namespace CutterProtocol2.Communication
{
	public static class StreamParser
	{
		private static bool ReadByte(Stream stream, out byte b)
		{
			b = 0;

			byte[] buff = new byte[1];
			if (stream.Read(buff, 0, 1) != 1)
			{
				return false;
			}

			b = buff[0];
			return true;
		}
		private static bool FindNextHeader(Stream stream)
		{
			byte b;
			if (!ReadByte(stream, out b))
			{
				return false;
			}

			// After a first signature byte, a mismatching second byte is tested again as a
			// possible first byte, so in X, H0, H0, H1 the header starts at the second H0.
			while (true)
			{
				if (b != Packet.sPacketHeader[0])
				{
					if (!ReadByte(stream, out b))
					{
						return false;
					}
					continue;
				}
				if (!ReadByte(stream, out b))
				{
					return false;
				}
				if (b == Packet.sPacketHeader[1])
				{
					break;
				}
			}

			return true;
		}
		private static byte[] ReadBody(Stream stream, int length)
		{
			int read = 0;
			int once = 0;
			byte[] ret = new byte[length];

			// Read may return fewer bytes than asked, so it is repeated; a zero return means no
			// more data and yields null.
			while (read < length)
			{
				once = stream.Read(ret, read, length - read);
				if (once == 0)
				{
					return null;
				}
				else
				{
					read += once;
				}
			}

			return ret;
		}

		public static PacketParsingError ReadPacket(Stream stream, out Packet packet, out ushort device)
		{
			byte[] body = null;
			byte[] header = null;
			device = 0;

			packet = null;

			// Wait for header being read in its entire length
			header = new byte[Packet.cPacketHeaderSize];
			Array.Copy(Packet.sPacketHeader, header, Packet.sPacketHeader.Length);
			if (!FindNextHeader(stream))
			{
				return PacketParsingError.NoData;
			}

			if ((body = ReadBody(stream, Packet.cPacketHeaderNoSignatureSize)) == null)
			{
				return PacketParsingError.IncomleteHeader;
			}
			Array.Copy(body, 0, header, Packet.cPacketSignatureSize, body.Length);

			if (Crc8.Get(header, 0, 9) != header[9])
			{
				return PacketParsingError.CorruptedHeader;
			}

			// The device id is little-endian: header[4] = 0x34 and header[5] = 0x12 give 0x1234.
			device = (ushort)((header[4]) + (header[5] * 256));

			// header[8] counts the data bytes, and one more is read for the CRC, so a value of 3
			// reads 4 bytes and checks the CRC-8 of the first 3 against the 4th. The body handed
			// to Packet keeps that CRC byte.
			if (header[8] > 0)
			{
				// Wait for all remained data
				if ((body = ReadBody(stream, header[8] + 1)) == null)
				{
					return PacketParsingError.IncomleteData;
				}

				// Check the CRC
				if (Crc8.Get(body, 0, body.Length - 1) != body[body.Length - 1])
				{
					packet = new Packet(header, null);
					packet.SetMalformed();
					return PacketParsingError.CorruptedData;
				}
			}
			else
			{
				body = null;
			}

			// Everything is ok
			packet = new Packet(header, body);

			return PacketParsingError.Ok;
		}

		public static bool WritePacket(Stream stream, Packet packet)
		{
			byte[] compl = packet.CompletePacket;
			stream.Write(compl, 0, compl.Length);
			return true;
		}
	}
}
