using System;
using CutterProtocol2.CRC;
using System.Text;
using System.Collections.Generic;

namespace CutterProtocol2.Types
{
    /// <summary>
    /// Handles a single communication packet.
    /// </summary>
    public class Packet
    {
        #region Constants
        /// <summary>
        /// The header is 10 bytes: a 2-byte signature, target (2, little-endian), source (2), flags
        /// and ID (1), request (1), data length (1), and a header CRC (1).
        /// </summary>
        internal const int cPacketHeaderSize = 10;
        internal const int cPacketSignatureSize = 2;
        internal const int cPacketHeaderNoSignatureSize = 8;
        #endregion

        #region Private Atributes
        /// <summary>
        /// Holds the packet structure.
        /// </summary>
        byte[] mPacket;
        #endregion

        #region Constructors

        #region Internal Constructors

        /// <summary>
        /// Creates a new packet by copying the header and data bytes.
        /// </summary>
        /// <param name="header">Packet header.</param>
        /// <param name="data">Packet data or NULL if no data block.</param>
        internal Packet(byte[] header, byte[] data)
        {
            int packetLen = header.Length;
            if (data != null)
                packetLen += data.Length;

            mPacket = new byte[packetLen];

            header.CopyTo(mPacket, 0);

            // Data is copied at the fixed header offset, so header must be exactly
            // cPacketHeaderSize bytes.
            if (data != null)
                data.CopyTo(mPacket, cPacketHeaderSize);
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the Packet class.
        /// Parse an array of chars into a Packet instance. 
        /// This will also validate the CRCs and check for valid header.
        /// Will throw errors.
        /// </summary>
        /// <param name="packet">The chars containing the packet information.</param>
        public Packet(byte[] packet)
        {
            if (packet == null)
                throw new ArgumentNullException("packet");

            // This constructor keeps the caller's array without copying it, so later changes to
            // that array change the packet.
            if (packet.Length < cPacketHeaderSize)
                throw new ArgumentException("Packet is too short!", "packet");

            if (packet[9] != Crc8.Get(packet, 0, 9))
                throw new ArgumentException("Packet has an invalid CRC in header!", "packet");

            if (packet.Length > cPacketHeaderSize)
            {
                // The total length must equal 10 + the data length + 1 data CRC. For example, 5
                // data bytes give a 16-byte packet.
                if (packet.Length - (cPacketHeaderSize + 1/*data CRC*/) != packet[8])
                    throw new ArgumentException("Packet has an invalid data size written in the header!", "packet");

                // The data CRC covers the whole packet, including the header, not just the data
                // bytes.
                if (packet[packet.Length - 1] != Crc8.Get(packet, 0, packet.Length - 1))
                    throw new ArgumentException("Packet has an invalid CRC in data block!", "packet");
            }

            mPacket = packet;
        }

        /// <summary>
        /// Creates new packet with all parameters.
        /// </summary>
        /// <param name="target">Target device address.</param>
        /// <param name="source">Source device address.</param>
        /// <param name="routeDir">Request routing flags.</param>
        /// <param name="id">Packet ID.</param>
        /// <param name="request">Request code or response.</param>
        /// <param name="data">Data array, can be null.</param>
        public Packet(UInt16 target, UInt16 source, RouteFlags routeDir, byte id, byte request, byte[] data)
            : this(target, source, routeDir, id, request, data, 0, (data != null ? data.Length : 0))
        { }

        /// <summary>
        /// Creates new packet with all parameters.
        /// </summary>
        /// <param name="target">Target device address.</param>
        /// <param name="source">Source device address.</param>
        /// <param name="routeDir">Request routing flags.</param>
        /// <param name="id">Packet ID.</param>
        /// <param name="request">Request code or response.</param>
        /// <param name="data">Data array, can be null.</param>
        public Packet(UInt16 target, UInt16 source, RouteFlags routeDir, byte id, byte request, byte[] data, int dataOffset, int dataLength)
        {
            // Header + Data + Data CRC
            int packetLen = cPacketHeaderSize;

            // Add Data and Data CRC length
            if (data != null && dataLength > 0)
                packetLen += dataLength + 1;

            // Byte 8 holds the length, so at most 255 data bytes fit.
            if (dataLength > 0xFF)
                throw new ArgumentException("Data cannot be longer than 255 bytes!", "dataLength");

            mPacket = new byte[packetLen];

            // Build Header
            mPacket[0] = sPacketHeader[0];
            mPacket[1] = sPacketHeader[1];

            mPacket[2] = (byte)(target & 0xFF);
            mPacket[3] = (byte)((target >> 8) & 0xFF);

            mPacket[4] = (byte)(source & 0xFF);
            mPacket[5] = (byte)((source >> 8) & 0xFF);

            // The flags occupy the top two bits and the ID the low six. Addition gives the same
            // result as OR only when id is below 64 and routeDir has no low bits set.
            mPacket[6] = (byte)(((byte)routeDir) + id);

            mPacket[7] = request;

            mPacket[8] = ((data != null) ? (byte)dataLength : (byte)0);

            // HeaderCRC
            mPacket[9] = Crc8.Get(mPacket, 0, 9);

            // DataCRC
            if (data != null)
                Array.ConstrainedCopy(data, dataOffset, mPacket, cPacketHeaderSize, dataLength);

            // With no data, this overwrites byte 9 with the CRC of bytes 0 to 8, which is the same
            // value as the header CRC.
            mPacket[mPacket.Length - 1] = Crc8.Get(mPacket, 0, mPacket.Length - 1);
        }
        #endregion

        #region Public Operations

        public object Tag { get; set; }

        /// <summary>
        /// Compares this packet with the one given, returning if all bytes are equal.
        /// ID byte is checked.
        /// </summary>
        /// <param name="p">Packet to compare to.</param>
        public bool Compare(Packet p)
        {
            return Compare(p, false);
        }

        /// <summary>
        /// Compares this packet with the one given, returning if all bytes are equal.
        /// </summary>
        /// <param name="p">Packet to compare to.</param>
        /// <param name="ignoreId">Checks ID byte if false, or ignores it if ignoreId is true.</param>
        public bool Compare(Packet p, bool ignoreId)
        {
            if (p == null)
                return false;

            int len = mPacket.Length;
            if (len != p.mPacket.Length)
                return false;

            // Bytes from index 4 onward are compared first, then the signature and target bytes.
            // Byte 6 (flags and ID) and byte 9 (the header CRC, which covers the ID) are skipped
            // when ignoreId is set.
            for (int i = 4; i < len; i++)
            {
                if (mPacket[i] != p.mPacket[i])
                {
                    if (!ignoreId || (i != 6 && i != 9))
                    {
                        return false;
                    }
                }
            }

            for (int i = 0; i < 4; i++)
            {
                if (mPacket[i] != p.mPacket[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compare if this packet's data has the same length as the given one. 
        /// This compare it with both null to legal datalength. 
        /// Else the length passed looking to the packet length.
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        public bool ValidateData(UInt16 length)
        {
            // If data isnt there then check if we expect a legal package.
            if (Data == null)
            {
                if (length == 0)
                    return true;

                return false;
            }

            // if data is there, compare actual sizes
            if (DataLength != length)
                return false;

            return true;
        }

        #region Formatting

        public string HeaderToString()
        {
            string result = "";

            result += "(" + SourceDevice.ToString("X4") + " -> " + (IsBroadcast ? "Broadcast " : TargetDevice.ToString("X4")) + ") ";
            result += Request + " ";
            result += RouteFlags + " ";
            result += "ID=" + ID.ToString("D2") + " ";
            result += "DataLen=" + DataLength;

            return result;
        }

        public override string ToString()
        {
            return HeaderToString() + " [" + (Data != null ? BitConverter.ToString(Data) : "") + "]";
        }
        #endregion

        /// <summary>
        /// When handling response you should create a response packet with your address and the source as target in order to send back.
        /// </summary>
        /// <param name="localAddress">This device's address</param>
        /// <param name="responseCode">Response code (80 = OK; 81 = bad OK; 82 or C2 = fail)</param>
        /// <param name="data">Response as string</param>
        /// <param name="ascii">Use ASCII encoding if true, UTF8 otherwise</param>
        /// <returns>a new packet</returns>
        public Packet MakeResponse(UInt16 localAddress, byte responseCode, string data, bool ascii)
        {
            if (data == null)
                data = "";

            return MakeResponse(localAddress, responseCode, ascii ? Encoding.ASCII.GetBytes(data) : Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// When handling response you should create a response packet with your address and the source as target in order to send back.
        /// </summary>
        /// <param name="localAddress">This device's address</param>
        /// <param name="responseCode">Response code (80 = OK; 81 = bad OK; 82 or C2 = fail)</param>
        /// <param name="data">Response data</param>
        /// <returns>a new packet</returns>
        public Packet MakeResponse(UInt16 localAddress, byte responseCode, byte[] data)
        {
            // The response swaps the route direction by flipping both top bits. Route_Both and no
            // flags are kept unchanged.
            RouteFlags flags = RouteFlags;

            // Invert flags
            return new Packet(SourceDevice, localAddress,
                (flags == Types.RouteFlags.Route_Both || flags == Types.RouteFlags.Route_None) ? flags : flags ^ Types.RouteFlags.Route_Both,
                ID, responseCode, data);
        }

        #endregion

        #region Special Addressing

        /// <summary>
        /// Gets whether the TargetDevice is the Broadcast Address.
        /// </summary>
        public bool IsBroadcast { get { return TargetDevice == SpecialAddress.BroadCast; } }
        /// <summary>
        /// Gets whether the TargetDevice is the Debug Address.
        /// </summary>
        public bool IsDebugger { get { return TargetDevice == SpecialAddress.Debugger; } }
        /// <summary>
        /// Gets whether the TargetDevice is the PC Address.
        /// </summary>
        public bool IsPC { get { return TargetDevice == SpecialAddress.PC; } }
        /// <summary>
        /// Gets whether the TargetDevice is the Identification Address.
        /// </summary>
        public bool IsIdentification { get { return TargetDevice == SpecialAddress.Identification; } }
        /// <summary>
        /// Returns if this packet is malformed or not (usually generated by stream decoding, 
        /// when the packet is able to check if there is an header but still not enough 
        /// information or bytes in order to contain a packet).
        /// </summary>
        public bool IsMalformed { get { return mMalformed; } }
        /// <summary>
        /// Return if the packet is a response message type or a request type.
        /// Only complete if checking the request and the response type on channel.
        /// </summary>
        public bool IsOKResponse { get { return Request == (byte)GlobalDefinitons.STAT_OK; } }
        #endregion

        #region Dynamic Static Properties

        /// <summary>
        /// Packet in bytes representation.
        /// </summary>
        public byte[] CompletePacket 
        {
            get { return mPacket; }
        }

        /// <summary>
        /// Returns the packet data. Null if no data block in packet.
        /// </summary>
        public byte[] Data 
        {
            get
            {
                // A packet of exactly 10 bytes has no data block, so Data returns null, never an
                // empty array.
                if (mPacket.Length <= cPacketHeaderSize)
                    return null;

                // The length comes from byte 8, and a new copy is returned on every call.
                byte[] result = new byte[DataLength];
                Array.Copy(mPacket, cPacketHeaderSize, result, 0, result.Length);
                return result;
            }
        }

        #region Dynamic Modifiers
        /// <summary>
        /// Gets or sets the device address receiving this packet.
        /// </summary>
        public UInt16 TargetDevice
        {
            get
            {
                // The address is stored little-endian. For example, bytes 0xF0 0xFF read as
                // 0xFFF0.
                return (UInt16)(mPacket[2] + (mPacket[3] << 8));
            }

            // The header CRC is recomputed as in SetID.
            set
            {
                mPacket[2] = (byte)(value & 0xFF);
                mPacket[3] = (byte)((value & 0xFF00) >> 8);
                mPacket[9] = Crc8.Get(mPacket, 0, 9);
            }
        }
        /// <summary>
        /// Gets the device address that have sent this packet.
        /// </summary>
        public UInt16 SourceDevice { get { return (UInt16)(mPacket[4] + (mPacket[5] << 8)); } }
        /// <summary>
        /// Gets or sets the packet identification, only accepts values between 0 and 63.
        /// </summary>
        public byte ID 
        { 
            get { return (byte)(mPacket[6] & 0x3F); } 
            set { SetID(value); }
        }
        /// <summary>
        /// Gets the routing and architecture flags stored in this packet.
        /// </summary>
        public RouteFlags RouteFlags { get { return (RouteFlags)(mPacket[6] & 0xC0); } }
        /// <summary>
        /// Gets the request code, it can be the request type or the response code.
        /// </summary>
        public byte Request { get { return mPacket[7]; } }
        /// <summary>
        /// Gets the packet length without counting the header or footer informations (full handshake for example).
        /// </summary>
        public byte DataLength { get { return mPacket[8]; } }

        /// <summary>
        /// Gets whether this packet is a response to a request done.
        /// </summary>
        public bool IsResponse { get { return (mPacket[7] & 0x80) != 0; } }
        /// <summary>
        /// Gets whether the packet is a request.
        /// </summary>
        public bool IsRequest { get { return (mPacket[7] & 0x80) == 0; } }

        /// <summary>
        /// Gets the logical device part of the request part of this packet.
        /// Same as an AND with 0x70.
        /// </summary>
        public byte LogicalDevice { get { return (byte)(mPacket[7] & 0x70);} }
        /// <summary>
        /// Gets the logical device specific request part on the request byte.
        /// Same as an AND with 0x0F.
        /// </summary>
        public byte LogicalDeviceRequest { get { return (byte)(mPacket[7] & 0x0F); } }
        #endregion

        #endregion

        #region Dynamic / Internal Methods

        internal void SetMalformed()
        {
            mMalformed = true;
        }

        internal void SetID(byte id)
        {
            // The route flags are kept, the 6-bit ID is replaced, and the header CRC is recomputed
            // so that the packet still validates. The data CRC needs no change: it runs over the
            // header and its CRC, which leave a zero remainder, so it equals the data's own CRC.
            mPacket[6] &= 0xC0;
            mPacket[6] |= (byte)(id & 0x3F);
            mPacket[9] = Crc8.Get(mPacket, 0, 9);
        }

        #endregion

        #region Private Attributes

        private bool mMalformed = false;

        #endregion

        #region Static Members
        internal static byte[] sPacketHeader = new byte[] { 0x36, 0x84 };
        #endregion
    }
}
