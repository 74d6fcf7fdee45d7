/*
 * Runs a console chat client. It connects to a server on port 5898 and answers the server's name
 * request with the first command-line argument. It prints incoming chat, join and leave messages,
 * and sends each typed line as a chat message until input ends; typing /users asks the server for
 * the current names.
 */
using System;
using SimpleSocket.Samples.ChatCommon;

namespace SimpleSocket.Samples.ChatClient
{
    internal class Program
    {
        static string UserName;

        #region Client Event
        /// <summary>
        /// Commands other than the four handled types match no case and are ignored.
        /// </summary>
        static void client_MessageReceived(object sender, ReceivedMessageEventArgs args)
        {
            switch ((MessageType)args.Command)
            {
                case MessageType.RequestUserName:
                    // The name comes from args[0], which is set before Connect, so it is ready
                    // whenever the request arrives.
                    args.SendResponce(UserName);
                    break;

                case MessageType.ChatMessage:
                    var chatMessage = args.DataAs<ChatMessage>();
                    Console.WriteLine("[{0:T}] {1}: {2}", chatMessage.MessageDate, chatMessage.FromUser, chatMessage.Message);
                    break;

                case MessageType.UserJoined:
                    Console.WriteLine("{0} joined.", args.CommandText);
                    break;

                case MessageType.UserLeft:
                    Console.WriteLine("{0} left.", args.CommandText);
                    break;
            }
        }
        #endregion

        #region Main
        static int Main(string[] args)
        {
            // With no arguments this throws before any connection is made.
            UserName = args[0];
            SimpleSocketClient client = new SimpleSocketClient();
            // Attached before Connect: the server asks for the name as soon as it accepts.
            client.MessageReceived += client_MessageReceived;
            // An optional second argument names the server host; otherwise it is localhost.
            client.Connect(args.Length > 1 ? args[1] : "localhost", 5898);
            if (!client.IsConnected)
            {
                Console.WriteLine("Could not connect to the server.");
                return 1;
            }

            string line;
            // A null line means input has ended, after which the client disconnects and exits with
            // 0.
            while ((line = Console.ReadLine()) != null)
            {
                // The request waits with a timeout of 10, and a null answer prints an empty list.
                // Any other line is sent with only Message set.
                if (line == "/users")
                    Console.WriteLine("Users: " + string.Join(", ", client.Request<string[]>(10, (int)MessageType.ListUsers) ?? new string[0]));
                else
                    client.Send((int)MessageType.ChatMessage, new ChatMessage { Message = line });
            }
            client.Disconnect();
            return 0;
        }
        #endregion
    }
}
