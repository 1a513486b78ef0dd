/*
 * Serial tests need socat to join two pseudo-terminals through two links, so whatever is written
 * on one end is read on the other. One end holds a library device or a raw SerialPort, and the
 * other holds the PC's Comm_RS232. They check a request answered over serial, the eight zero bytes
 * sent before each half-duplex packet, ListDevices finding a device on a ttyUSB link, and Start
 * failing on a missing port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using CutterProtocol2.Communication;
using CutterProtocol2.Types;
using Xunit;

namespace CutterProtocol2.Tests
{
	/// <summary>
	/// Two pty ends joined by socat: what is written on one is read on the other.
	/// </summary>
	internal class PtyPair : IDisposable
	{
		private Process mSocat;
		private string[] mLinks;

		public PtyPair(string a, string b)
		{
			// Links left by a killed socat would point at another pty.
			mLinks = new string[] { a, b };
			RemoveLinks();
			// raw and echo=0 keep the ptys from changing or echoing bytes, and each link path
			// names one end of the pair.
			mSocat = Process.Start("socat", "pty,raw,echo=0,link=" + a + " pty,raw,echo=0,link=" + b);
			// Waits until both links exist, since socat creates them after the process has
			// started.
			Assert.True(Net.WaitFor(() => File.Exists(a) && File.Exists(b)));
		}

		private void RemoveLinks()
		{
			foreach (string link in mLinks)
				File.Delete(link);
		}

		public void Dispose()
		{
			// The process is waited for before the links are removed.
			mSocat.Kill();
			mSocat.WaitForExit();
			RemoveLinks();
		}
	}

	public class SerialTests
	{
		/// <summary>
		/// A Comm_RS232 on port that answers every request with 0x80, the name as data.
		/// </summary>
		private static Comm_Base Device(string port, bool halfDuplex)
		{
			Comm_Base dev = new CommInfo(port, 57600, halfDuplex).CreateCommunication();
			dev.PacketReceived += delegate(ICommunication c)
			{
				Packet p;
				while ((p = c.PopPacket()) != null)
					if (p.IsRequest)
						c.PushPacket(p.MakeResponse(0x0102, 0x80, "blade", true));
			};
			Assert.True(dev.Start());
			return dev;
		}

		[Fact]
		public void ChannelGetsTheReplyOverSerial()
		{
			using (new PtyPair("/tmp/cp2-a1", "/tmp/cp2-b1"))
			{
				Comm_Base dev = Device("/tmp/cp2-b1", false);
				Comm_Base pc = new CommInfo("/tmp/cp2-a1", 57600, false).CreateCommunication();
				Assert.True(pc.Start());
				Assert.True(pc.WaitForConnection(TimeSpan.FromSeconds(1)));
				Packet resp;
				Assert.Equal(SyncResult.Ok, pc.GetChannel().SendRequestSync(0x0102, 0x05, TimeSpan.FromSeconds(2), 0, out resp));
				Assert.Equal("blade", TextUtils.AsciiToString(resp.Data));
				pc.Stop();
				dev.Stop();
			}
		}

		[Fact]
		public void HalfDuplexSendsEightZerosBeforeEachPacket()
		{
			using (new PtyPair("/tmp/cp2-a2", "/tmp/cp2-b2"))
			using (SerialPort raw = new SerialPort("/tmp/cp2-b2"))
			{
				raw.ReadTimeout = 2000;
				raw.Open();
				Comm_Base pc = new CommInfo("/tmp/cp2-a2", 57600, true).CreateCommunication();
				Assert.True(pc.Start());
				Assert.True(pc.PushPacket(PacketTests.Sample()));
				Assert.True(pc.PushPacket(PacketTests.Sample()));

				// Two packets of 8 zero bytes plus a 14-byte frame each make 44 bytes.
				byte[] got = new byte[44];
				for (int read = 0; read < got.Length; )
					read += raw.Read(got, read, got.Length - read);
				byte[] one = new byte[8].Concat(PacketTests.sSample).ToArray();
				Assert.Equal(one.Concat(one).ToArray(), got);
				pc.Stop();
			}
		}

		[Fact]
		public void ListDevicesFindsTheDeviceOnATtyUsbPort()
		{
			using (new PtyPair("/dev/ttyUSB42", "/tmp/cp2-b3"))
			{
				Comm_Base dev = Device("/tmp/cp2-b3", false);
				// The link's ttyUSB name is what makes it show up among the available ports.
				Assert.Contains("/dev/ttyUSB42", Comm_RS232.GetAvailablePorts(false));

				SerialDeviceInfo found = Comm_RS232.ListDevices(57600, 1000).Single(d => d.Port == "/dev/ttyUSB42");
				// The ID and text come from the device's reply to the probe.
				Assert.Equal(0x0102, found.Id);
				Assert.Equal("blade", found.Info);
				dev.Stop();
			}
		}

		[Fact]
		public void StartOnAMissingPortFails()
		{
			Comm_Base pc = new CommInfo("/tmp/cp2-none", 57600, false).CreateCommunication();
			Exception error = null;
			pc.Error += delegate(ICommunication c, Exception e) { error = e; };
			// A missing port makes Start return false and report the cause through the Error
			// event.
			Assert.False(pc.Start());
			Assert.NotNull(error);
		}
	}
}
