/*
 * Tests the request channel that a TCP link hands out through GetChannel. Most tests build a Peer,
 * which is a loopback listener that records every packet plus the PC's Comm_TCP connected to it.
 * They set Answer to script the far end, then check what SendRequestSync, SendRequestAsync and
 * SendRequestNoResponse return and what reached the peer. The parse-error tests write bytes to a
 * plain accepted socket instead, and the last test drops an idle link by keep-alive. Anything that
 * crosses the link arrives on another thread, so results are polled with Net.WaitFor rather than
 * read at once.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CutterProtocol2.Channel;
using CutterProtocol2.Communication;
using CutterProtocol2.Types;
using Xunit;

namespace CutterProtocol2.Tests
{
	public class ChannelTests
	{
		private static readonly TimeSpan cSecond = TimeSpan.FromSeconds(1);

		private static Packet Echo(Packet p)
		{
			// MakeResponse swaps the addresses, so the reply comes from the device the request was
			// sent to and goes back to the request's source, with code 0x80 and the request's
			// data.
			return p.MakeResponse(p.TargetDevice, 0x80, p.Data);
		}

		[Fact]
		public void SendRequestSyncGetsTheReply()
		{
			using (Peer peer = new Peer(47120))
			{
				peer.Answer = Echo;
				Packet resp;
				// With zero retries the request goes out once, and the peer's echo must arrive
				// within one second.
				Assert.Equal(SyncResult.Ok, peer.Channel.SendRequestSync(0x0102, 0x05, new byte[] { 1, 2 }, cSecond, 0, out resp));
				Assert.Equal(0x80, resp.Request);
				Assert.Equal(0x0102, resp.SourceDevice);
				Assert.Equal(new byte[] { 1, 2 }, resp.Data);
				// 0xFFF0 is the source the PC's channel uses when MyAddress has not been set.
				Assert.Equal(0xFFF0, peer.Received[0].SourceDevice);
			}
		}

		[Fact]
		public void SendRequestSyncTimesOutAfterEveryRetry()
		{
			using (Peer peer = new Peer(47121))
			{
				Packet resp;
				// The peer never answers, so a 150 ms timeout with 2 retries sends 1 + 2 = 3
				// copies and then gives up with TimeOut and a null response.
				Assert.Equal(SyncResult.TimeOut, peer.Channel.SendRequestSync(0x0102, 0x05, TimeSpan.FromMilliseconds(150), 2, out resp));
				Assert.Null(resp);
				Assert.True(peer.WaitFor(p => p.Request == 0x05, 3));
				// The extra wait shows that no fourth copy follows the last timeout.
				Thread.Sleep(500);
				Assert.Equal(3, peer.Received.Count);
			}
		}

		[Fact]
		public void SendRequestSyncBeforeStartIsDisconnected()
		{
			Packet resp;
			// Nothing was started and nothing listens on this port, so the channel reports
			// Disconnected instead of waiting for the timeout.
			Assert.Equal(SyncResult.Disconnected, new CommInfo("127.0.0.1", 47122).CreateCommunication().GetChannel().SendRequestSync(0x0102, 0x05, cSecond, 0, out resp));
		}

		[Fact]
		public void ChannelRefusedForANullCommunicationIsFinalizedQuietly()
		{
			// Finalizing the half-built channel must not kill the test host.
			Assert.IsType<ArgumentNullException>(Assert.ThrowsAny<Exception>(() => Activator.CreateInstance(typeof(Comm_Channel), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { null }, null)).InnerException);
			// The object already exists when its constructor throws, so it can be finalized; the
			// collect and the wait force that finalizer to run inside this test rather than at
			// some unknown later time.
			GC.Collect();
			GC.WaitForPendingFinalizers();
		}

		[Fact]
		public void MyAddressIsTheSourceAndTheReplyTarget()
		{
			using (Peer peer = new Peer(47123))
			{
				peer.Answer = Echo;
				// Both reads of Channel must return the same channel, or the address set here
				// would not be the one the send below uses.
				peer.Channel.MyAddress = 0x0123;
				Packet resp;
				Assert.Equal(SyncResult.Ok, peer.Channel.SendRequestSync(0x0102, 0x05, cSecond, 0, out resp));
				Assert.Equal(0x0123, peer.Received[0].SourceDevice);
				// The echo targets the request's source, so a reply to 0x0123 still matches the
				// waiting request and the result is Ok.
				Assert.Equal(0x0123, resp.TargetDevice);
			}
		}

		[Fact]
		public void SendRequestAsyncCallsTheHandler()
		{
			using (Peer peer = new Peer(47124))
			{
				peer.Answer = Echo;
				Packet gotResp = null, gotReq = null;
				// A null handler is refused before anything is sent; Assert.Single below confirms
				// that only the second call reached the peer.
				Assert.Equal(AsyncResult.InvalidHandler, peer.Channel.SendRequestAsync(null, 0x0102, 0x05, cSecond, 0));
				// The handler receives the response first and the original request second.
				Assert.Equal(AsyncResult.Ok, peer.Channel.SendRequestAsync(delegate(Packet resp, Packet req) { gotReq = req; gotResp = resp; }, 0x0102, 0x05, new byte[] { 3 }, cSecond, 0));
				Assert.True(Net.WaitFor(() => gotResp != null));
				Assert.Equal(new byte[] { 3 }, gotResp.Data);
				Assert.Equal(0x0102, gotReq.TargetDevice);
				Assert.Single(peer.Received);
			}
		}

		[Fact]
		public void SendRequestAsyncGoesToTheDevicesOfTheTarget()
		{
			using (Peer peer = new Peer(47125))
			{
				peer.Answer = Echo;
				// The overload without a handler delivers the reply to the devices registered for
				// the target, and with none registered it refuses to send.
				Assert.Equal(AsyncResult.NoDevices, peer.Channel.SendRequestAsync(0x0102, 0x05, cSecond, 0));
				EchoDevice dev = new EchoDevice(0x0102);
				// EchoDevice 0x0102 registers a response handler for request 0x05, so the reply
				// below lands in its Responses list.
				peer.Channel.AddDevice(dev);
				Assert.Equal(AsyncResult.Ok, peer.Channel.SendRequestAsync(0x0102, 0x05, new byte[] { 4 }, cSecond, 0));
				Assert.True(Net.WaitFor(() => dev.Responses.Count == 1));
				Assert.Equal(new byte[] { 4 }, dev.Responses[0].Data);
			}
		}

		[Fact]
		public void SendRequestNoResponseReachesThePeer()
		{
			using (Peer peer = new Peer(47126))
			{
				// Ok here only means the request was queued; the peer's record is what proves it
				// arrived.
				Assert.Equal(AsyncResult.Ok, peer.Channel.SendRequestNoResponse(0x0102, 0x07, new byte[] { 5 }));
				Assert.True(peer.WaitFor(p => p.Request == 0x07 && p.TargetDevice == 0x0102));
			}
		}

		[Fact]
		public void SlotsFullAfterSixtyFourWaitingRequests()
		{
			using (Peer peer = new Peer(47127))
			{
				// The peer never answers, and the 10 s timeout keeps each of the 64 requests
				// holding its slot until the test ends.
				for (int i = 0; i < 64; i++)
					Assert.Equal(AsyncResult.Ok, peer.Channel.SendRequestAsync(delegate(Packet resp, Packet req) { }, 0x0102, 0x05, TimeSpan.FromSeconds(10), 0));
				Assert.False(peer.Channel.AnyFreeSlot);
				Packet r;
				// The 65th request finds no free slot and fails at once instead of waiting.
				Assert.Equal(SyncResult.SlotsFull, peer.Channel.SendRequestSync(0x0102, 0x05, cSecond, 0, out r));
			}
		}

		[Fact]
		public void RequestsFromThePeerAreAnsweredOrRefused()
		{
			using (Peer peer = new Peer(47128))
			{
				EchoDevice dev = new EchoDevice(0x0102);
				peer.Channel.AddDevice(dev);
				List<Packet> unhandled = new List<Packet>();
				// Returning Unhandled lets the channel go on and send its own refusal, which the
				// checks below expect.
				peer.Channel.UnhandledRequest += delegate(Packet req, List<Packet> resps) { unhandled.Add(req); return ResponseType.Unhandled; };
				// The listener's side of the PC's connection; packets pushed on it reach the PC's
				// channel as requests from a device.
				Comm_TCPAccepted device = peer.Listener.Clients[0];
				int asked = 0;
				// Each call sets what EchoDevice returns, sends it one request and waits until the
				// device or the unhandled handler has seen it, so the requests are handled one at
				// a time and in order.
				Action<ushort, byte, ResponseType> send = delegate(ushort from, byte id, ResponseType result)
				{
					dev.Result = result;
					// The arguments are target, source, route, ID, request and data, so this
					// request goes to 0xFFF0 from the address given in from.
					device.PushPacket(new Packet(0xFFF0, from, RouteFlags.Route_Up, id, 0x05, new byte[] { id }));
					Assert.True(Net.WaitFor(() => dev.Requests.Count + unhandled.Count > asked));
					asked++;
				};

				send(0x0102, 1, ResponseType.Response);
				// The local device is chosen by the request's source address, and its 0x80 echo
				// goes back to that source with the same ID and data.
				Assert.True(peer.WaitFor(p => p.Request == 0x80 && p.ID == 1 && p.TargetDevice == 0x0102 && p.Data[0] == 1));
				send(0x0777, 2, ResponseType.Response);
				// No device has address 0x0777, so the request reaches UnhandledRequest and the
				// channel answers it with code 137.
				Assert.True(peer.WaitFor(p => p.Request == 137 && p.ID == 2 && p.TargetDevice == 0x0777));
				Assert.Equal(0x0777, unhandled[0].SourceDevice);
				send(0x0102, 3, ResponseType.DataError);
				// A device result of DataError is answered with code 141, and TimeOut with 144
				// below.
				Assert.True(peer.WaitFor(p => p.Request == 141 && p.ID == 3));
				send(0x0102, 4, ResponseType.TimeOut);
				Assert.True(peer.WaitFor(p => p.Request == 144 && p.ID == 4));

				((Comm_Channel)peer.Channel).SendPacketErrors = ErrorResponses.None;
				send(0x0777, 5, ResponseType.Response);
				send(0x0102, 6, ResponseType.DataError);
				send(0x0102, 7, ResponseType.TimeOut);
				send(0x0102, 8, ResponseType.Response);
				Assert.True(peer.WaitFor(p => p.ID == 8));
				// Four replies from the first round plus ID 8 make five; this also shows that for
				// DataError and TimeOut the echo the device put in its list is never sent.
				Assert.Equal(5, peer.Received.Count);
			}
		}

		[Fact]
		public void ReplyThatNoRequestWaitsForIsUnhandled()
		{
			using (Peer peer = new Peer(47129))
			{
				Packet stray = null;
				peer.Channel.UnhandledResponse += delegate(Packet resp, Packet req) { stray = resp; };
				// The listener sends to every client, so the PC gets a Route_Down reply with ID 9
				// for which no request is waiting.
				peer.Listener.PushPacket(new Packet(0xFFF0, 0x0102, RouteFlags.Route_Down, 9, 0x80, null));
				Assert.True(Net.WaitFor(() => stray != null));
				Assert.Equal(9, stray.ID);
			}
		}

		[Fact]
		public void DataBlockErrorReplyMakesTheChannelResend()
		{
			using (Peer peer = new Peer(47130))
			{
				int copies = 0;
				// The first copy is answered with 0x8B, which is 139, the code the channel itself
				// sends for corrupt data; every later copy gets 0x80.
				peer.Answer = p => p.MakeResponse(p.TargetDevice, (byte)(++copies == 1 ? 0x8B : 0x80), null);
				Packet resp;
				// One retry is enough: the 0x8B reply makes the channel send the request again,
				// and the second reply ends it with Ok.
				Assert.Equal(SyncResult.Ok, peer.Channel.SendRequestSync(0x0102, 0x05, TimeSpan.FromSeconds(2), 1, out resp));
				Assert.Equal(0x80, resp.Request);
				Assert.Equal(2, copies);
			}
		}

		/// <summary>
		/// Accepts the PC's Comm_TCP on a plain socket, so that bytes the library cannot build
		/// can be written to it.
		/// </summary>
		internal static Socket AcceptRaw(ushort port, out Comm_TCP client)
		{
			// A plain TcpListener is used so the test sees exactly the bytes the PC receives and
			// sends, without a library parser on the far end.
			TcpListener raw = new TcpListener(IPAddress.Loopback, port);
			raw.Start();
			try
			{
				// The connection waits in the listener's backlog, so Net.Connect can finish before
				// AcceptSocket is called.
				client = Net.Connect(port);
				return raw.AcceptSocket();
			}
			finally
			{
				// Stopping the listener only ends accepting; the socket already accepted stays
				// open for the caller.
				raw.Stop();
			}
		}

		internal static byte[] CorruptData()
		{
			byte[] bad = (byte[])PacketTests.sSample.Clone();
			// Flipping byte 13 leaves the header valid but breaks the data check, as PacketTests
			// shows, so the parser reads a whole frame and reports CorruptedData.
			bad[13] ^= 0xFF;
			return bad;
		}

		[Fact]
		public void CorruptDataIsReportedAndAnsweredWith139()
		{
			Comm_TCP client;
			using (Socket device = AcceptRaw(47131, out client))
			{
				PacketParsingError error = PacketParsingError.Ok;
				Packet malformed = null;
				client.InputError += delegate(ICommunication c, PacketParsingError e, ushort dev, byte id) { error = e; };
				client.MalformedPacket += delegate(ICommunication c, Packet p) { malformed = p; };
				// The channel is created before any bytes arrive, so it is in place when the
				// corrupt frame is parsed.
				client.GetChannel();

				device.Send(CorruptData());
				device.ReceiveTimeout = 5000;
				Packet reply;
				ushort source;
				// The reply goes to the sample's source, 0xFFF0, and keeps the sample's ID 5; the
				// 5 s receive timeout bounds the blocking read.
				Assert.Equal(PacketParsingError.Ok, StreamParser.ReadPacket(new NetworkStream(device), out reply, out source));
				Assert.Equal(139, reply.Request);
				Assert.Equal(0xFFF0, reply.TargetDevice);
				Assert.Equal(5, reply.ID);
				Assert.Equal(PacketParsingError.CorruptedData, error);
				// Polled because the malformed packet may be reported after the reply has already
				// been read.
				Assert.True(Net.WaitFor(() => malformed != null && malformed.IsMalformed));
				client.Stop();
			}
		}

		[Fact]
		public void GoodPacketAfterACorruptOneIsDelivered()
		{
			Comm_TCP client;
			using (Socket device = AcceptRaw(47133, out client))
			{
				List<Packet> got = Net.Collect(client);
				// Two 14-byte frames back to back: the corrupt copy first, then the intact sample
				// at offset 14.
				byte[] bytes = new byte[28];
				CorruptData().CopyTo(bytes, 0);
				PacketTests.sSample.CopyTo(bytes, 14);
				device.Send(bytes);
				// Only the second frame is delivered, so the parser must find the good frame right
				// after the bad one.
				Assert.True(Net.WaitFor(() => got.Count == 1));
				Assert.True(got[0].Compare(PacketTests.Sample()));
				client.Stop();
			}
		}

		[Fact]
		public void KeepAliveStopsAnIdleLink()
		{
			using (Peer peer = new Peer(47132))
			{
				// Right after connecting the link is not idle; after 1.3 s without traffic, a
				// KeepAlive of 1 is exceeded, and the check reports it and drops the link.
				peer.Client.KeepAlive = 1;
				Assert.False(peer.Client.CheckKeepAlive());
				Thread.Sleep(1300);
				Assert.True(peer.Client.CheckKeepAlive());
				Assert.Equal(ConnectionState.Disconnected, peer.Client.State);
			}
		}
	}
}
