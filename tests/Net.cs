/*
 * Helpers shared by the tests. WaitFor polls a condition every 10 ms for up to 5 s, and Connect
 * returns a loopback Comm_TCP only once it is connected. Collect and Count gather received
 * packets, both locking the list because packets arrive on other threads. Peer pairs a recording,
 * optionally answering listener with the PC's client connected to it, and stops both on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CutterProtocol2.Communication;
using CutterProtocol2.Types;
using Xunit;

namespace CutterProtocol2.Tests
{
	internal static class Net
	{
		public static bool WaitFor(Func<bool> condition)
		{
			// The condition is checked before the clock, so one that already holds returns true at
			// once; it gives false only after 5 s of failing.
			DateTime end = DateTime.UtcNow.AddSeconds(5);
			while (!condition())
			{
				if (DateTime.UtcNow > end)
					return false;
				Thread.Sleep(10);
			}
			return true;
		}

		public static Comm_TCP Connect(ushort port)
		{
			Comm_TCP c = (Comm_TCP)new CommInfo("127.0.0.1", port).CreateCommunication();
			Assert.True(c.Start());
			// Fails the test if the link is not up within 5 s.
			Assert.True(c.WaitForConnection(TimeSpan.FromSeconds(5)));
			return c;
		}

		/// <summary>
		/// Pops every packet that reaches comm into the returned list.
		/// </summary>
		public static List<Packet> Collect(ICommunication comm)
		{
			List<Packet> got = new List<Packet>();
			comm.PacketReceived += delegate(ICommunication c)
			{
				Packet p;
				// Pops until null, so each event empties everything queued, whether it holds one
				// packet or more.
				while ((p = c.PopPacket()) != null)
					lock (got)
						got.Add(p);
			};
			return got;
		}

		public static int Count(List<Packet> got, Func<Packet, bool> match)
		{
			// Locks the same list that Collect's handler locks, so the count never runs during an
			// Add.
			lock (got)
				return got.Count(match);
		}
	}

	/// <summary>
	/// A device on the far end: a Comm_TCPListener that records every packet and answers with
	/// Answer (no answer when it gives null), and the PC's Comm_TCP connected to it.
	/// </summary>
	internal class Peer : IDisposable
	{
		public Comm_TCPListener Listener;
		public Comm_TCP Client;
		public List<Packet> Received = new List<Packet>();
		public Func<Packet, Packet> Answer;
		public ICommunication From;

		public Peer(ushort port)
		{
			Listener = (Comm_TCPListener)new CommInfo(port).CreateCommunication();
			Listener.PacketReceived += delegate(ICommunication c)
			{
				// Holds the client that delivered the latest packet, which tests compare with
				// Listener.Clients.
				From = c;
				Packet p;
				while ((p = c.PopPacket()) != null)
				{
					lock (Received)
						Received.Add(p);
					// Answer is read once into a local, so the null check and the call use the
					// same delegate even if a test replaces it meanwhile.
					Func<Packet, Packet> answer = Answer;
					Packet r = (answer == null) ? null : answer(p);
					if (r != null)
						c.PushPacket(r);
				}
			};
			Assert.True(Listener.Start());
			Client = Net.Connect(port);
			// Waits until the listener has registered the accepted client, so Listener.Clients[0]
			// can be used at once.
			Assert.True(Net.WaitFor(() => Listener.Clients.Length == 1));
		}

		/// <summary>
		/// Each read calls GetChannel; the tests depend on it returning the same channel every
		/// time.
		/// </summary>
		public IChannel Channel { get { return Client.GetChannel(); } }

		public bool WaitFor(Func<Packet, bool> match, int count = 1)
		{
			// Counts all matching packets received so far, so count = 3 waits for the third copy.
			return Net.WaitFor(() => Net.Count(Received, match) >= count);
		}

		public void Dispose()
		{
			// The client is stopped before the listener it is connected to.
			Client.Stop();
			Listener.Stop();
		}
	}
}
