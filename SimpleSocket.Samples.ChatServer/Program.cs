using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace SimpleSocket.Samples.ChatServer
{
    internal class Program
    {
        public static List<ChatClient> ConnectedClients = new List<ChatClient>();

        #region Server Event
        static void server_ClientConnected(object server, ClientConnectedEventArgs args)
        {
            // The constructor asks for the name and sends join notices before this Add, so the
            // list never holds a client still waiting for its name reply. A connection that gave
            // no name is already disconnected and is not listed.
            var client = new ChatClient(args.Client, ConnectedClients);
            if (client.UserName == null)
                return;
            ConnectedClients.Add(client);
            // This handler is attached after ChatClient's own, so leave notices go out while the
            // leaving client is still listed.
            client.Client.Disconnected += Client_Disconnected;
            Console.WriteLine("Client Connected: {0}", args.Client.RemoteEndPoint);
        }

        static void Client_Disconnected(object sender, EventArgs Args)
        {
            var sock = (SimpleSocketClient)sender;
            Console.WriteLine("Client Disconnected: {0}", sock.RemoteEndPoint);
            // Matched by reference. Single throws unless exactly one entry wraps this socket.
            var client = ConnectedClients.Where(c => c.Client == sock).Single();
            ConnectedClients.Remove(client);
            client.Dispose();
            GC.Collect();
        }
        #endregion

        #region Main
        static void Main(string[] args)
        {
            SimpleSocketServer server = new SimpleSocketServer(5898);
            server.ClientConnected += server_ClientConnected;
            server.Listen();
            Console.WriteLine("Server Started. Listing on Port: " + server.Port);
            Console.WriteLine("Press Enter to exit the server.");
            Console.ReadLine();
        }
        #endregion
    }
}
