using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SimpleSocket
{
    public class SimpleSocketServer
    {
        
        public event ClientConnectedEventHandler ClientConnected;

        public bool IsListening {get;private set;}

        public int Port { get; private set; }

        private Socket ListenSocket{get;set;}

        public SimpleSocketServer(int port) 
        {
            Port = port;
        }

        public void Listen()
        {
            // Calling Listen twice is ignored. Otherwise BindSocket would create a second socket
            // on the same port and the bind would fail.
            if (IsListening) return;
            IsListening = true;
            BindSocket();
            ListenSocket.Listen(5);

            ListenSocket.BeginAccept(new AsyncCallback(AcceptCallback), ListenSocket);
        }

        public void Close()
        {
            if (!IsListening) return;
            IsListening = false;
            ListenSocket.Close();
        }

        private void BindSocket()
        {
            ListenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IPEndPoint localEP = new IPEndPoint(IPAddress.Any, Port);
            ListenSocket.Bind(localEP);
        }
        private void AcceptCallback(IAsyncResult ar)
        {
            // Close sets IsListening false before closing the socket, so a callback that fires
            // after Close returns here and never calls EndAccept. A Close on another thread
            // after this check makes EndAccept or BeginAccept throw, and the callback ends there.
            if (!IsListening) return;

            Socket listener = (Socket)ar.AsyncState;
            // End the operation.
            Socket connectSocket;
            try
            {
                connectSocket = listener.EndAccept(ar);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            SimpleSocketClient clientHandler = new SimpleSocketClient(connectSocket);

            if (ClientConnected != null)
            {
                var e = new ClientConnectedEventArgs(this, clientHandler);
                // The handlers run asynchronously on the thread pool, so a slow handler does not
                // hold up the next accept.
                ThreadPool.QueueUserWorkItem(o => { ClientConnected(this, e); });
            }
            // Each accepted connection queues the next accept. Without this line only one client
            // would ever be accepted.
            try
            {
                ListenSocket.BeginAccept(new AsyncCallback(AcceptCallback), listener);
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    public class ClientConnectedEventArgs : EventArgs
    {
        public DateTime ConnectedDate {get;private set;}

        public SimpleSocketServer Server {get;private set;}

        public SimpleSocketClient Client {get;private set;}

        public ClientConnectedEventArgs(SimpleSocketServer server, SimpleSocketClient client)
        {
            // This is the local time at which the event arguments were built, not the time the
            // socket was accepted.
            ConnectedDate = DateTime.Now;
            Client = client;
            Server = server;
        }
    }
}
