/*
 * Checks Packet against sSample, the framed bytes of Sample's fields: building and parsing them,
 * refusing broken CRCs, a wrong length and more than 255 data bytes, MakeResponse, and Compare.
 * The three CRC classes are tested against the input "123456789". StreamParser is tested over a
 * FlowStream: skipping leading garbage, and each error code for broken, short and empty input.
 */
using System;
using System.IO;
using System.Text;
using CutterProtocol2.CRC;
using CutterProtocol2.Communication;
using CutterProtocol2.Types;
using Xunit;

namespace CutterProtocol2.Tests
{
	public class PacketTests
	{
		// Bytes computed independently of the library.
		internal static readonly byte[] sSample = { 0x36, 0x84, 0x02, 0x01, 0xF0, 0xFF, 0x45, 0x10, 0x03, 0xA9, 0x01, 0x02, 0x03, 0xD8 };

		internal static Packet Sample()
		{
			// These fields are what sSample encodes, as the first two tests show in both
			// directions.
			return new Packet(0x0102, 0xFFF0, RouteFlags.Route_Up, 5, 0x10, new byte[] { 1, 2, 3 });
		}

		[Fact]
		public void BuildsTheFramedBytes()
		{
			// Compares the hex strings, so a failure shows both byte sequences in a readable form.
			Assert.Equal(BitConverter.ToString(sSample), BitConverter.ToString(Sample().CompletePacket));
		}

		[Fact]
		public void ParsesBytesBack()
		{
			// Cloned so the shared sample stays unchanged, whatever the constructor does with its
			// array.
			Packet p = new Packet((byte[])sSample.Clone());
			Assert.Equal(0x0102, p.TargetDevice);
			Assert.Equal(0xFFF0, p.SourceDevice);
			Assert.Equal(5, p.ID);
			Assert.Equal(RouteFlags.Route_Up, p.RouteFlags);
			Assert.Equal(0x10, p.Request);
			Assert.Equal(new byte[] { 1, 2, 3 }, p.Data);
		}

		[Fact]
		public void RefusesBadCrcsAndLength()
		{
			byte[] header = (byte[])sSample.Clone();
			// Flipping byte 9 breaks the header check.
			header[9] ^= 0xFF;
			Assert.Throws<ArgumentException>(() => new Packet(header));

			byte[] length = (byte[])sSample.Clone();
			length[8] = 4;
			// Byte 8 is changed and byte 9 is recomputed as the CRC8 of the first nine bytes, so
			// the header check passes and only the length check can refuse it.
			length[9] = Crc8.Get(length, 0, 9);
			Assert.Throws<ArgumentException>(() => new Packet(length));

			byte[] data = (byte[])sSample.Clone();
			data[13] ^= 0xFF;
			// Only the data check is broken here.
			Assert.Throws<ArgumentException>(() => new Packet(data));
		}

		[Fact]
		public void MakeResponseSwapsAddressesAndRoute()
		{
			// The first argument becomes the source; the ID stays, the addresses swap and Route_Up
			// turns into Route_Down.
			Packet r = Sample().MakeResponse(0x0102, 0x80, new byte[] { 9 });
			Assert.Equal(0xFFF0, r.TargetDevice);
			Assert.Equal(0x0102, r.SourceDevice);
			Assert.Equal(5, r.ID);
			Assert.Equal(RouteFlags.Route_Down, r.RouteFlags);
			Assert.Equal(0x80, r.Request);
		}

		[Fact]
		public void DataLongerThan255BytesIsRefused()
		{
			// 255 data bytes is the largest accepted size, and 256 is refused.
			Assert.Equal(255, new Packet(1, 2, RouteFlags.Route_Up, 0, 5, new byte[255]).DataLength);
			Assert.Throws<ArgumentException>(() => new Packet(1, 2, RouteFlags.Route_Up, 0, 5, new byte[256]));
		}

		[Fact]
		public void RetargetedPacketStillParses()
		{
			Packet p = Sample();
			// Changing the target after construction must also update the framed bytes and their
			// CRC, since they parse cleanly with the new target.
			p.TargetDevice = 0x0304;
			Packet back;
			Assert.Equal(PacketParsingError.Ok, Parse(p.CompletePacket, out back));
			Assert.Equal(0x0304, back.TargetDevice);
		}

		[Fact]
		public void CompareCanIgnoreTheId()
		{
			Packet other = new Packet(0x0102, 0xFFF0, RouteFlags.Route_Up, 6, 0x10, new byte[] { 1, 2, 3 });
			// Passing true ignores the ID; by default the differing ID makes the packets unequal.
			Assert.True(Sample().Compare(other, true));
			Assert.False(Sample().Compare(other));
		}

		[Fact]
		public void CrcCheckValues()
		{
			byte[] check = Encoding.ASCII.GetBytes("123456789");
			// The expected values pin the exact variant of each CRC the library uses.
			Assert.Equal(0xA1, Crc8.Get(check));
			Assert.Equal(0x2189, Crc16.Get(check));
			Assert.Equal(0x2DFD2D88u, Crc32.Get(check));
		}

		private static PacketParsingError Parse(byte[] bytes, out Packet p)
		{
			// A capacity of 64 holds the 3 stray bytes plus one 14-byte frame.
			FlowStream s = new FlowStream(64);
			s.Write(bytes, 0, bytes.Length);
			ushort device;
			return StreamParser.ReadPacket(s, out p, out device);
		}

		[Fact]
		public void ParserSkipsGarbageAndReadsWhatWasWritten()
		{
			FlowStream s = new FlowStream(64);
			// A reader made while the stream is empty reads what is written later.
			BinaryReader reader = new BinaryReader(s);
			// The second stray byte equals the frame's first byte, so the parser must also drop a
			// false start before the real frame.
			s.Write(new byte[] { 0x00, 0x36, 0x11 }, 0, 3);
			Assert.True(StreamParser.WritePacket(s, Sample()));
			Packet p;
			ushort device;
			Assert.Equal(PacketParsingError.Ok, StreamParser.ReadPacket(s, out p, out device));
			Assert.Equal(sSample, p.CompletePacket);
			// The last out value is the source of the parsed packet, 0xFFF0.
			Assert.Equal(0xFFF0, device);
			// The frame has been consumed, so the earlier reader gets exactly this new byte.
			s.Write(new byte[] { 7 }, 0, 1);
			Assert.Equal(7, reader.ReadByte());
		}

		[Fact]
		public void ParserReportsEachError()
		{
			Packet p;
			byte[] header = (byte[])sSample.Clone();
			header[9] ^= 0xFF;
			Assert.Equal(PacketParsingError.CorruptedHeader, Parse(header, out p));

			byte[] data = (byte[])sSample.Clone();
			data[13] ^= 0xFF;
			Assert.Equal(PacketParsingError.CorruptedData, Parse(data, out p));
			// On a data error a packet is still returned, marked malformed.
			Assert.True(p.IsMalformed);

			// Four bytes cut the header short, 12 of 14 bytes cut the data short, and no bytes at
			// all give NoData.
			Assert.Equal(PacketParsingError.IncomleteHeader, Parse(new byte[] { 0x36, 0x84, 0x02, 0x01 }, out p));
			Assert.Equal(PacketParsingError.IncomleteData, Parse(new ArraySegment<byte>(sSample, 0, 12).ToArray(), out p));
			Assert.Equal(PacketParsingError.NoData, Parse(new byte[0], out p));
		}
	}
}
