using System;
using CutterProtocol2.Types;
using System.IO.Ports;
using System.IO;
using System.Collections.Generic;

namespace CutterProtocol2.Communication
{
    /// <summary>
    /// Serial-port transport for the base communication class. In half-duplex mode, sending is
    /// deferred while a receive is in progress and resumes once the receive handler finishes.
    /// </summary>
    public class Comm_RS232 : Comm_Base
    {
        #region Private Fields

        private SerialPort      mPort;
        private Stream          mPortStream;
        /// <summary>
        /// When true, SendPackets does nothing while mReading is set, and each packet is preceded
        /// by eight zero bytes.
        /// </summary>
        private bool            mHalfDuplex;
        /// <summary>
        /// Set by the DataReceived handler for the duration of a read, which runs on a serial-port
        /// thread, and read by SendPackets. Both take the send lock, so no send runs during a read.
        /// </summary>
        private bool            mReading;

        #endregion

        #region Rs232 Specific

        public bool HalfDuplex
        {
            get { return mHalfDuplex; }
            set { mHalfDuplex = value; }
        }

        #endregion

        #region Connection Parameters

        /// <summary>
        /// The PortName property is the serial port name. For example, "COM1". 
        /// The default value (COM1) is obtained from the names supplied by GetPortNames. 
        /// To open a serial port using the name COM1, for example, use the following syntax: SerialPort.Open().
        /// </summary>
        private String mPortName;
        /// <summary>
        /// Gets or sets the SerialPort communication timeout.
        /// </summary>
        private TimeSpan mTimeOut = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Gets or sets the serial baud rate.
        /// </summary>
        private int mBaudRate = 57600;
        /// <summary>
        /// Gets or sets the standard length of data bits per byte.
        /// </summary>
        private int mDataBits = 8;
        /// <summary>
        /// Gets or sets the Parity-checking protocol.
        /// </summary>
        private Parity mParity;
        /// <summary>
        /// Gets or sets the standard number of stop bits per byte.
        /// </summary>
        private StopBits mStopBits = StopBits.One;

        #endregion

        #region Constructors

        /// <param name="port">Port name (on linux: /dev/someport)</param>
        public Comm_RS232(String port)
            : base(0)
        {
            // An empty name is rejected the same way as null, so mPortName is never empty after
            // construction.
            if (String.IsNullOrEmpty(port))
                throw new ArgumentNullException("port");

            mPortName = port;
        }

        /// <param name="port">Port name (on linux: /dev/someport)</param>
        public Comm_RS232(String port, int baudRate)
            : base(0)
        {
            if (String.IsNullOrEmpty(port))
                throw new ArgumentNullException("port");

            // Only this constructor validates the baud rate; the five-argument constructor passes
            // it to SerialPort unchecked.
            if (baudRate <= 0)
                throw new ArgumentException("0 or less baudrate");

            mPortName = port;
            mBaudRate = baudRate;
        }

        /// <param name="port">Port name (on linux: /dev/someport)</param>
        public Comm_RS232(String port, int baudRate, Types.SParity parity, int dataBits, Types.SStopBits stopBits)
            : base(0)
        {
            if (String.IsNullOrEmpty(port))
                throw new ArgumentNullException("port");

            mPortName = port;
            mBaudRate = baudRate;

            mDataBits = dataBits;

            // An SParity value with no matching case leaves mParity at its default, which is
            // Parity.None.
            switch (parity)
            {
                case SParity.Even:  mParity = Parity.Even; break;
                case SParity.Mark:  mParity = Parity.Mark; break;
                case SParity.None:  mParity = Parity.None; break;
                case SParity.Odd:   mParity = Parity.Odd; break;
                case SParity.Space: mParity = Parity.Space; break;
            }

            // An unmatched value keeps StopBits.One. SStopBits.Zero maps to StopBits.None, which
            // SerialPort rejects when the port is opened.
            switch (stopBits)
            {
                case SStopBits.One:             mStopBits = StopBits.One; break;
                case SStopBits.OnePointFive:    mStopBits = StopBits.OnePointFive; break;
                case SStopBits.Two:             mStopBits = StopBits.Two; break;
                case SStopBits.Zero:            mStopBits = StopBits.None; break;
            }
        }

        #endregion

        #region Connect / Disconnect

