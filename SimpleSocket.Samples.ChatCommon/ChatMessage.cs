/*
 * Serializable chat payload carrying the sender's name, the message text and its date.
 */
using System;

namespace SimpleSocket.Samples.ChatCommon
{
    [Serializable]
    public class ChatMessage
    {
        public DateTime MessageDate { get; set; }
        public string FromUser { get; set; }
        public string Message { get; set; }
    }
}
