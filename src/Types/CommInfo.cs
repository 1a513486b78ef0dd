/*
 * Holds connection settings for a TCP listener, a TCP client or a serial port and builds the
 * matching Comm_Base. Whether the constructor set the port name or the host selects the kind.
 * Serial settings default to 57600 baud, 8 data bits, no parity and one stop bit.
 */
using CutterProtocol2.Communication;

namespace CutterProtocol2.Types
{
	public class CommInfo
	{
		private int mBaudRate = 57600;
		private SParity mParity = SParity.None;
		private int mDataBits = 8;
		private SStopBits mStopBits = SStopBits.One;

		private string mComPort;
		private bool mHalfDuplex;
		private string mHost;
		private ushort mPort;

		public string PortName { get { return mComPort; } }
		public string Host { get { return mHost; } }
		public ushort Port { get { return mPort; } }

		// RS-232 values (not used for network communication)
		public int BaudRate { get { return mBaudRate; } }
		public int DataBits { get { return mDataBits; } }
		public SParity Parity { get { return mParity; } }
		public SStopBits StopBits { get { return mStopBits; } }
		public bool HalfDuplex { get { return mHalfDuplex; } }

		#region Creating
		// TCP listener
		public CommInfo(ushort port)
		{
			mPort = port;
		}
		// TCP connection
		public CommInfo(string host, ushort port)
			: this(port)
		{
			mHost = host;
		}
		// RS-232
		public CommInfo(string port)
		{
			// A single string is taken as a serial port name, not a host.
			mComPort = port;
		}
		// RS-232
		public CommInfo(string port, int baudRate, SParity parity, int dataBits, SStopBits stopBits)
		{
			mComPort = port;
			mBaudRate = baudRate;
			mParity = parity;
			mDataBits = dataBits;
			mStopBits = stopBits;
		}
		// RS-232 with default 8n1 settings
		public CommInfo(string port, int baudRate, bool halfDuplex)
			: this(port)
		{
			// Parity, data bits and stop bits keep their defaults here.
			mHalfDuplex = halfDuplex;
			mBaudRate = baudRate;
		}
		// RS-232
		public CommInfo(string port, int baudRate, SParity parity, int dataBits, SStopBits stopBits, bool halfDuplex)
			: this(port, baudRate, parity, dataBits, stopBits)
		{
			mHalfDuplex = halfDuplex;
		}
		#endregion

		public Comm_Base CreateCommunication()
		{
			// No constructor sets both port name and host, so the checks here and in ToString
			// agree even though they test in a different order.
			if (mComPort == null && mHost == null)
			{
				// TCP listener
				return new Comm_TCPListener(mPort);
			}
			if (mHost == null)
			{
				// RS232
				Comm_RS232 ret = new Comm_RS232(mComPort, mBaudRate, mParity, mDataBits, mStopBits);
				ret.HalfDuplex = mHalfDuplex;
				return ret;
			}
			// TCP connection
			return new Comm_TCP(mHost, mPort);
		}

		public override string ToString()
		{
			if (mComPort == null)
			{
				if (mHost == null)
				{
					return "TCP - Listening @ " + mPort.ToString();
				}
				else
				{
					return string.Format("TCP - {0} @ {1}", mHost, mPort);
				}
			}
			else
			{
				// A half-duplex port COM3 at 57600 gives "Serial HalfDuplex - COM3, BaudRate
				// 57600".
				return string.Format("Serial {0}- {1}, BaudRate {2}", (mHalfDuplex ? "HalfDuplex " : ""), mComPort, mBaudRate);
			}
		}
	}
}
