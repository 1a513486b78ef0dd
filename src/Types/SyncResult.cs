namespace CutterProtocol2.Types
{
    /// <summary>
    /// Tipo del resultado de envio de un request síncrono.
    /// </summary>
    public enum SyncResult
    {
        /// <summary>
        /// Ok: solicitud enviada y respuesta obtenida exitosamente
        /// </summary>
        Ok,

        /// <summary>
        /// Error al enviar.
        /// la comunicación no se encuentra conectada.
        /// </summary>
        Disconnected,

        /// <summary>
        /// Error al enviar.
        /// no quedan slots disponibles
        /// </summary>
        SlotsFull,

        /// <summary>
        /// Error al enviar:
        /// El packete de la solicitud no pudo ser enviado
        /// </summary>
        SendingFailed,

        /// <summary>
        /// Error al recibir:
        /// Se envio la solicitud pero no se recibio respuesta a tiempo
        /// </summary>
        TimeOut
    }
}
