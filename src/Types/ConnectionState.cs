namespace CutterProtocol2.Types
{
    /// <summary>
    /// Estados posibles de la comunicación.
    /// </summary>
    public enum ConnectionState
    {
        /// <summary>
        /// Order sets the numeric values; Connected is zero, which is also the default value of an
        /// uninitialised state.
        /// </summary>
        Connected,
        Connecting,
        Disconnected
    }
}
