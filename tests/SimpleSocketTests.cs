/*
 * Tests the SimpleSocket library itself against a server on port 15898, which the static
 * constructor starts once and shares across tests. Each connection the shared server accepts is
 * queued in Accepted, so Connect can pair a new client with the server's own SimpleSocketClient
 * for that connection. Received and Next turn MessageReceived events into a queue that tests take
 * from within the 20-second Wait, so a missing message fails the test instead of hanging it. Tests
 * that need their own server listen on Port + 1 and Port + 2.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SimpleSocket.Samples.ChatCommon;
using Xunit;

namespace SimpleSocket.Tests
{
    public class SimpleSocketTests
    {
        const int Port = 15898;
        /// <summary>
        /// Also used by ChatServerTests as the limit on every wait for a message or log line.
        /// </summary>
        internal static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
        static readonly SimpleSocketServer Server = new SimpleSocketServer(Port);
        /// <summary>
        /// Connect takes the next item here as its own connection, which holds only while one
        /// connection to the shared server is made at a time.
        /// </summary>
        static readonly BlockingCollection<SimpleSocketClient> Accepted = new BlockingCollection<SimpleSocketClient>();

        static SimpleSocketTests()
        {
            Server.ClientConnected += (sender, args) => Accepted.Add(args.Client);
            Server.Listen();
        }

        /// <summary>
        /// Connects a client to the shared server and hands back the server's side of the connection.
        /// </summary>
        static SimpleSocketClient Connect(out SimpleSocketClient serverSide)
        {
            var client = new SimpleSocketClient();
            client.Connect("127.0.0.1", Port);
            Assert.True(Accepted.TryTake(out serverSide, Wait));
            return client;
        }

        /// <summary>
        /// Subscribes at call time, so only messages arriving after this call are queued.
        /// </summary>
        static BlockingCollection<ReceivedMessageEventArgs> Received(SimpleSocketClient client)
        {
            var received = new BlockingCollection<ReceivedMessageEventArgs>();
            client.MessageReceived += (sender, args) => received.Add(args);
            return received;
        }

        internal static ReceivedMessageEventArgs Next(BlockingCollection<ReceivedMessageEventArgs> received)
        {
            ReceivedMessageEventArgs message;
            Assert.True(received.TryTake(out message, Wait));
            return message;
        }

        [Fact]
        public void ListenAcceptsConnectionsUntilClosed()
        {
            var server = new SimpleSocketServer(Port + 1);
            var accepted = new BlockingCollection<SimpleSocketClient>();
            server.ClientConnected += (sender, args) => accepted.Add(args.Client);
            server.Listen();

            var client = new SimpleSocketClient();
            var connected = new ManualResetEventSlim();
            client.Connected += (sender, args) => connected.Set();
            client.Connect("127.0.0.1", Port + 1);
            Assert.True(client.IsConnected);
            Assert.True(connected.Wait(Wait));
            SimpleSocketClient serverSide;
            Assert.True(accepted.TryTake(out serverSide, Wait));
            Assert.True(serverSide.IsConnected);

            // After Close, a new Connect must fail without throwing, leaving IsConnected false.
            server.Close();
            var late = new SimpleSocketClient();
            late.Connect("127.0.0.1", Port + 1);
            Assert.False(late.IsConnected);
        }

        [Fact]
        public void EveryClientConnectedHandlerRunsForEveryConnection()
        {
            var server = new SimpleSocketServer(Port + 2);
            // Each counter needs both connections, so each handler must run once per client.
            var first = new CountdownEvent(2);
            var second = new CountdownEvent(2);
            server.ClientConnected += (sender, args) => first.Signal();
            server.ClientConnected += (sender, args) => second.Signal();
            server.Listen();

            new SimpleSocketClient().Connect("127.0.0.1", Port + 2);
            new SimpleSocketClient().Connect("127.0.0.1", Port + 2);
            Assert.True(first.Wait(Wait));
            Assert.True(second.Wait(Wait));
            server.Close();
        }

        [Fact]
        public void SendDeliversCommandTextAndData()
        {
            SimpleSocketClient serverSide;
            var client = Connect(out serverSide);
            var received = Received(serverSide);

            // Command, text and bytes travel together. The following sends cover UTF-8 text, a
            // serialized object and a 100000-byte payload.
            client.Send(7, "text", new byte[] { 1, 2, 3 });
            var message = Next(received);
            Assert.Equal(7, message.Command);
            Assert.Equal("text", message.CommandText);
            Assert.Equal(new byte[] { 1, 2, 3 }, message.Data);

            client.Send("hé", Encoding.UTF8.GetBytes("grüße"));
            message = Next(received);
            Assert.Equal("hé", message.CommandText);
            Assert.Equal("grüße", message.DataAsUTF8());

            client.Send(8, new ChatMessage { FromUser = "alice", Message = "hi" });
            var chat = Next(received).DataAs<ChatMessage>();
            Assert.Equal("alice", chat.FromUser);
            Assert.Equal("hi", chat.Message);
            // DataAs<ChatMessage> must refuse data that holds a Version, throwing
            // SerializationException.
            client.Send(8, new Version(1, 2));
            Assert.Throws<SerializationException>(() => Next(received).DataAs<ChatMessage>());

            // The byte cast wraps i * 7; for example, i = 40 gives 280, which is stored as 24.
            var large = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray();
            client.Send(9, large);
            Assert.Equal(large, Next(received).Data);
        }

        [Fact]
        public void ManyMessagesSentBothWaysAtOnceAllArriveWhole()
        {
            const int count = 3000;
            SimpleSocketClient serverSide;
            var client = Connect(out serverSide);
            var serverGot = new ConcurrentDictionary<int, string>();
            var echoes = new CountdownEvent(count);
            // The server's side answers each message with a Send of its own while the client is
            // still sending.
            serverSide.MessageReceived += (sender, args) =>
            {
                // Keyed by command: a lost message lowers the count below 3000, and a mixed-up one
                // fails the text check.
                serverGot[args.Command] = args.CommandText;
                serverSide.Send(args.Command);
            };
            client.MessageReceived += (sender, args) => echoes.Signal();

            for (int i = 0; i < count; i++)
            {
                client.Send(i, "message " + i);
                // Pauses 1 ms after every tenth send (i = 9, 19, 29, and so on), so echoes
                // interleave with sending.
                if (i % 10 == 9)
                    Thread.Sleep(1);
            }
            Assert.True(echoes.Wait(Wait));
            Assert.Equal(count, serverGot.Count);
            Assert.All(serverGot, pair => Assert.Equal("message " + pair.Key, pair.Value));
            Assert.True(client.IsConnected);
            Assert.True(serverSide.IsConnected);
        }

        [Fact]
        public async Task RequestsReturnTheirAnswer()
        {
            SimpleSocketClient serverSide;
            var client = Connect(out serverSide);
            var received = Received(serverSide);

            // Request blocks until it is answered, so it runs on another task while this thread
            // acts as the server.
            var asked = Task.Run(() => client.Request<string>(20, 1, "name?"));
            var request = Next(received);
            Assert.Equal("name?", request.CommandText);
            request.SendResponce("alice");
            // A request takes only one response, so the second must throw.
            Assert.Throws<Exception>(() => request.SendResponce("bob"));
            Assert.Equal("alice", await asked);

            var wrong = Task.Run(() => client.Request<string>(20, 1));
            Next(received).SendResponce(new Version(1, 2));
            await Assert.ThrowsAsync<SerializationException>(() => wrong);

            // Request without a type argument returns the raw response bytes.
            var raw = Task.Run(() => client.Request(20, 2));
            Next(received).SendResponce(new byte[] { 4, 5 });
            Assert.Equal(new byte[] { 4, 5 }, await raw);

            client.Send(3);
            var plain = Next(received);
            // A plain Send asked for nothing, so responding to it throws.
            Assert.Throws<Exception>(() => plain.SendResponce("unasked"));
        }

        [Fact]
        public void UnansweredRequestReturnsNothingAfterItsTimeout()
        {
            SimpleSocketClient serverSide;
            var client = Connect(out serverSide);

            // With no answer, both forms of Request return null once their timeout of 1 passes.
            Assert.Null(client.Request<string>(1, 1));
            Assert.Null(client.Request(1, 1));
        }

        [Fact]
        public void DisconnectIsSeenOnTheOtherSide()
        {
            SimpleSocketClient serverSide;
            var client = Connect(out serverSide);
            var disconnected = new ManualResetEventSlim();
            serverSide.Disconnected += (sender, args) => disconnected.Set();

            client.Disconnect();
            Assert.True(disconnected.Wait(Wait));
            Assert.False(client.IsConnected);
            Assert.Throws<Exception>(() => client.Send(1));
        }

        [Fact]
        public void IdlePeerIsPingedAndDroppedWhenItGivesNoPong()
        {
            SimpleSocketClient serverSide;
            var client = Connect(out serverSide);
            var received = Received(serverSide);
            client.Send(1);
            Next(received);
            serverSide.Send(1);

            // A raw socket never answers pings, so the server's side must drop it within the 40 s
            // allowed below.
            var silent = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            silent.Connect("127.0.0.1", Port);
            SimpleSocketClient silentServerSide;
            Assert.True(Accepted.TryTake(out silentServerSide, Wait));
            var dropped = new ManualResetEventSlim();
            silentServerSide.Disconnected += (sender, args) => dropped.Set();

            Assert.True(dropped.Wait(TimeSpan.FromSeconds(40)));
            // The pair went quiet first, so its own time-out has passed too; its pings were answered.
            Thread.Sleep(2000);
            Assert.True(client.IsConnected);
            Assert.True(serverSide.IsConnected);
        }
    }
}
