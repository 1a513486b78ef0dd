using System.Net.Sockets;

namespace CutterProtocol2.Communication {
    public class Comm_TCPAccepted : Comm_TCP {
        /// <summary>
        /// Takes an already connected client from a listener; reading starts when the listener
        /// calls BeginRead.
        /// </summary>
        internal Comm_TCPAccepted(TcpClient client): base(client) {
        }

        public override string ToString() {
            return base.ToString();
        }
    }
}
