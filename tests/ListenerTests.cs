/*
 * Tests Comm_TCPListener on loopback. They check that a PacketReceived handler gets the accepted
 * client that delivered the packet, so replies pushed on it go back to the sender. They also check
 * that AcceptClient can refuse a connection, that ClientLost fires both on refusal and on
 * disconnect, and that a channel on the listener answers device requests. Two more show that
 * requests sent while the listener is still busy accepting are not lost, and that PushPacket on
 * the listener reaches every client.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using CutterProtocol2.Communication;
using CutterProtocol2.Types;
using Xunit;

namespace CutterProtocol2.Tests
{
	public class ListenerTests
	{
		[Fact]
		public void HandlerPopsFromTheAcceptedClientAndRepliesOnIt()
		{
			using (Peer peer = new Peer(47110))
			{
				peer.Answer = p => p.MakeResponse(p.TargetDevice, 0x80, p.Data);
				List<Packet> got = Net.Collect(peer.Client);
				Assert.True(peer.Client.PushPacket(PacketTests.Sample()));
				Assert.True(Net.WaitFor(() => Net.Count(got, p => p.Request == 0x80) == 1));
				Assert.True(peer.Received[0].Compare(PacketTests.Sample()));
				// The handler's argument is the accepted client itself, the same object the
				// listener lists, not the listener.
				Assert.Same(peer.Listener.Clients[0], peer.From);
				Assert.Equal(new byte[] { 1, 2, 3 }, got[0].Data);
			}
		}

		[Fact]
		public void AcceptClientCanRefuseAndClientLostFires()
		{
			Comm_TCPListener listener = (Comm_TCPListener)new CommInfo(47111).CreateCommunication();
			int accepted = 0, lost = 0;
			// Refuses only the second connection: accepted reaches 2 on it and the handler returns
			// false.
			listener.AcceptClient += delegate(Comm_TCPAccepted c) { return ++accepted != 2; };
			listener.ClientLost += delegate(Comm_TCPAccepted c) { lost++; return true; };
			Assert.True(listener.Start());
			try
			{
				Comm_TCP first = Net.Connect(47111);
				Assert.True(Net.WaitFor(() => accepted == 1));
				Comm_TCP second = (Comm_TCP)new CommInfo("127.0.0.1", 47111).CreateCommunication();
				Assert.True(second.Start());
				// The refused client is dropped: its own link ends, ClientLost fires for it once,
				// and only the first client stays listed.
				Assert.True(Net.WaitFor(() => second.State == ConnectionState.Disconnected && lost == 1 && listener.Clients.Length == 1));
				Assert.Equal(2, accepted);
				Assert.True(first.IsConnected);

				first.Stop();
				// Ending the first client from its own side fires ClientLost again and empties the
				// list.
				Assert.True(Net.WaitFor(() => lost == 2 && listener.Clients.Length == 0));
			}
			finally
			{
				listener.Stop();
			}
		}

		[Fact]
		public void ChannelOnListenerAnswersDeviceRequests()
		{
			Comm_Base listener = new CommInfo(47112).CreateCommunication();
			// The channel and its device are set up before Start, so they are ready for the first
			// packet.
			listener.GetChannel().AddDevice(new EchoDevice(0x0102));
			Assert.True(listener.Start());
			Comm_TCP device = Net.Connect(47112);
			try
			{
				Assert.True(Net.WaitFor(() => ((Comm_TCPListener)listener).Clients.Length == 1));
				List<Packet> got = Net.Collect(device);

				device.PushPacket(new Packet(0xFFF0, 0x0102, RouteFlags.Route_Up, 4, 0x05, new byte[] { 7 }));
				// The device is found by the request's source 0x0102, and its echo goes back to
				// that address with ID 4 and data 7.
				Assert.True(Net.WaitFor(() => Net.Count(got, p => p.Request == 0x80 && p.TargetDevice == 0x0102 && p.ID == 4) == 1));
				Assert.Equal(new byte[] { 7 }, got[0].Data);

				device.PushPacket(new Packet(0xFFF0, 0x0777, RouteFlags.Route_Up, 6, 0x05, null));
				// No device has address 0x0777, so the channel refuses the request with code 137.
				Assert.True(Net.WaitFor(() => Net.Count(got, p => p.Request == 137 && p.TargetDevice == 0x0777 && p.ID == 6) == 1));
			}
			finally
			{
				device.Stop();
				listener.Stop();
			}
		}

		[Fact]
		public void RequestSentRightAfterConnectingIsAnswered()
		{
			using (Peer peer = new Peer(47114))
			{
				peer.Answer = p => p.MakeResponse(p.TargetDevice, 0x80, null);
				// Each next client connects and sends while the listener still waits here for
				// the one before.
				int accepted = 0;
				// Each accept takes 100 ms, so every new client connects and sends before the
				// listener has finished with the one before it.
				peer.Listener.AcceptClient += delegate(Comm_TCPAccepted c) { System.Threading.Thread.Sleep(100); accepted++; return true; };
				for (int i = 0; i < 10; i++)
				{
					Comm_TCP c = Net.Connect(47114);
					Packet resp;
					// Zero retries: the first and only copy must be answered, even though it was
					// sent right after connecting.
					Assert.Equal(SyncResult.Ok, c.GetChannel().SendRequestSync(0x0102, 0x05, TimeSpan.FromSeconds(2), 0, out resp));
					c.Stop();
				}

				// A client that is gone before it is accepted leaves the list as well.
				new TcpClient("127.0.0.1", 47114).Close();
				// Ten loop clients plus the raw one make 11 accepts; each of them is gone again,
				// so only the Peer's own client is left.
				Assert.True(Net.WaitFor(() => accepted == 11 && peer.Listener.Clients.Length == 1));
			}
		}

		[Fact]
		public void PacketReachesEveryClient()
		{
			using (Peer peer = new Peer(47113))
			{
				Comm_TCP other = Net.Connect(47113);
				Assert.True(Net.WaitFor(() => peer.Listener.Clients.Length == 2));
				List<Packet> one = Net.Collect(peer.Client);
				List<Packet> two = Net.Collect(other);

				// The listener returns true, and each client below collects exactly one copy.
				Assert.True(peer.Listener.PushPacket(PacketTests.Sample()));
				Assert.True(Net.WaitFor(() => one.Count == 1 && two.Count == 1));
				Assert.True(two[0].Compare(PacketTests.Sample()));
				other.Stop();
			}
		}
	}
}
