/*
 * Wraps one server-side socket connection as a chat session that asks for a user name, then relays
 * chat messages and join and leave notices to every session in a shared list. The constructor
 * hooks the socket's events, waits for the name and announces it. Incoming chat messages are
 * stamped and sent to each listed session, so the sender gets its own copy once it is listed. The
 * list belongs to the caller and is only read here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using SimpleSocket.Samples.ChatCommon;

namespace SimpleSocket.Samples.ChatServer
{
    public class ChatClient : IDisposable
    {
        /// <summary>
        /// Shared with every other session and read for broadcasts and the user listing; nothing
        /// here adds or removes entries.
        /// </summary>
        private IList<ChatClient> clientList;

        public ChatClient(SimpleSocketClient client, IList<ChatClient> clientList)
        {
            this.clientList = clientList;
            Client = client;
            Client.Disconnected += Client_Disconnected;
            Client.MessageReceived += Client_MessageReceived;

            // Blocks until this connection answers with its user name. A null answer, or a
            // connection already gone, disconnects it, and it is neither announced nor listed.
            try
            {
                UserName = Client.Request<string>(5, (int)MessageType.RequestUserName);
                if (UserName == null)
                    client.Disconnect();
            }
            catch (Exception)
            {
            }
            if (UserName == null)
                return;

            // The caller lists the new session only after this constructor returns, so it is not
            // told about its own arrival.
            foreach (var c in clientList)
                c.UserJoined(UserName);
        }

        /// <summary>
        /// Client Message Receive Event.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="Args">Event arguments.</param>
        private void Client_MessageReceived(object sender, ReceivedMessageEventArgs Args)
        {
            switch ((MessageType)Args.Command)
            {
                case MessageType.ChatMessage:
                    var chatMessage = Args.DataAs<ChatMessage>();
                    // Any name or date the sender put in the message is replaced with the server's
                    // own values.
                    chatMessage.FromUser = UserName;
                    chatMessage.MessageDate = DateTime.Now;

                    foreach (var client in clientList)
                        client.SendChatMessage(chatMessage);
                    break;

                case MessageType.ListUsers:
                    // The reply is sorted by name, so sessions named "bob" and "al" come back as
                    // ["al", "bob"].
                    Args.SendResponce(
                        clientList.Select(u => u.UserName)
                            .OrderBy(u => u)
                            .ToArray());
                    break;
            }
        }

        #region Send

        public void UserLeft(string userName)
        {
            // Sessions whose socket has already closed are skipped.
            if (Client.IsConnected)
                Client.Send((int)MessageType.UserLeft, userName);
        }

        public void UserJoined(string userName)
        {
            if (Client.IsConnected)
                Client.Send((int)MessageType.UserJoined, userName);
        }

        public void SendChatMessage(ChatMessage msg)
        {
            if (Client.IsConnected)
                Client.Send((int)MessageType.ChatMessage, msg);
        }

        #endregion

        #region Disconnect

        private void Client_Disconnected(object sender, EventArgs Args)
        {
            // A connection that never gave a name was never announced, so no leave notice is sent
            // for it.
            if (UserName == null)
                return;

            foreach (var client in clientList)
                client.UserLeft(UserName);
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            Client.Dispose();
            // Unsubscribing keeps the socket from calling back into this disposed session.
            Client.Disconnected -= Client_Disconnected;
            Client.MessageReceived -= Client_MessageReceived;
        }

        #endregion

        #region Properties

        public SimpleSocketClient Client { get; set; }

        public string UserName { get; set; }

        #endregion
    }
}
