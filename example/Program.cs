// The README's example of a caller: sends one request to a device over TCP or RS-232 and prints
// the reply, or lists the devices that answer on the serial ports.
using System;
using CutterProtocol2.Communication;
using CutterProtocol2.Types;

namespace CutterProtocol2.Example
{
	static class Program
	{
		static int Main(string[] args)
		{
			try
			{
				return Run(args);
			}
			catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
			{
				Console.Error.WriteLine("usage: Example <host> <port> <target> <request> [data bytes...]");
				Console.Error.WriteLine("       Example <serial-port> <target> <request> [data bytes...]");
				Console.Error.WriteLine("       Example list");
				return 1;
			}
		}

		static ushort Number(string text)
		{
			return Convert.ToUInt16(text, text.StartsWith("0x") ? 16 : 10);
		}

		static int Run(string[] args)
		{
			if (args.Length == 1 && args[0] == "list")
			{
				foreach (SerialDeviceInfo device in Comm_RS232.ListDevices(57600, 1000))
					Console.WriteLine(device);
				return 0;
			}

			// A serial port name is a path or COMn; anything else is a host.
			bool serial = args[0].StartsWith("/") || args[0].StartsWith("COM", StringComparison.OrdinalIgnoreCase);
			int first = serial ? 1 : 2;
			CommInfo info = serial ? new CommInfo(args[0], 57600, false) : new CommInfo(args[0], Number(args[1]));
			ushort target = Number(args[first]);
			byte request = checked((byte)Number(args[first + 1]));
			byte[] data = new byte[args.Length - first - 2];
			for (int i = 0; i < data.Length; i++)
				data[i] = checked((byte)Number(args[first + 2 + i]));

			Comm_Base comm = info.CreateCommunication();
			if (!comm.Start() || !comm.WaitForConnection(TimeSpan.FromSeconds(5)))
			{
				Console.Error.WriteLine("cannot connect: " + info);
				return 1;
			}

			Packet resp;
			SyncResult result = comm.GetChannel().SendRequestSync(target, request, data, TimeSpan.FromSeconds(1), 2, out resp);
			Console.WriteLine(result);
			if (resp != null)
				Console.WriteLine(resp);
			comm.Stop();
			return (result == SyncResult.Ok) ? 0 : 1;
		}
	}
}
