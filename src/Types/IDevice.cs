using System.Collections.Generic;

namespace CutterProtocol2.Types
{
    /// <summary>
    /// Interface to devices that want to hook a protocol channel 
    /// </summary>
    public interface IDevice
    {
        /// <summary>
        /// Name of the device
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Protocol ID (uniquely identifies the device in the network)
        /// </summary>
        ushort ID { get; }

        /// <summary>
        /// Process a new request from the network channel.
        /// </summary>
        /// <param name="req">packet to process</param>
        /// <param name="resps">packet list with the responses (if any) and target addresses</param>
        /// <returns>
        /// - Response if resps contains the response packet to send<br/>
        /// - DontRespond if it wont respond<br/>
        /// - Unhandled if it doesn't own the target id<br/>
        /// - TimeOut if the target device didn't respond<br/>
        /// - DataError if the data is corrupted<br/>
        ///</returns>
        ResponseType ProcessRequest(Packet req, List<Packet> resps);

        /// <summary>
        /// Process a response from the network
        /// </summary>
        /// <param name="resp">response packet</param>
        /// <param name="req">original request packet</param>
        void ProcessResponse(Packet resp, Packet req);
    }
}
