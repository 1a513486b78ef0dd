namespace CutterProtocol2.Types
{
    /// <summary>
    /// Representa los posibles valores de paridad de la comunicación por puerto serial.
    /// </summary>
    public enum SParity
    {
        // Sets the even parity check to occur.
        Even = 0,
        // Sets the mark parity check to occur.
        Mark = 1,
        // Sets the odd parity check to occur.
        Odd = 2,
        // Sets the space parity check to occur.
        Space = 3,
        // No parity check occurs.
        None = 4
    }
}
