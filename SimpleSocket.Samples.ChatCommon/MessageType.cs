/*
 * Numeric message kinds; values start at 1, so a default zero matches none.
 */
namespace SimpleSocket.Samples.ChatCommon
{
    public enum MessageType
    {
        RequestUserName = 1,
        ChatMessage = 2,
        ListUsers = 3,
        UserJoined = 4,
        UserLeft = 5,
    }
}
