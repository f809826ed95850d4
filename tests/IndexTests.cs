/*
 * Runs Index in-process through a subclass that calls its start and stop hooks, collects
 * everything written to Trace, and talks raw MQTT 3.1.1 bytes to port 1883 over TCP. xUnit makes a
 * new instance for each test, so the constructor starts the service and Dispose stops it around
 * every test. Helpers build CONNECT, SUBSCRIBE and PUBLISH packets by hand and read replies byte
 * for byte, so the tests check exact CONNACK, SUBACK, PUBACK and forwarded PUBLISH frames. Log
 * checks poll, because the lines are written from server threads.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace TeldeVo.Tests
{
    // Index started and stopped as the host does, and raw MQTT to Config.xml's port
    public class IndexTests : IDisposable
    {
        private class HostedIndex : Index
        {
            public void HostStart() => OnStart(new string[0]);
            public void HostStop() => OnStop();
        }

        /// <summary>
        /// Thread-safe text sink, because the service writes its trace lines from other threads
        /// while the test reads them.
        /// </summary>
        private class Log : TraceListener
        {
            private readonly StringBuilder text = new StringBuilder();
            public override void Write(string message) { lock (text) text.Append(message); }
            public override void WriteLine(string message) => Write(message + "\n");
            public override string ToString() { lock (text) return text.ToString(); }
        }

        private readonly HostedIndex service = new HostedIndex();
        private readonly Log log = new Log();

        public IndexTests()
        {
            // The listener is added before the start so the startup message is captured.
            Trace.Listeners.Add(log);
            service.HostStart();
        }

        public void Dispose()
        {
            service.HostStop();
            Trace.Listeners.Remove(log);
        }

        /// <summary>
        /// Length prefix with a zero high byte and text.Length as the low byte, so it is valid only
        /// for ASCII strings under 256 characters.
        /// </summary>
        private static byte[] Str(string text) => new byte[] { 0, (byte)text.Length }.Concat(Encoding.UTF8.GetBytes(text)).ToArray();

        private static void Send(NetworkStream stream, int header, params byte[][] parts)
        {
            var body = parts.SelectMany(part => part).ToArray();
            // The remaining length is written as a single byte, so a body must stay under 128
            // bytes.
            stream.Write(new[] { (byte)header, (byte)body.Length }.Concat(body).ToArray(), 0, body.Length + 2);
        }

        private static byte[] Read(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            // Stops early when the stream ends, so asking for 5 bytes after a refusal yields the
            // 4-byte CONNACK and shows the server closed the connection; a connection still open
            // would time out after 5 s instead.
            for (int got = 1; read < count && got > 0; read += got) got = stream.Read(buffer, read, count - read);
            return buffer.Take(read).ToArray();
        }

        private static NetworkStream Connect(string id, string username, string password)
        {
            var stream = new TcpClient("127.0.0.1", 1883).GetStream();
            stream.ReadTimeout = 5000;
            // Protocol level 4 and flags 0xC2 (username 0x80, password 0x40, clean session 0x02),
            // then a keep-alive of 60 s.
            Send(stream, 0x10, Str("MQTT"), new byte[] { 4, 0xC2, 0, 60 }, Str(id), Str(username), Str(password));
            return stream;
        }

        private void AssertLogged(string text)
        {
            // Waits up to 50 × 100 ms = 5 s.
            for (int i = 0; i < 50 && !log.ToString().Contains(text); i++) Thread.Sleep(100);
            Assert.Contains(text, log.ToString());
        }

        [Fact]
        public void StartListensOnTheConfiguredPort()
        {
            AssertLogged("服务启动成功！");
            Assert.True(new TcpClient("127.0.0.1", 1883).Connected);
        }

        [Fact]
        public void ListedClientIsAcceptedOthersAreRefused()
        {
            // Return code 0 accepts, 2 rejects the identifier, and 4 rejects the username or
            // password; the last case shows the credentials are checked against the client id, not
            // alone.
            Assert.Equal(new byte[] { 0x20, 2, 0, 0 }, Read(Connect("client1", "user1", "pass1"), 4));
            Assert.Equal(new byte[] { 0x20, 2, 0, 2 }, Read(Connect("intruder", "user1", "pass1"), 5));
            Assert.Equal(new byte[] { 0x20, 2, 0, 4 }, Read(Connect("client2", "user2", "wrong"), 5));
            Assert.Equal(new byte[] { 0x20, 2, 0, 4 }, Read(Connect("client1", "user2", "pass2"), 5));
        }

        [Fact]
        public void ConnectionAndDisconnectionAreLogged()
        {
            var stream = Connect("client1", "user1", "pass1");
            Read(stream, 4);
            AssertLogged("客户端[client1]已连接");
            Send(stream, 0xE0);
            AssertLogged("客户端[client1]已断开连接！");
        }

        [Fact]
        public void PublishedMessageIsLoggedAndDelivered()
        {
            var subscriber = Connect("client1", "user1", "pass1");
            Read(subscriber, 4);
            // 0x82 is SUBSCRIBE with its required flag bits, then packet id 1, the filter and
            // requested QoS 0; SUBACK echoes id 1 and grants 0.
            Send(subscriber, 0x82, new byte[] { 0, 1 }, Str("sensors/+/temp"), new byte[] { 0 });
            Assert.Equal(new byte[] { 0x90, 3, 0, 1, 0 }, Read(subscriber, 5));
            var publisher = Connect("client2", "user2", "pass2");
            Read(publisher, 4);
            // 0x32 is PUBLISH at QoS 1 with packet id 7, so the publisher must get PUBACK 0x40
            // carrying id 7.
            Send(publisher, 0x32, Str("sensors/room1/temp"), new byte[] { 0, 7 }, Encoding.UTF8.GetBytes("21.5"));
            Assert.Equal(new byte[] { 0x40, 2, 0, 7 }, Read(publisher, 4));
            // Forwarded at QoS 0 with no packet id: 20 bytes of topic plus 4 of payload give a
            // remaining length of 24, or 26 bytes in all.
            Assert.Equal(new byte[] { 0x30, 24 }.Concat(Str("sensors/room1/temp")).Concat(Encoding.UTF8.GetBytes("21.5")), Read(subscriber, 26));
            AssertLogged("客户端[client2]>>\n+ Topic = sensors/room1/temp\n+ Payload = 21.5\n+ QoS = AtLeastOnce\n+ Retain = False\n");
        }

        [Fact]
        public void StopClosesThePort()
        {
            service.HostStop();
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 1883));
        }
    }
}
