// Stand-in for one cutter device: no real device exists here, so this program plays one over TCP
// (and, through a socat pty, over RS-232) for the README's example. It is not part of the library.
using System;
using System.Threading;
using CutterProtocol2.Communication;
using CutterProtocol2.Types;

namespace CutterProtocol2.DeviceStandIn
{
	static class Program
	{
		static int Main(string[] args)
		{
			ushort port, id;
			try
			{
				port = ushort.Parse(args[0]);
				id = Convert.ToUInt16(args[1], args[1].StartsWith("0x") ? 16 : 10);
				if (args.Length != 3)
					throw new FormatException();
			}
			catch (Exception)
			{
				Console.Error.WriteLine("usage: DeviceStandIn <tcp-port> <device-id> <name>");
				return 1;
			}
			string name = args[2];

			// Each request is answered on the client that sent it: identification (address 0,
			// request 2) with the name, its own ID or broadcast with the data echoed back.
			Comm_Base listener = new CommInfo(port).CreateCommunication();
			listener.PacketReceived += delegate(ICommunication client)
			{
				Packet req;
				while ((req = client.PopPacket()) != null)
				{
					Console.WriteLine("got  " + req);
					Packet resp = null;
					if (req.IsRequest && req.IsIdentification && req.Request == 2)
						resp = req.MakeResponse(id, (byte)GlobalDefinitons.STAT_OK, name, true);
					else if (req.IsRequest && (req.TargetDevice == id || req.IsBroadcast))
						resp = req.MakeResponse(id, (byte)GlobalDefinitons.STAT_OK, req.Data);

					if (resp != null && client.PushPacket(resp))
						Console.WriteLine("sent " + resp);
				}
			};

			if (!listener.Start())
			{
				Console.Error.WriteLine("cannot listen on port " + port);
				return 1;
			}
			Console.WriteLine("device " + id.ToString("X4") + " \"" + name + "\" listening on port " + port);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}
}
