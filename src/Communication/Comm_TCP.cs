using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CutterProtocol2.Types;

namespace CutterProtocol2.Communication {
    public class Comm_TCP: Comm_Base {
        #region Variables
        private TcpClient mClient;
        private IAsyncResult mReadResult;
        private byte[] mBuffer;
        private AsyncCallback mCallback;
        private string mHost;
        private ushort mPort;

        private ManualResetEvent mConnected=new ManualResetEvent(false);
        #endregion
        #region Properties
        public string Host { get { return mHost; } }
        public ushort Port { get { return mPort; } }
        #endregion
        #region Constructor

        /// <summary>
        /// Default constructor, set the TCP details
        /// </summary>
        public Comm_TCP(string host, ushort port): base(0) {
            //Read loop will be initialised later
            mCallback=new AsyncCallback(ReadLoop);
            mHost=host;
            mPort=port;
        }

        /// <summary>
        /// Constructor for an accepted connection via listener
        /// </summary>
        internal Comm_TCP(TcpClient client): base(0) {
            //Copy the client and set its IO constants
            mClient=client;
            mReadResult=null;
            // Each accepted link owns its own receive buffer, reused by every read until
            // Disconnect releases it.
            mBuffer=new byte[2048];
            mCallback=new AsyncCallback(ReadLoop);
            try {
                mHost=((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                mPort=(ushort)((IPEndPoint)client.Client.RemoteEndPoint).Port;
            }
            catch (Exception e) {
                _Exception(e);
            }

            //Update state to the actual client state
            if (client.Connected) {
                // Passing through Connecting first keeps state changes in the same order as an
                // outgoing connection.
                State=ConnectionState.Connecting;
                State=ConnectionState.Connected;
            }
            else {
                State=ConnectionState.Disconnected;
            }

            // The listener starts the read loop once its handlers are hooked.
        }
        #endregion

        #region Socket IO
        //Start the read loop listening for data
        internal void BeginRead() {
            try {
                //Start receiving
                mReadResult=mClient.Client.BeginReceive(mBuffer,0,mBuffer.Length,SocketFlags.None,mCallback,null);
            }
            catch (Exception e) {
                _Exception(e);
                _Lost();
            }
        }

        //Read complete event, processes the data received and loops
        private void ReadLoop(IAsyncResult result) {
            try {
                int tCount;
                SocketError tError;

                //If the connection is lost during the call, exit
                if (mClient==null) {
                    return;
                }

                //Check the socket is connected
                if (mClient.Client.Connected) {
                    //Complete the operation
                    tCount=mClient.Client.EndReceive(result,out tError);

                    //Check for error codes or a dropped link
                    if ((tError==SocketError.Success)&&(tCount>0)) {
                        // Only a successful read of at least one byte counts as data; zero bytes
                        // means the remote end closed the link.
                        _DataRead(tCount);

                        //Copy the data read to a new buffer
                        byte[] tData=new byte[tCount];
                        Array.Copy(mBuffer,tData,tCount);
                        _ProcessData(tData);

                        //Start another read
                        mReadResult=mClient.Client.BeginReceive(mBuffer,0,mBuffer.Length,SocketFlags.None,mCallback,null);
                    }
                    else {
                        _Lost();
                    }
                }
                else {
                    _Lost();
                }
            }
            catch (Exception e) {
                _Exception(e);
                _Lost();
            }
        }

        //Connection has been lost
        private void _Lost() {
            Disconnect();
        }
        #endregion
        #region Overrides
        private void OnConnected(IAsyncResult result) {
            try {
                //Wait for the end of the connection, throws an exception, or returns when connection status is known
                mClient.EndConnect(result);

                //If connected, let the thread waiting for connection continue
                if (mClient.Connected) {
                    // Signal after the state change, so WaitConnect callers that send at once find
                    // the link connected.
                    State=ConnectionState.Connected;
                    mConnected.Set();
                    BeginRead();
                }
                else {
                    _Lost();
                }
            }
            catch (Exception exc) {
                _Exception(exc);
                _Lost();
            }
        }

        /// <summary>
        /// Returns true once the attempt has started; success is only known later through
        /// OnConnected or WaitConnect.
        /// </summary>
        protected override bool Connect() {
            if (IsConnected) {
                return true;
            }

            try {
                State=ConnectionState.Connecting;
                // A fresh client and buffer are needed because Disconnect discards both.
                mBuffer=new byte[2048];
                mClient=new TcpClient();
                mClient.BeginConnect(mHost,mPort,new AsyncCallback(OnConnected),null);
            }
            catch (Exception e) {
                _Exception(e);
                Disconnect();
                return false;
            }
            return true;
        }

        protected override bool Disconnect() {
            // Makes repeated disconnects from the read loop and connect failures harmless.
            if (State==ConnectionState.Disconnected) {
                return true;
            }

            bool tSent=true;
            try {
                if (mClient!=null) {
                    // Closed even when the link is already down, to release its socket.
                    mClient.Close();
                    mClient=null;
                }
            }
            catch (Exception e) {
                _Exception(e);
                tSent=false;
            }

            //Reset connect wait
            mConnected.Reset();

            //Release the read state
            mReadResult=null;
            mBuffer=null;

            State=ConnectionState.Disconnected;
            return tSent;
        }

        protected override bool WaitConnect(TimeSpan max) {
            return mConnected.WaitOne(max,false);
        }

        /// <summary>
        /// Drains the whole queue; a failed packet is not retried but the rest are still sent, and
        /// the result reports whether all succeeded.
        /// </summary>
        protected override bool SendPackets() {
            //Not connected, assumed successful
            if (!IsConnected) {
                return true;
            }

            bool tSent=true;
            try {
                Packet tPkt;
                while ((tPkt=_PopPacket())!=null) {
                    if (!StreamParser.WritePacket(mClient.GetStream(),tPkt)) {
                        tSent=false;
                    }
                    else {
                        _PacketSent();
                    }
                }
            }
            catch (Exception e) {
                _Exception(e);
                tSent=false;
            }
            return tSent;
        }
        #endregion
        #region Methods
        public override string ToString() {
            // Shows the host as the remote address for accepted links, or Null when no host was
            // set.
            return string.Format("{0} @ {1}",string.IsNullOrEmpty(mHost) ? "Null" :mHost,mPort);
        }
        #endregion
    }
}
