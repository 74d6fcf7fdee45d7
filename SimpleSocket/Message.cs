/*
 * Holds one received message: when its receipt began and finished, whether a response was
 * requested and its ID, a numeric command, command text and the raw payload.
 */
using System;

namespace SimpleSocket
{
    internal class Message
    {
        public DateTime ReceiveStart { get; set; }

        public DateTime ReceiveComplete { get; set; }

        public bool ResponceRequested { get; set; } = false;

        public uint ResponceID { get; set; } = 0;

        public int Command { get; set; } = 0;

        public string CommandText { get; set; } = "";

        public byte[] ReceivedData { get; set; } = new byte[] { };
    }
}
