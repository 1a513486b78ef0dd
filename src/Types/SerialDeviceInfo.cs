/*
 * Describes a device found on a serial port by id, port and info text. The setters are internal,
 * and SerialDevicesList is a plain list of these entries.
 */
using System;
using System.Collections.Generic;

namespace CutterProtocol2.Types
{
	public class SerialDeviceInfo
	{
		private string mInfo;
		private string mPort;
		private ushort mId;

		public string Port
		{
			get { return mPort; }
			internal set { mPort = value; }
		}

		public string Info
		{
			get { return mInfo; }
			internal set { mInfo = value; }
		}

		public ushort Id
		{
			get { return mId; }
			internal set { mId = value; }
		}

		public SerialDeviceInfo(string port, string info, ushort id)
		{
			mId = id;
			mInfo = info;
			mPort = port;
		}

		public override string ToString()
		{
			// Without a port the text is "[Unknown]"; id 5 on COM1 gives "5 @ COM1", or "[5] text
			// @ COM1" when info is set.
			if (String.IsNullOrEmpty(mPort))
			{
				return "[Unknown]";
			}

			if (String.IsNullOrEmpty(mInfo))
			{
				return mId.ToString() + " @ " + mPort;
			}

			return "[" + mId + "] " + mInfo + " @ " + mPort;
		}
	}
	public class SerialDevicesList : List<SerialDeviceInfo>
	{
		public SerialDevicesList() : base() { }
	}
}
