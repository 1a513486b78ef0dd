/*
 * EchoDevice is a BaseDevice test double whose InitializeHandlers registers one request handler
 * and one response handler, both keyed by request code 0x05, and records every call in its lists
 * under a lock on that list. ChannelTests attach it to a channel; DeviceTests call ProcessRequest
 * and ProcessResponse on it directly. The last test checks that each CommInfo constructor leads
 * CreateCommunication to a different transport.
 */
using System.Collections.Generic;
using CutterProtocol2.Communication;
using CutterProtocol2.Types;
using CutterProtocol2.VirtualDevices;
using Xunit;

namespace CutterProtocol2.Tests
{
	/// <summary>
	/// Answers request 0x05 with 0x80 and echoes its data; records what reaches it.
	/// </summary>
	public class EchoDevice : BaseDevice
	{
		private ushort mId;
		/// <summary>
		/// Read on every request and returned to the caller; ChannelTests change it to make the
		/// channel send its error replies.
		/// </summary>
		public ResponseType Result = ResponseType.Response;
		public List<Packet> Requests = new List<Packet>();
		public List<Packet> Responses = new List<Packet>();
		public int Unhandled;

		public EchoDevice(ushort id)
		{
			mId = id;
		}

		public override string Name { get { return "echo"; } }
		public override ushort ID { get { return mId; } }

		public override void InitializeHandlers()
		{
			mRequestHandlers[0x05] = delegate(Packet req, List<Packet> resps)
			{
				ResponseType result = Result;
				// The echo is added to the list even when Result is an error code, so the caller
				// decides whether it is sent.
				resps.Add(req.MakeResponse(req.TargetDevice, 0x80, req.Data));
				lock (Requests)
					Requests.Add(req);
				return result;
			};
			// Keyed by the code of the original request, 0x05, not by the 0x80 of the response.
			mResponseHandlers[0x05] = delegate(Packet resp, Packet req)
			{
				lock (Responses)
					Responses.Add(resp);
			};
		}

		/// <summary>
		/// Reached when no response handler matches the original request's code.
		/// </summary>
		public override void ProcessUnhandledResponse(Packet resp, Packet req)
		{
			Unhandled++;
		}
	}

	public class DeviceTests
	{
		[Fact]
		public void HandlerTakesTheRequestWithTheTopBitSet()
		{
			EchoDevice d = new EchoDevice(7);
			List<Packet> resps = new List<Packet>();
			// Code 0x85 reaches the handler registered for 0x05, so the lookup ignores the top
			// bit.
			Assert.Equal(ResponseType.Response, d.ProcessRequest(new Packet(0xFFF0, 7, RouteFlags.Route_Both, 1, 0x85, null), resps));
			Assert.Single(d.Requests);
			Assert.Single(resps);
		}

		[Fact]
		public void RequestWithoutHandlerIsUnhandled()
		{
			Assert.Equal(ResponseType.Unhandled, new EchoDevice(7).ProcessRequest(new Packet(0xFFF0, 7, RouteFlags.Route_Both, 1, 0x06, null), new List<Packet>()));
		}

		[Fact]
		public void ResponseIsRoutedByTheRequestCode()
		{
			EchoDevice d = new EchoDevice(7);
			Packet req = new Packet(7, 0xFFF0, RouteFlags.Route_Both, 1, 0x05, null);
			d.ProcessResponse(req.MakeResponse(7, 0x80, null), req);
			Assert.Single(d.Responses);
			// The same response paired with a request of code 0x06 has no handler and falls
			// through to ProcessUnhandledResponse.
			d.ProcessResponse(req.MakeResponse(7, 0x80, null), new Packet(7, 0xFFF0, RouteFlags.Route_Both, 1, 0x06, null));
			Assert.Equal(1, d.Unhandled);
		}

		[Fact]
		public void CommInfoPicksTheTransport()
		{
			// A port alone gives a listener, a host and a port give a TCP client, and a port name
			// with a baud rate and a half-duplex flag give an RS-232 link.
			Assert.IsType<Comm_TCPListener>(new CommInfo(4000).CreateCommunication());
			Comm_TCP tcp = Assert.IsType<Comm_TCP>(new CommInfo("127.0.0.1", 4000).CreateCommunication());
			Assert.Equal("127.0.0.1", tcp.Host);
			Comm_RS232 serial = Assert.IsType<Comm_RS232>(new CommInfo("/dev/ttyUSB7", 9600, true).CreateCommunication());
			Assert.True(serial.HalfDuplex);
		}
	}
}
