/*
 * Wraps one TCP connection and exchanges framed messages over it, either as fire-and-forget sends
 * or as requests that block until a matching reply arrives. Outgoing frames are built by
 * MessageBuilder and written with BeginSend. Incoming bytes flow from a single outstanding
 * BeginReceive into MessageReceiver, which calls MessageComplete for each finished frame.
 * MessageComplete answers pings, drops pongs, files replies in ResponceMessages for the waiting
 * Request call, and raises MessageReceived for everything else. A one-second timer pings a silent
 * peer, drops one that stays silent, and discards replies nobody collected.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace SimpleSocket
{
    public class SimpleSocketClient : IDisposable
    {
        /// <summary>
        /// Both values are milliseconds, compared against the time since any bytes last arrived.
        /// </summary>
        internal const int PingCheckTimeOut = 10000;
        internal const int PongResponceTimeOut = 5000;
        internal const int ResponceMessageLifeSpan = 10; //wait 10 seconds before we consider the request as failed.
        #region Events
        /// <summary>
        /// Raised on a thread-pool thread for each incoming frame that is not a ping, a pong or a
        /// reply to one of this client's own requests.
        /// </summary>
        public event MessageReceivedEventHandler MessageReceived;
        public event ConnectionStateEventHandler Connected;
        public event ConnectionStateEventHandler Disconnected;
        #endregion

        #region Variables
        private MessageReceiver MessageReceiver;
        bool _isConnected = false;        
        /// <summary>
        /// Reading this property can change state: when the socket has lost its connection, the
        /// getter runs the setter, which raises Disconnected. Send and request methods read it
        /// first, so they fail with an exception instead of writing to a dead socket.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // A remote close is seen by the receive loop (OnReceive), which marks the client
                // disconnected; a failed socket operation clears ClientSocket.Connected.
                bool connected = _isConnected && ClientSocket.Connected;

                //state changed?
                if (connected != _isConnected)
                {
                    IsConnected = connected;
                }

                return connected;
            }
            // Acts only on a real change, so setting the same value twice raises no second event
            // and starts no second receive.
            private set
            {
                if (_isConnected != value)
                {
                    _isConnected = value;

                    if (value)//CONNECTED
                    {
                        LastMessageReceived = DateTime.Now; //silence counts from the connection
                        // Queued to the thread pool so the handler does not run inside the
                        // setter's caller, which may be the receive callback or the timer.
                        if (Connected != null) ThreadPool.QueueUserWorkItem(o => { Connected(this, EventArgs.Empty); });
                        // The first receive of a connection is issued here; OnReceive issues each
                        // later one after its buffer has been parsed.
                        StartReceiving();
                    }
                    else //DISCONNECTED
                    {
                        // Drops any half-assembled frame, so a later connection is parsed from a
                        // fresh flags word.
                        MessageReceiver.Reset();
                        if (Disconnected != null) ThreadPool.QueueUserWorkItem(o => { Disconnected(this, EventArgs.Empty); });
                    }

                    
                }
            }
        }

        /// <summary>
        /// Replies keyed by reply id. MessageComplete adds them from the receive thread,
        /// BaseRequestData removes its own, and CheckTimer_Elapsed removes any older than
        /// ResponceMessageLifeSpan seconds, such as replies that arrive after their request timed
        /// out.
        /// </summary>
        ConcurrentDictionary<uint, Message> ResponceMessages = new ConcurrentDictionary<uint, Message>();
        private uint _lastResponceID = 2;
        private object _responceIDLock = new object();
        /// <summary>
        /// Ids run from 3 upward, because the counter starts at 2 and is incremented before use.
        /// After uint.MaxValue it goes back to 2, so the next id is 3 again. It never yields 0,
        /// which stays free to mean that no reply is wanted.
        /// </summary>
        private uint FreeResponceID
        {
            get
            {
                // Requests from several threads must not get the same id.
                lock (_responceIDLock)
                {
                    if (_lastResponceID == uint.MaxValue) _lastResponceID = 2;
                    _lastResponceID++;
                    return _lastResponceID;
                }
            }
        }
        private EndPoint _remoteEndPoint;
        public EndPoint RemoteEndPoint
        {
            get
            {
                // The last address seen is kept: once the connection is reset, the socket no
                // longer tells it and throws instead.
                try
                {
                    _remoteEndPoint = ClientSocket.RemoteEndPoint ?? _remoteEndPoint;
                }
                catch (SocketException)
                {
                }
                return _remoteEndPoint;
            }
        }
        #endregion

        #region Receiving
        private void StartReceiving()
        {
            // Always the whole 1024-byte buffer from offset 0. Only one receive is outstanding,
            // because the next one starts only after OnReceive has parsed this one.
            ClientSocket.BeginReceive(MessageReceiver.ReceiveBuffer, 0, MessageReceiver.ReceiveBuffer.Length, SocketFlags.None, OnReceive, ClientSocket);
        }
        private void OnReceive(IAsyncResult ar)
        {
            try
            {
                int received = ClientSocket.EndReceive(ar);
                if (received > 0)
                {
                    // Any received bytes, not only a pong, count as a sign of life for the ping
                    // check.
                    LastMessageReceived = DateTime.Now;
                }
                // Parsing runs before the next receive is issued, since both use the same buffer;
                // with 0 bytes nothing is parsed.
                MessageReceiver.DataReceived(received);
                // Zero bytes means the other side closed the connection.
                if (received == 0)
                    IsConnected = false;
            }
            catch (SocketException)
            {

            }
            catch (InvalidDataException)
            {
                Disconnect();
            }
            catch (ObjectDisposedException)
            {
                return; //Dispose closed the socket.
            }

            // After a SocketException the socket reports itself disconnected, so this read raises
            // Disconnected and the loop ends; after a close the value is already false.
            if (IsConnected)
                StartReceiving();
        }
        #endregion

        internal Socket ClientSocket { get; private set; }

        #region Creating/Connecting/Disconnecting
        public SimpleSocketClient()
        {
            // IPv4 only, because of InterNetwork.
            ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            MessageReceiver = new MessageReceiver(this);
            // One-shot timer (period Infinite) that CheckTimer_Elapsed re-arms at its end, so a
            // tick that runs long is not overlapped by the next.
            CheckTimer = new Timer(CheckTimer_Elapsed, null, 1000, Timeout.Infinite);
        }

        
        /// <summary>
        /// this() runs first, so MessageReceiver and the timer exist before setting IsConnected
        /// starts the receive loop.
        /// </summary>
        public SimpleSocketClient(Socket clientSocket):this()
        {
            // The socket made by this() is discarded and the given one is used instead.
            ClientSocket.Dispose();
            ClientSocket = clientSocket;

            if (clientSocket.Connected)
            {
                IsConnected = true;
            }
        }

        public void Connect(string host, int port)
        {
            if (IsConnected)
            {
                throw new Exception("The socket is already connected.");
            }
            // Each connect uses a new socket, since Disconnect passes reuseSocket false and that
            // socket cannot connect again.
            ClientSocket.Dispose();
            ClientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                // A failed connect is swallowed; IsConnected then stays false and no event is
                // raised, so the caller learns the outcome from that property.
                ClientSocket.Connect(host, port);
            }
            catch (SocketException)
            {

            }

            if (ClientSocket.Connected)
            {
                IsConnected = true;
            }
        }

        public void Disconnect()
        {
            // Shutdown sends the close to the other side; under Mono, Disconnect alone does not
            // while a receive is pending.
            ClientSocket.Shutdown(SocketShutdown.Both);
            ClientSocket.Disconnect(false);
            // Raises Disconnected; the pending receive then ends, and OnReceive does not start
            // another because IsConnected is false.
            IsConnected = false;
        }
        #endregion

        /// <summary>
        /// Answers a request from the peer: the frame carries the peer's reply id with the
        /// serialized object as its data. A peer running this class files it under that id in
        /// MessageComplete.
        /// </summary>
        internal void SendResponce(uint responceID, object obj)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.Message = SerilizeObj(obj);
            builder.ResponceID = responceID;
            BaseSendData(builder);
        }

        internal void SendResponce(uint responceID, byte[] data)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.Message = data;
            builder.ResponceID = responceID;
            BaseSendData(builder);
        }

        private void SendCallBack(IAsyncResult ar)
        {
            // A send that ends after the connection was closed or disposed fails here; the
            // receive loop reports the close.
            try
            {
                ClientSocket.EndSend(ar);
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        #region Serilization/Deserilization
        //Serialization and Deserialization
        private byte[] SerilizeObj(object obj)
        {
            // A null object gives a null data array, not a serialized null.
            if (obj == null) return null;
            BinaryFormatter ser = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();
            ser.Serialize(ms, obj);
            byte[] data = ms.ToArray();
            ms.Dispose();
            return data;
        }
        private object DeserializeObj(byte[] data, Type type)
        {
            BinaryFormatter ser = new BinaryFormatter();
            ser.Binder = new ExpectedTypeBinder(type);
            MemoryStream ms = new MemoryStream(data);
            object obj = ser.Deserialize(ms);
            ms.Dispose();
            return obj;
        }
        #endregion

        #region Send/Request
        //SEND
        //Generic requests
        public T Request<T>(int timeOut, int command)
        {
            // Every Request overload follows this pattern: set the command and/or text plus
            // optional data, mark the frame as wanting a reply, give it a fresh id, then block in
            // BaseRequestData for up to timeOut seconds; the generic ones decode the reply as T.
            MessageBuilder builder = new MessageBuilder();
            builder.Command = command;
            builder.RequestResponce = true;
            builder.ResponceID = FreeResponceID;
            
            return BaseRequestData<T>(builder, timeOut);
        }
        public T Request<T>(int timeOut, string commandText)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.CommandText = commandText;
            builder.RequestResponce = true;
            builder.ResponceID = FreeResponceID;

            return BaseRequestData<T>(builder, timeOut);
        }
        public T Request<T>(int timeOut, int command, byte[] data)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.Command = command;
            builder.RequestResponce = true;
            builder.Message = data;
            builder.ResponceID = FreeResponceID;

            return BaseRequestData<T>(builder, timeOut);
        }
        public T Request<T>(int timeOut, int command, object obj)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.Command = command;
            builder.RequestResponce = true;
            builder.Message = SerilizeObj(obj);
            builder.ResponceID = FreeResponceID;

            return BaseRequestData<T>(builder, timeOut);
        }
        public T Request<T>(int timeOut, string commandText, byte[] data)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.CommandText = commandText;
            builder.RequestResponce = true;
            builder.Message = data;
            builder.ResponceID = FreeResponceID;

            return BaseRequestData<T>(builder, timeOut);
        }
        public T Request<T>(int timeOut, string commandText, object obj)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.CommandText = commandText;
            builder.RequestResponce = true;
            builder.Message = SerilizeObj(obj);
            builder.ResponceID = FreeResponceID;

            return BaseRequestData<T>(builder, timeOut);
        }
        public T Request<T>(int timeOut, int command, string commandText)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.Command = command;
            builder.CommandText = commandText;
            builder.RequestResponce = true;
            builder.ResponceID = FreeResponceID;

            return BaseRequestData<T>(builder, timeOut);
        }
        public T Request<T>(int timeOut, int command, string commandText, byte[] data)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.Command = command;
            builder.CommandText = commandText;
            builder.RequestResponce = true;
            builder.Message = data;
            builder.ResponceID = FreeResponceID;

            return BaseRequestData<T>(builder, timeOut);
        }
        public T Request<T>(int timeOut, int command, string commandText, object obj)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.Command = command;
            builder.CommandText = commandText;
            builder.RequestResponce = true;
            builder.Message = SerilizeObj(obj);
            builder.ResponceID = FreeResponceID;

            return BaseRequestData<T>(builder, timeOut);
        }

        //Raw Bytes[] Requests
        public byte[] Request(int timeOut, int command)
        {
            // The raw overloads return the reply's data bytes as they are, or null when no reply
            // arrived in time.
            MessageBuilder builder = new MessageBuilder();
            builder.Command = command;
            builder.RequestResponce = true;
            builder.ResponceID = FreeResponceID;

            return BaseRequestData(builder, timeOut);
        }
        public byte[] Request(int timeOut, string commandText)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.CommandText = commandText;
            builder.RequestResponce = true;
            builder.ResponceID = FreeResponceID;
            return BaseRequestData(builder, timeOut);
        }
        public byte[] Request(int timeOut, int command, byte[] data)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.Command = command;
            builder.RequestResponce = true;
            builder.Message = data;
            builder.ResponceID = FreeResponceID;

            return BaseRequestData(builder, timeOut);
        }
        public byte[] Request(int timeOut, int command, object obj)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.Command = command;
            builder.RequestResponce = true;
            builder.Message = SerilizeObj(obj);
            builder.ResponceID = FreeResponceID;

            return BaseRequestData(builder, timeOut);
        }
        public byte[] Request(int timeOut, string commandText, byte[] data)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.CommandText = commandText;
            builder.RequestResponce = true;
            builder.Message = data;
            builder.ResponceID = FreeResponceID;

            return BaseRequestData(builder, timeOut);
        }
        public byte[] Request(int timeOut, string commandText, object obj)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.CommandText = commandText;
            builder.RequestResponce = true;
            builder.Message = SerilizeObj(obj);
            builder.ResponceID = FreeResponceID;

            return BaseRequestData(builder, timeOut);
        }
        public byte[] Request(int timeOut, int command, string commandText)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.Command = command;
            builder.CommandText = commandText;
            builder.RequestResponce = true;
            builder.ResponceID = FreeResponceID;

            return BaseRequestData(builder, timeOut);
        }
        public byte[] Request(int timeOut, int command, string commandText, byte[] data)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.Command = command;
            builder.CommandText = commandText;
            builder.RequestResponce = true;
            builder.Message = data;
            builder.ResponceID = FreeResponceID;

            return BaseRequestData(builder, timeOut);
        }
        public byte[] Request(int timeOut, int command, string commandText, object obj)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.Command = command;
            builder.CommandText = commandText;
            builder.RequestResponce = true;
            builder.Message = SerilizeObj(obj);
            builder.ResponceID = FreeResponceID;

            return BaseRequestData(builder, timeOut);
        }

        //Sends with no responce
        public void Send(int command)
        {
            // Send overloads queue a frame without a reply id and return at once; errors from the
            // asynchronous write are swallowed in SendCallBack.
            MessageBuilder builder = new MessageBuilder();
            builder.Command = command;

            BaseSendData(builder);
        }
        public void Send(string commandText)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.CommandText = commandText;

            BaseSendData(builder);
        }
        public void Send(int command, string commandText)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.Command = command;
            builder.CommandText = commandText;

            BaseSendData(builder);
        }
        public void Send(int command, byte[] data)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.Command = command;
            builder.Message = data;

            BaseSendData(builder);
        }
        public void Send(string commandText, byte[] data)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.CommandText = commandText;
            builder.Message = data;

            BaseSendData(builder);
        }
        public void Send(int command, string commandText, byte[] data)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.Command = command;
            builder.CommandText = commandText;
            builder.Message = data;

            BaseSendData(builder);
        }
        public void Send(int command, object obj)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.Command = command;
            builder.Message = SerilizeObj(obj);

            BaseSendData(builder);
        }
        public void Send(string commandText, object obj)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.CommandText = commandText;
            builder.Message = SerilizeObj(obj);

            BaseSendData(builder);
        }
        public void Send(int command, string commandText, object obj)
        {
            MessageBuilder builder = new MessageBuilder();
            builder.Command = command;
            builder.CommandText = commandText;
            builder.Message = SerilizeObj(obj);

            BaseSendData(builder);
        }
        //BASE SEND/REQUEST
        private void BaseSendData(MessageBuilder builder)
        {
            // Only the connection is checked here; the write completes later on another thread.
            if (!IsConnected) throw new Exception("Send Failed, Not connected to server.");
            byte[] buff = builder.GetMessage();
            ClientSocket.BeginSend(buff, 0, buff.Length, SocketFlags.None, SendCallBack, this);
        }
        private T BaseRequestData<T>(MessageBuilder builder, int timeOut)
        {
            byte[] ret = BaseRequestData(builder, timeOut);
            // A null result, as after a timeout, gives default(T), for example 0 for int, rather
            // than an exception.
            if (ret == null) return default(T);
            return (T)DeserializeObj(ret, typeof(T));
        }
        /// <summary>
        /// timeOut is in seconds. With timeOut 5, up to 5000 ms go to waiting for the send to
        /// finish, counted on the same stopwatch. The loop then polls until 5 seconds have passed
        /// in all, leaving early once the reply id appears in ResponceMessages or the socket
        /// reports itself disconnected.
        /// </summary>
        private byte[] BaseRequestData(MessageBuilder builder, int timeOut)
        {
            if(!IsConnected) throw new Exception("Request Failed, Not connected to server.");

            byte[] sendBuff = builder.GetMessage();

            IAsyncResult ar = ClientSocket.BeginSend(sendBuff, 0, sendBuff.Length, SocketFlags.None, SendCallBack, this);
            Stopwatch sw = Stopwatch.StartNew();
            ar.AsyncWaitHandle.WaitOne(timeOut * 1000);

            //sit here until the responce arives...
            while (sw.Elapsed.TotalSeconds < timeOut)
            {
                // Sleep(0) only yields the rest of the time slice, so this wait keeps the thread
                // busy polling while the receive thread adds the reply.
                Thread.Sleep(0);
                if (ResponceMessages.ContainsKey(builder.ResponceID))
                {
                    break; //exit loop!
                }
                if (!ClientSocket.Connected)
                {
                    break; //exit loop!
                }
            }
            sw.Stop();

            if (ResponceMessages.ContainsKey(builder.ResponceID))
            {
                Message ret = null;
                // Removing the reply here keeps the timer from expiring it; a reply that arrives
                // after this point stays until it expires.
                ResponceMessages.TryRemove(builder.ResponceID, out ret);
                return ret.ReceivedData;
            }
            else
            {
                return null;
            }
        }
        #endregion

        #region Ping Checking
        private Timer CheckTimer;
        private DateTime LastMessageReceived = new DateTime();

        internal void SendPingRequest()
        {
            // A ping frame is just the four-byte flags word, since Ping selects no other part, so
            // the peer's receiver completes it after those four bytes.
            byte[] data = BitConverter.GetBytes((Int32)MessageFlags.Ping);
            ClientSocket.BeginSend(data, 0, data.Length, SocketFlags.None, SendCallBack, this);
        }
        internal void SendPongResponce()
        {
            byte[] data = BitConverter.GetBytes((Int32)MessageFlags.Pong);
            ClientSocket.BeginSend(data, 0, data.Length, SocketFlags.None, SendCallBack, this);
        }
        private void CheckTimer_Elapsed(object state)
        {
            if (IsConnected)
            {
                // Both time-outs are in milliseconds: a ping goes out after PingCheckTimeOut of
                // silence, and the connection is dropped when no Pong follows within
                // PongResponceTimeOut.
                int timePassed = (int)DateTime.Now.Subtract(LastMessageReceived).TotalMilliseconds;
                // Worked case: bytes last arrived at t = 0. Ticks about a second apart send a ping
                // on each tick from 10000 ms on, and the first tick at or after 15000 ms
                // disconnects. Any bytes in between, such as a pong, reset LastMessageReceived and
                // restart the count.
                if (timePassed >= PingCheckTimeOut + PongResponceTimeOut)
                {
                    if (IsConnected)
                    {
                        // reuseSocket is true here. IsConnected is set false at once so
                        // Disconnected fires now, and OnDisconnect setting it again changes
                        // nothing.
                        ClientSocket.BeginDisconnect(true, OnDisconnect, null);
                        IsConnected = false;
                    }
                }
                else if (timePassed >= PingCheckTimeOut)
                {
                    SendPingRequest();
                }
            }

            // A request can take its reply while this runs; enumerating the dictionary itself
            // is safe against that, unlike indexing into its keys.
            foreach (var reply in ResponceMessages)
            {
                // Age is measured from when the reply finished arriving.
                var timePassed = DateTime.Now.Subtract(reply.Value.ReceiveComplete);
                if (timePassed.TotalSeconds > ResponceMessageLifeSpan)
                {
                    //remove after x seconds...
                    Message outMsg = null;
                    ResponceMessages.TryRemove(reply.Key, out outMsg);
                }
            }


            // Re-arms the one-shot timer for a tick one second after this one ends.
            CheckTimer.Change(1000, Timeout.Infinite);
        }
        private void OnDisconnect(IAsyncResult result)
        {
            ClientSocket.EndDisconnect(result);
            IsConnected = false;
        }
        #endregion

        #region Callbacks from MessageReceiver
        internal void MessageComplete(MessageFlags flags, Message message)
        {

            // The order of tests matters: Ping and Pong are checked first. Next, a frame with a
            // reply id that did not itself ask for a reply is filed as an answer to one of this
            // client's requests, and GetOrAdd keeps the first reply if an id repeats. Everything
            // else, incoming requests included, goes to MessageReceived.
            if (Helpers.HasFlag(flags, MessageFlags.Ping))
            {
                SendPongResponce();
            }
            else if (Helpers.HasFlag(flags, MessageFlags.Pong))
            {
                // Nothing to do: the pong's bytes already refreshed LastMessageReceived in
                // OnReceive.
                return;
            }
            else if (message.ResponceID > 0 && !message.ResponceRequested)
            {
                //is a responce to a client request!
                ResponceMessages.GetOrAdd(message.ResponceID, message);
            }
            else //is a new message
            {
                // With no subscriber the message is dropped, including a request that waits for a
                // reply.
                if (MessageReceived != null)
                {
                    var args = new ReceivedMessageEventArgs(this, message);
                    // This code runs inside the receive callback before the next receive is
                    // issued. Run inline, a handler that calls Request would wait for a reply that
                    // could never be read.
                    ThreadPool.QueueUserWorkItem(o =>
                    {
                        MessageReceived(this, args);
                    });

                }
            }
        }
        #endregion

        public void Dispose()
        {
            MessageReceiver.Dispose();
            ClientSocket.Dispose();
            CheckTimer.Dispose();
            MessageReceived = null;
            MessageReceiver = null;
            Connected = null;
            Disconnected = null;
        }
    }
}
