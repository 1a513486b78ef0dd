namespace CutterProtocol2.Types
{
    /// <summary>
    /// Representa los posibles bits de paro de la comunicación por puerto serial.
    /// </summary>
    public enum SStopBits
    {
        // No stop bits are used.
        Zero = 0,
        // One stop bit is used.
        One = 1,
        // 1.5 stop bits are used.
        OnePointFive = 2,
        // Two stop bits are used.
        Two = 3,
    }
}
