/*
 * Integration tests that start the chat server executable under mono once for the whole class,
 * read its standard output line by line, and drive it on port 5898. The ChatServer fixture queues
 * output lines so that Expect can wait for connect and disconnect logs, which keeps each test in
 * step with the server. Users join through Join, which waits for the server's connect log. Dispose
 * disconnects each still-connected user and waits for its disconnect log, so the next test finds
 * an empty server. Some tests instead open raw TCP sockets that never speak the protocol.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using SimpleSocket.Samples.ChatCommon;
using Xunit;

namespace SimpleSocket.Tests
{
    /// <summary>
    /// Talks to the built chat server, run under mono on port 5898 once for the class.
    /// </summary>
    public class ChatServerTests : IClassFixture<ChatServerTests.ChatServer>, IDisposable
    {
        /// <summary>
        /// The fixture passes no port to the server process, so this must match the port the server
        /// binds by itself.
        /// </summary>
        const int Port = 5898;

        public class ChatServer : IDisposable
        {
            readonly Process process;
            /// <summary>
            /// Filled on the process's output-reading thread and drained by Expect, so tests can
            /// wait on lines that arrive asynchronously.
            /// </summary>
            readonly BlockingCollection<string> lines = new BlockingCollection<string>();

            public ChatServer()
            {
                process = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SimpleSocket.Samples.ChatServer.exe"))
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                });
                process.OutputDataReceived += (sender, args) =>
                {
                    // A null Data marks the end of the output stream and is not queued.
                    if (args.Data != null)
                        lines.Add(args.Data);
                };
                process.BeginOutputReadLine();
                // Construction blocks until the server prints its start line, so no test connects
                // before the server listens.
                Expect("Server Started");
            }

            public bool HasExited { get { return process.HasExited; } }

            /// <summary>
            /// Skips the server's lines up to the next one that starts with start.
            /// </summary>
            public void Expect(string start)
            {
                string line;
                // Every line taken is dropped, whether it matches or not. If no line arrives
                // within Wait (20 s), the assertion fails, so a missing log fails the test instead
                // of hanging it.
                do
                    Assert.True(lines.TryTake(out line, SimpleSocketTests.Wait), "no server line: " + start);
                while (!line.StartsWith(start));
            }

            public void Dispose()
            {
                // Writes an empty line to the server's input and requires the process to exit
                // within 20 s.
                process.StandardInput.WriteLine();
                Assert.True(process.WaitForExit(20000));
            }
        }

        readonly ChatServer server;
        readonly List<User> users = new List<User>();

        public ChatServerTests(ChatServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// Each test's users leave, so the next test finds no one on the server.
        /// </summary>
        public void Dispose()
        {
            // Users that are already disconnected are skipped: their log line was produced
            // earlier, and expecting a second one would fail after the wait.
            foreach (var user in users)
                if (user.Client.IsConnected)
                {
                    user.Client.Disconnect();
                    server.Expect("Client Disconnected: ");
                }
        }

        class User
        {
            public readonly SimpleSocketClient Client = new SimpleSocketClient();
            /// <summary>
            /// Every message except the name request is queued here for Next to take in arrival
            /// order.
            /// </summary>
            public readonly BlockingCollection<ReceivedMessageEventArgs> Received = new BlockingCollection<ReceivedMessageEventArgs>();

            public User(string name)
            {
                Client.MessageReceived += (sender, args) =>
                {
                    // The name request is answered inside the handler and never queued, so tests
                    // only see what follows joining.
                    if (args.Command == (int)MessageType.RequestUserName)
                        args.SendResponce(name);
                    else
                        Received.Add(args);
                };
                Client.Connect("127.0.0.1", Port);
            }

            public ReceivedMessageEventArgs Next(MessageType type)
            {
                var message = SimpleSocketTests.Next(Received);
                Assert.Equal(type, (MessageType)message.Command);
                return message;
            }
        }

        /// <summary>
        /// Returns only after the server has logged the connection, which keeps consecutive joins
        /// in order on the server.
        /// </summary>
        User Join(string name)
        {
            var user = new User(name);
            users.Add(user);
            server.Expect("Client Connected: 127.0.0.1:");
            return user;
        }

        /// <summary>
        /// A TCP connection that never speaks the chat protocol.
        /// </summary>
        static Socket PlainConnection()
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect("127.0.0.1", Port);
            return socket;
        }

        [Fact]
        public void NewUserIsAskedForItsNameAndAnnouncedToTheOthers()
        {
            var alice = Join("alice");
            var bob = Join("bob");

            Assert.Equal("bob", alice.Next(MessageType.UserJoined).CommandText);
            ReceivedMessageEventArgs message;
            // Bob must not hear his own join; one second with no message counts as none.
            Assert.False(bob.Received.TryTake(out message, 1000));
        }

        [Fact]
        public void ChatMessageReachesEveryUserFromItsSender()
        {
            var alice = Join("alice");
            var bob = Join("bob");
            alice.Next(MessageType.UserJoined);

            // The FromUser and MessageDate sent here are expected to be replaced: the assertions
            // below require bob's name and a date within the last minute.
            bob.Client.Send((int)MessageType.ChatMessage, new ChatMessage { FromUser = "mallory", MessageDate = new DateTime(2000, 1, 1), Message = "hello" });
            foreach (var user in new[] { alice, bob })
            {
                var chat = user.Next(MessageType.ChatMessage).DataAs<ChatMessage>();
                Assert.Equal("bob", chat.FromUser);
                Assert.Equal("hello", chat.Message);
                Assert.True(DateTime.Now - chat.MessageDate < TimeSpan.FromMinutes(1));
            }
        }

        [Fact]
        public void ListUsersAnswersWithTheSortedNames()
        {
            var carol = Join("carol");
            Join("alice");
            Join("bob");

            // The users joined as carol, alice, bob, yet the answer must be sorted.
            Assert.Equal(new[] { "alice", "bob", "carol" }, carol.Client.Request<string[]>(20, (int)MessageType.ListUsers));
        }

        [Fact]
        public void LeavingUserIsAnnouncedToTheOthers()
        {
            var alice = Join("alice");
            var bob = Join("bob");
            alice.Next(MessageType.UserJoined);

            bob.Client.Disconnect();
            Assert.Equal("bob", alice.Next(MessageType.UserLeft).CommandText);
            // Consumes bob's disconnect log here. Otherwise Dispose's wait for alice would take
            // bob's line and leave alice's queued for the next test.
            server.Expect("Client Disconnected: 127.0.0.1:");
        }

        [Fact]
        public void SilentConnectionIsDroppedWithoutJoinOrListing()
        {
            var alice = Join("alice");
            using (var silent = PlainConnection())
            {
                // The server gives up on the name after its 5 s request timeout and closes.
                silent.ReceiveTimeout = 20000;
                // Ignores whatever the server sends and stops when Receive returns 0 on close. A
                // timeout after 20 s throws and fails the test.
                while (silent.Receive(new byte[256]) > 0) { }
                // A reset in answer leaves the server's port with no TIME_WAIT, which would keep
                // the next run's server from binding it.
                silent.LingerState = new LingerOption(true, 0);
            }

            // The silent connection never gave a name, so it must not appear in the list, and
            // alice must see no join or leave for it.
            Assert.Equal(new[] { "alice" }, alice.Client.Request<string[]>(20, (int)MessageType.ListUsers));
            ReceivedMessageEventArgs message;
            Assert.False(alice.Received.TryTake(out message, 1000));
        }

        [Fact]
        public void ConnectionsClosedBeforeNamingDoNotStopTheServer()
        {
            // Ten connections are closed before the server's name request can be answered.
            for (int i = 0; i < 10; i++)
                PlainConnection().Close();
            // A data package whose length is negative.
            using (var broken = PlainConnection())
                broken.Send(BitConverter.GetBytes(16).Concat(BitConverter.GetBytes(-1)).ToArray());

            // After these broken connections the server must still accept, name and relay messages
            // for new users.
            var alice = Join("alice");
            var bob = Join("bob");
            alice.Client.Send((int)MessageType.ChatMessage, new ChatMessage { Message = "still here" });
            Assert.Equal("still here", bob.Next(MessageType.ChatMessage).DataAs<ChatMessage>().Message);
            Assert.False(server.HasExited);
        }
    }
}
