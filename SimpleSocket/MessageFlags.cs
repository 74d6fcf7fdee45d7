using System;

namespace SimpleSocket
{
    /// <summary>
    /// Each value is a distinct power of two, so flags combine bitwise.
    /// </summary>
    [Flags]
    enum MessageFlags
    {
        ResponceRequest = 1,
        Responce = 2,
        CommandText = 4,
        Command = 8,
        DataPackage = 16,
        Ping = 32, //flagged if the server sends a ping request.
        Pong = 64 //client replies with a Pong. If no Pong is received the user is disconnected.
    }
}