        /// <summary>
        /// If the port is already open, this returns true without re-creating it. Any exception
        /// from the IsOpen probe is swallowed so that a fresh port is built instead.
        /// </summary>
        protected override bool Connect()
        {
            try
            {
                if (mPort != null && mPort.IsOpen)
                    return true;
            }
            catch (Exception)
            {
            }

            try
            {
                if (mPortName == null)
                    return false;

                // The handlers are attached before Open so that no data or error events are missed
                // once the port starts receiving.
                mPort = new SerialPort(mPortName, mBaudRate, mParity, mDataBits, mStopBits);
                mPort.DataReceived += new SerialDataReceivedEventHandler(mPort_DataReceived);
                mPort.ErrorReceived += new SerialErrorReceivedEventHandler(mPort_ErrorReceived);
                mPort.PinChanged += new SerialPinChangedEventHandler(mPort_PinChanged);
                mPort.Open();

                if (mPort.IsOpen)
                {
                    mPortStream = mPort.BaseStream;
                    // The base stream's finalizer is suppressed while the port is in use, and
                    // Disconnect re-registers it before the stream is dropped.
                    GC.SuppressFinalize(mPortStream);

                    // The state passes through Connecting before Connected so that observers of
                    // the state see both transitions.
                    State = ConnectionState.Connecting;
                    State = ConnectionState.Connected;
                }

                return mPort.IsOpen;
            }
            catch (Exception e)
            {
                _Exception(e);

                State = ConnectionState.Disconnected;
                return false;
            }
        }

        /// <summary>
        /// Each teardown step runs in its own try block, so a failure in one step does not skip the
        /// rest. The result is false if any step threw, and the state always ends as Disconnected.
        /// </summary>
        protected override bool Disconnect()
        {
            bool ok = true;

            try
            {
                if (mPort != null && mPort.IsOpen)
                    mPort.Close();
            }
            catch (Exception e)
            {
                _Exception(e);
                ok = false;
            }

            try
            {
                if (mPortStream != null)
                {
                    // This undoes the SuppressFinalize done in Connect, so the stream can be
                    // finalized once it is released.
                    GC.ReRegisterForFinalize(mPortStream);
                    mPortStream = null;
                }
            }
            catch (Exception e)
            {
                _Exception(e);
                ok = false;
            }

            try
            {
                if (mPort != null)
                    mPort.Dispose();
            }
            catch (Exception e)
            {
                _Exception(e);
                ok = false;
            }

            try
            {
                mPort = null;
            }
            catch (Exception e)
            {
                _Exception(e);
                ok = false;
            }

            State = ConnectionState.Disconnected;
            return ok;
        }

        /// <summary>
        /// This does not wait. It only reports whether the port is currently open, and the max
        /// argument is ignored.
        /// </summary>
        protected override bool WaitConnect(TimeSpan max)
        {
            return mPort != null && mPort.IsOpen;
        }

        #endregion

        #region Process

        /// <summary>
        /// Process packets adding them into the port stream.
        /// </summary>
        /// <returns>OK false if a packet is subscribed but sending failed. True otherwise. If no packet was processed just returns true.</returns>
        protected override bool SendPackets()
        {
            bool ok = true;

            // In half-duplex mode, nothing is sent during a read. The queued packets remain
            // pending until the DataReceived handler calls SendPackets when it finishes.
            if (mHalfDuplex && mReading)
                return true;

            try
            {
                Packet p;
                while((p = _PopPacket()) != null)
                {
                    if (mHalfDuplex)
                        mPort.Write(new byte[8], 0, 8);

                    // If a packet fails to write, it is dropped without a _PacketSent
                    // notification, and the loop continues with the next packet.
                    if (!StreamParser.WritePacket(mPort.BaseStream, p))
                    {
                        ok = false;
                        continue;
                    }

                    _PacketSent();
                }
            }
            catch (Exception e)
            {
                _Exception(e);
                ok = false;
            }

            return ok;
        }

        #endregion

        #region ToString
        public override  string ToString()
        {
            if (mPortName != null)
                return mPortName.ToUpper() + " @ " + mBaudRate + " baud";
            else
                return "Port is not set!";
        }

        #endregion

        #region Serial Port Events Handling

        private void mPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
        }

