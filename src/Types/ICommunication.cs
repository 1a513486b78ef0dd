using System;

namespace CutterProtocol2.Types
{
    /// <summary>
    /// Handler signature for notification events that carry only the communication object raising
    /// them.
    /// </summary>
    public delegate void NotifyDelegate(ICommunication comm);
    /// <summary>
    /// Carries one integer alongside the communication; used by DataRead, whose integer meaning is
    /// set by the implementation.
    /// </summary>
    public delegate void IntDelegate(ICommunication comm, int parameter);
    /// <summary>
    /// Reports an exception raised inside the communication without throwing it to the caller.
    /// </summary>
    public delegate void ExceptionDelegate(ICommunication comm, Exception e);
    /// <summary>
    /// Reports a packet that failed parsing, with the device address and id byte available at the
    /// time of failure.
    /// </summary>
    public delegate void InputErrorDelegate(ICommunication comm, PacketParsingError error, ushort device, byte id);

    /// <summary>
    /// Interfaz a la capa de comunicaciones
    /// </summary>
    public interface ICommunication
    {
        /// <summary>
        /// Nombre del objeto de comunicaciones.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// True si la comunicacion ha sido suspendida externamente
        /// (util para pausar recepción en tareas de bajo impacto)
        /// </summary>
        bool IsSuspended { get; } 

        /// <summary>
        /// Informa si la comunicacion se encuentra conectada
        /// </summary>
        bool IsConnected { get; }

        /// <summary>
        /// Indica si hay paquetes disponibles en el input buffer.
        /// </summary>
        bool PacketAvailable { get; }

        /// <summary>
        /// Indica si el kernel de la comunicación está en ejecución.
        /// (true = activo, false = inactivo)
        /// </summary>
        bool IsAlive { get; }

        /// <summary>
        /// Obtiene el estado actual de la comunicacion.
        /// </summary>
        ConnectionState State { get; }

        /// <summary>
        /// Keep alive period in ms, zero means disabled (default)
        /// </summary>
        int KeepAlive { get; set; }
        
        /// <summary>
        /// Start, Stop and Restart return false when the requested transition could not be made;
        /// callers should check the result rather than assume the new state.
        /// </summary>
        bool Start();
        bool Stop();
        bool Restart();

        /// <summary>
        /// Espera hasta que la comunicacion se establezca o nuestre el tiempo maximo.
        /// </summary>
        /// <param name="maxTime">tiempo máximo a esperar por una conexión.</param>
        /// <returns>retorna true si la comunicación se estableció.</returns>
        bool WaitForConnection(TimeSpan maxTime);

        /// <summary>
        /// Envía un packete por la comunicación.
        /// </summary>
        /// <param name="packet">Packete a enviar</param>
        /// <returns>True si se envió bien</returns>
        bool PushPacket(Packet packet);

        /// <summary>
        /// Obtiene un packete recibido desde la comunicación.
        /// (obtenido de la cola de entrada y lo remueve de la cola)
        /// </summary>
        /// <returns>Packete en orden cronológico descendente o null (no quedan mas packetes)</returns>
        Packet PopPacket();

        /// <summary>
        /// Peeks at the next Packet in the queue, i.e.: the oldest received Packet.
        /// </summary>
        /// <returns>The received Packet, or null</returns>
        Packet PeekPacket();

        /// <summary>
        /// Obtiene una interfaz de canal, el canal representa la comunicacion
        /// y sus dispositivos asociados, es un helper que permite trabajar
        /// con la comunicación de manera mas directa.
        /// </summary>
        /// <returns>canal de la comunicación</returns>
        IChannel GetChannel();

        //Events
        event NotifyDelegate Disconnected;
        /// <summary>
        /// Connecting, Connected and Disconnected follow the ConnectionState values, so handlers
        /// can track state without polling State.
        /// </summary>
        event NotifyDelegate Connected;
        event NotifyDelegate Connecting;
        /// <summary>
        /// PacketReceived fires once per packet queued for PopPacket; a handler that does not pop
        /// lets the input queue grow.
        /// </summary>
        event NotifyDelegate PacketReceived;
        event NotifyDelegate PacketSent;
        event ExceptionDelegate Error;
        /// <summary>
        /// InputError is raised for each PacketParsingError other than Ok, so the same corrupt
        /// stream can raise it repeatedly.
        /// </summary>
        event InputErrorDelegate InputError;
        event IntDelegate DataRead;
    }

    /// <summary>
    /// Delegate to hook for unhandled packets
    /// (transmited to channel with unknown recipient)
    /// </summary>
    /// <param name="comm">communication that received the packet</param>
    /// <param name="packet">packet to handle</param>
    public delegate void MalformedPacketDelegate(ICommunication comm, Packet packet);

    /// <summary>
    /// Callback hooked into the communication loop; Update is called from that loop, so a slow
    /// implementation delays packet handling.
    /// </summary>
    public interface ICommUpdateCallback
    {
        /// <summary>
        /// Periodic hook; keep it short and non-blocking.
        /// </summary>
        void Update();

        /// <summary>
        /// Called when the communication requires handle a corrupted or malformed packet.
        /// (used to send a standard response)
        /// </summary>
        /// <param name="p">malformed packet</param>
        void HandleMalformedPacket(Packet p);
    }
}
