namespace CutterProtocol2.Types
{
    /// <summary>
    /// Respuesta al procesar un request recibido desde la red.
    /// </summary>
    public enum ResponseType
    {
        /// <summary>
        /// La respuesta no va a llegar al pc (la respond dentro del canal).
        /// </summary>
        DontResponse,

        /// <summary>
        /// Respuesta normal.
        /// </summary>
        Response,

        /// <summary>
        /// El device target no pertenece a este canal.
        /// </summary>
        Unhandled,

        /// <summary>
        /// No se obtuvo una respuesta del device target.
        /// </summary>
        TimeOut,

        /// <summary>
        /// El comando era correcto, pero la data estaba corrupta.
        /// (ni el device ni el canal conocen los detalles intrínsecos de la operación)
        /// </summary>
        DataError
    }
}