        private void mPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            try
            {
                string errorString = "Serial Port: ";
                switch (e.EventType)
                {
                    // Framing errors are ignored and not reported through _Exception.
                    case SerialError.Frame:
                        return;

                    case SerialError.Overrun:
                        errorString += "Character buffer overrun!";
                        break;

                    case SerialError.RXOver:
                        errorString += "Input Buffer Overflow!";
                        break;

                    case SerialError.RXParity:
                        errorString += "Rx Parity error detected!";
                        break;

                    case SerialError.TXFull:
                        errorString += "Output Buffer Overflow!";
                        break;

                    default:
                        errorString += "Generic Error!";
                        break;
                }

                _Exception(new InvalidOperationException(errorString));
            }
            catch (Exception) { }
        }

        private void mPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                try
                {
                    lock (mTxLock)
                        mReading = true;

                    // The loop repeats until the input buffer is drained, because more bytes can
                    // arrive while a chunk is being processed.
                    while(mPort.BytesToRead > 0)
                    {
                        int toRead = mPort.BytesToRead;
                        _DataRead(toRead);

                        byte[] data = new byte[toRead];
                        // Read may return fewer bytes than asked for; only those are processed.
                        Array.Resize(ref data, mPort.Read(data, 0, toRead));

                        _ProcessData(data);
                    }
                }
                catch (Exception ex) { _Exception(ex); }
            }
            finally
            {
                // This runs even if reading threw, so that half-duplex sending is never left
                // blocked.
                mReading = false;
                if (mHalfDuplex)
                    lock (mTxLock)
                        SendPackets();
            }
        }

        #endregion

        #region Static - Available Serial Ports
        /// <summary>
        /// Test each port for availability (busy by another app).
        /// This will halt execution for a while (might take more than 1s).
        /// </summary>
        /// <param name="ports">Ports to test</param>
        /// <returns></returns>
        private static string[] TestAvailability(string[] ports)
        {
            List<String> available = new List<string>();

            foreach (string port in ports)
            {
                // A port counts as available only if it can be opened, written to, and is still
                // open afterwards. Any exception excludes the port.
                try
                {
                    using SerialPort p = new SerialPort(port, 57600, Parity.None, 8, StopBits.One);
                    p.Open();
                    p.Write("hello");
                    bool ok = p.IsOpen;
                    p.Close();

                    if (ok)
                        available.Add(port);
                }
                catch (Exception) { }
            }

            return available.ToArray();
        }

        public static string[] GetAvailablePorts(bool testAvailability)
        {
            List<String> found = new List<string>();

            found.AddRange(SerialPort.GetPortNames());

            // Use extended method for linux (which doesnt work on windows) to detect available system ports.
            try
            {
                // On systems without /dev, this throws, and the exception is swallowed, so only
                // the GetPortNames results are returned.
                DirectoryInfo devDir = new DirectoryInfo("/dev");
                FileInfo[] files = devDir.GetFiles("tty*");

                foreach (FileInfo file in files)
                {
                    try
                    {
                        string lower = file.Name.ToLower();

                        // Only device names containing "ttys" or "ttyusb" (case-insensitive) are
                        // added. Full paths are used, and duplicates are skipped.
                        if (lower.Contains("ttys") || lower.Contains("ttyusb"))
                        {
                            if (!found.Contains(file.FullName))
                                found.Add(file.FullName);
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }

            if (!testAvailability)
                return found.ToArray();

            return TestAvailability(found.ToArray());
        }

        /// <summary>
        /// Sends one identification request to every port, waits up to timeoutMs for at least a
        /// full header on each, then parses one reply per port. Every opened port is closed before
        /// returning.
        /// </summary>
        public static SerialDevicesList ListDevices(int baudRate, int timeoutMs)
        {
            // Result
            SerialDevicesList result = new SerialDevicesList();

            // Query opened
            List<SerialPort> queried = new List<SerialPort>();

            // Available ports
            List<String> available = new List<string>();
            available.AddRange(GetAvailablePorts(false));

            // Request packet
            ushort id = 0;
            // The packet targets the identification address from the PC, with both route flags
            // set, ID 0, and request code 2.
            Packet request = new Packet(SpecialAddress.Identification, SpecialAddress.PC, RouteFlags.Route_Both, 0, 2, null);
            byte[] requestPacket = request.CompletePacket;

            // Responses received
            int done = 0;

            // Open and query all available ports
            foreach (string port in available)
            {
                try
                {
                    SerialPort p = new SerialPort(port, baudRate, Parity.None, 8, StopBits.One);
                    p.Open();
                    // Listed before writing, so that a port whose write fails is closed too.
                    queried.Add(p);
                    p.Write(requestPacket, 0, requestPacket.Length);
                }
                catch (Exception) { }
            }

            // Wait until all answer or timeout
            DateTime t = DateTime.Now.AddMilliseconds(timeoutMs);
            // This polls with Sleep(0), which yields without pausing, so the wait spins the CPU
            // until either every port has a header's worth of bytes or the deadline passes.
            while (t >= DateTime.Now)
            {
                System.Threading.Thread.Sleep(0);

                done = 0;
                foreach (SerialPort serial in queried)
                {
                    // A port whose BytesToRead throws still counts as done, so a broken port
                    // cannot hold the wait until the timeout.
                    try { if (serial.BytesToRead < Packet.cPacketHeaderSize) continue; }
                    catch (Exception) { }

                    done++;
                }

                if (done == queried.Count)
                    break;
            }

            // Read all ports
            foreach (SerialPort serial in queried)
            {
                try
                {
                    request = null;
                    if (serial.BytesToRead >= Packet.cPacketHeaderSize)
                    {
                        serial.ReadTimeout = 500;

                        // A device is accepted only if the reply parses, has code STAT_OK and
                        // ID 0, reports a non-zero id, and carries data. That data is taken as the
                        // device name.
                        if (StreamParser.ReadPacket(serial.BaseStream, out request, out id) == PacketParsingError.Ok && 
                            request != null && (request.Request == (byte)GlobalDefinitons.STAT_OK) && (request.ID == 0) && id != 0 && 
                            (request.Data != null))
                        {
                            result.Add(new SerialDeviceInfo(serial.PortName, TextUtils.AsciiToString(request.Data), id));
                        }
                    }
                }
                catch (Exception) { }

                try
                {
                    serial.Close();
                    serial.Dispose();
                }
                catch (Exception) { }
            }

            return result;
        }
        #endregion
    }
}
