// Stand-in for MQTTnet's server (2.8 API), which no registry here serves for .NET Framework: a small
// MQTT 3.1.1 broker over TCP from the protocol's specification, with only what TeldeVo calls.
// Subscriptions are served at QoS 0.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Diagnostics;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace MQTTnet.Protocol
{
    /// <summary>
    /// MQTTnet's enum also has the other MQTT 3.1.1 CONNACK codes (1, 3 and 5); only 0, 2 and 4
    /// exist in this stub.
    /// </summary>
    public enum MqttConnectReturnCode { ConnectionAccepted = 0, ConnectionRefusedIdentifierRejected = 2, ConnectionRefusedBadUsernameOrPassword = 4 }

    public enum MqttQualityOfServiceLevel { AtMostOnce, AtLeastOnce, ExactlyOnce }
}

namespace MQTTnet.Diagnostics
{
    public enum MqttNetLogLevel { Info, Warning, Error }

    public class MqttNetLogMessage
    {
        public DateTime Timestamp;
        public int ThreadId;
        public string Source, Message;
        public MqttNetLogLevel Level;
        public Exception Exception;
    }

    public class MqttNetLogMessagePublishedEventArgs : EventArgs
    {
        public MqttNetLogMessage TraceMessage;
    }

    public static class MqttNetGlobalLogger
    {
        public static event EventHandler<MqttNetLogMessagePublishedEventArgs> LogMessagePublished;

        internal static void Publish(MqttNetLogLevel level, string message, Exception exception = null)
        {
            LogMessagePublished?.Invoke(null, new MqttNetLogMessagePublishedEventArgs { TraceMessage = new MqttNetLogMessage { Timestamp = DateTime.UtcNow, ThreadId = Thread.CurrentThread.ManagedThreadId, Source = nameof(MqttServer), Level = level, Message = message, Exception = exception } });
        }
    }
}

namespace MQTTnet
{
    public class MqttApplicationMessage
    {
        public string Topic;
        public byte[] Payload;
        public MqttQualityOfServiceLevel QualityOfServiceLevel;
        public bool Retain;
    }

    public class MqttApplicationMessageBuilder
    {
        private readonly MqttApplicationMessage message = new MqttApplicationMessage();

        public MqttApplicationMessageBuilder WithTopic(string topic) { message.Topic = topic; return this; }
        public MqttApplicationMessageBuilder WithPayload(string payload) { message.Payload = Encoding.UTF8.GetBytes(payload); return this; }
        public MqttApplicationMessageBuilder WithAtMostOnceQoS() { message.QualityOfServiceLevel = MqttQualityOfServiceLevel.AtMostOnce; return this; }
        public MqttApplicationMessageBuilder WithRetainFlag() { message.Retain = true; return this; }
        /// <summary>
        /// Build returns the same instance every time here, so a later With call also changes
        /// messages already built; MQTTnet's builder creates a new message on each Build.
        /// </summary>
        public MqttApplicationMessage Build() => message;
    }

    public class TopicFilter
    {
        public string Topic;
    }

    public class TopicFilterBuilder
    {
        private readonly TopicFilter filter = new TopicFilter();

        public TopicFilterBuilder WithTopic(string topic) { filter.Topic = topic; return this; }
        /// <summary>
        /// The QoS is ignored in this stub and the filter keeps only its topic, whereas MQTTnet's
        /// filter carries the requested QoS level.
        /// </summary>
        public TopicFilterBuilder WithAtMostOnceQoS() => this;
        public TopicFilter Build() => filter;
    }

    public class MqttApplicationMessageReceivedEventArgs : EventArgs
    {
        public string ClientId;
        public MqttApplicationMessage ApplicationMessage;
    }

    public class MqttFactory
    {
        public IMqttServer CreateMqttServer() => new MqttServer();
    }
}

namespace MQTTnet.Server
{
    public class MqttConnectionValidatorContext
    {
        public string ClientId, Username, Password;
        public MqttConnectReturnCode ReturnCode;
    }

    public class MqttServerOptions
    {
        internal int Port = 1883, Backlog = 10;
        public Action<MqttConnectionValidatorContext> ConnectionValidator;
    }

    public class MqttServerOptionsBuilder
    {
        private readonly MqttServerOptions options = new MqttServerOptions();

        public MqttServerOptionsBuilder WithConnectionBacklog(int backlog) { options.Backlog = backlog; return this; }
        public MqttServerOptionsBuilder WithDefaultEndpointPort(int port) { options.Port = port; return this; }
        public MqttServerOptionsBuilder WithConnectionValidator(Action<MqttConnectionValidatorContext> validator) { options.ConnectionValidator = validator; return this; }
        public MqttServerOptions Build() => options;
    }

    public class MqttClientConnectedEventArgs : EventArgs
    {
        public string ClientId;
    }

    public class MqttClientDisconnectedEventArgs : EventArgs
    {
        public string ClientId;
    }

    public interface IMqttServer
    {
        event EventHandler<MqttApplicationMessageReceivedEventArgs> ApplicationMessageReceived;
        event EventHandler<MqttClientConnectedEventArgs> ClientConnected;
        event EventHandler<MqttClientDisconnectedEventArgs> ClientDisconnected;
        Task StartAsync(MqttServerOptions options);
        Task StopAsync();
        Task PublishAsync(MqttApplicationMessage message);
        Task SubscribeAsync(string clientId, IList<TopicFilter> topicFilters);
    }

    public class MqttServer : IMqttServer
    {
        private class Client
        {
            public string Id;
            public TcpClient Tcp;
            public readonly List<string> Filters = new List<string>();
        }

        private readonly List<Client> clients = new List<Client>();
        private readonly ConcurrentDictionary<string, MqttApplicationMessage> retained = new ConcurrentDictionary<string, MqttApplicationMessage>();
        private MqttServerOptions options;
        private TcpListener listener;

        public event EventHandler<MqttApplicationMessageReceivedEventArgs> ApplicationMessageReceived;
        public event EventHandler<MqttClientConnectedEventArgs> ClientConnected;
        public event EventHandler<MqttClientDisconnectedEventArgs> ClientDisconnected;

        public Task StartAsync(MqttServerOptions options)
        {
            this.options = options;
            var listening = listener = new TcpListener(IPAddress.Any, options.Port);
            listening.Start(options.Backlog);
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient tcp;
                    try { tcp = listening.AcceptTcpClient(); } catch { return; }
                    new Thread(() => Serve(new Client { Tcp = tcp })) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            MqttNetGlobalLogger.Publish(MqttNetLogLevel.Info, $"Started on port {options.Port}");
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            listener?.Stop();
            listener = null;
            lock (clients) clients.ForEach(client => client.Tcp.Close());
            MqttNetGlobalLogger.Publish(MqttNetLogLevel.Info, "Stopped");
            return Task.CompletedTask;
        }

        public Task PublishAsync(MqttApplicationMessage message)
        {
            if (message.Retain)
            {
                if (message.Payload.Length == 0) retained.TryRemove(message.Topic, out _);
                else retained[message.Topic] = message;
            }
            Client[] receivers;
            lock (clients) receivers = clients.Where(client => client.Filters.Any(filter => Matches(filter, message.Topic))).ToArray();
            var packet = PublishPacket(message, false);
            foreach (var client in receivers) Send(client, packet);
            return Task.CompletedTask;
        }

        public Task SubscribeAsync(string clientId, IList<TopicFilter> topicFilters)
        {
            lock (clients)
            {
                foreach (var client in clients.Where(client => client.Id == clientId)) client.Filters.AddRange(topicFilters.Select(filter => filter.Topic));
            }
            return Task.CompletedTask;
        }

        private void Serve(Client client)
        {
            try
            {
                var (header, body) = ReadPacket(client.Tcp.GetStream());
                if (header >> 4 != 1) return;
                int i = 0;
                ReadString(body, ref i);
                int flags = body[i + 1];
                // Skips the protocol level, flags and keep-alive; this stub never drops a silent
                // client, whereas MQTTnet's server disconnects a client that stays silent past its
                // keep-alive.
                i += 4;
                var context = new MqttConnectionValidatorContext { ClientId = ReadString(body, ref i), ReturnCode = MqttConnectReturnCode.ConnectionAccepted };
                // The will topic and message are read past and dropped, so no will is ever
                // published; MQTTnet's server keeps the will and publishes it when a client
                // disconnects without DISCONNECT.
                if ((flags & 4) != 0) { ReadString(body, ref i); ReadString(body, ref i); }
                if ((flags & 128) != 0) context.Username = ReadString(body, ref i);
                if ((flags & 64) != 0) context.Password = ReadString(body, ref i);
                client.Id = context.ClientId;
                options.ConnectionValidator?.Invoke(context);
                Send(client, Packet(0x20, new byte[] { 0, (byte)context.ReturnCode }));
                if (context.ReturnCode != MqttConnectReturnCode.ConnectionAccepted)
                {
                    MqttNetGlobalLogger.Publish(MqttNetLogLevel.Warning, $"Client '{context.ClientId}' refused: {context.ReturnCode}");
                    return;
                }
                lock (clients) clients.Add(client);
                ClientConnected?.Invoke(this, new MqttClientConnectedEventArgs { ClientId = client.Id });
                while (true)
                {
                    (header, body) = ReadPacket(client.Tcp.GetStream());
                    i = 2;
                    switch (header >> 4)
                    {
                        case 3:
                            i = 0;
                            int qos = header >> 1 & 3;
                            var message = new MqttApplicationMessage { Topic = ReadString(body, ref i), QualityOfServiceLevel = (MqttQualityOfServiceLevel)qos, Retain = (header & 1) != 0, Payload = body.Skip(i + (qos > 0 ? 2 : 0)).ToArray() };
                            ApplicationMessageReceived?.Invoke(this, new MqttApplicationMessageReceivedEventArgs { ClientId = client.Id, ApplicationMessage = message });
                            if (qos > 0) Send(client, Packet(qos == 1 ? 0x40 : 0x50, body.Skip(i).Take(2)));
                            PublishAsync(message);
                            break;
                        case 6:
                            Send(client, Packet(0x70, body));
                            break;
                        case 8:
                            var filters = new List<string>();
                            for (; i < body.Length; i++) filters.Add(ReadString(body, ref i));
                            lock (clients) client.Filters.AddRange(filters);
                            Send(client, Packet(0x90, body.Take(2).Concat(filters.Select(filter => (byte)0))));
                            foreach (var kept in retained.Values.Where(kept => filters.Any(filter => Matches(filter, kept.Topic)))) Send(client, PublishPacket(kept, true));
                            break;
                        case 10:
                            while (i < body.Length) { var filter = ReadString(body, ref i); lock (clients) client.Filters.Remove(filter); }
                            Send(client, Packet(0xB0, body.Take(2)));
                            break;
                        case 12:
                            Send(client, Packet(0xD0, body));
                            break;
                        case 14:
                            return;
                    }
                }
            }
            catch (Exception exception)
            {
                if (!(exception is EndOfStreamException) && listener != null) MqttNetGlobalLogger.Publish(MqttNetLogLevel.Error, $"Serving client '{client.Id}' failed", exception);
            }
            finally
            {
                client.Tcp.Close();
                bool connected;
                lock (clients) connected = clients.Remove(client);
                if (connected) ClientDisconnected?.Invoke(this, new MqttClientDisconnectedEventArgs { ClientId = client.Id });
            }
        }

        private static bool Matches(string filter, string topic)
        {
            string[] filterLevels = filter.Split('/'), topicLevels = topic.Split('/');
            for (int level = 0; level < filterLevels.Length; level++)
            {
                if (filterLevels[level] == "#") return true;
                if (level >= topicLevels.Length || filterLevels[level] != "+" && filterLevels[level] != topicLevels[level]) return false;
            }
            return filterLevels.Length == topicLevels.Length;
        }

        private static void Send(Client client, byte[] packet)
        {
            try
            {
                lock (client) client.Tcp.GetStream().Write(packet, 0, packet.Length);
            }
            catch (Exception exception)
            {
                MqttNetGlobalLogger.Publish(MqttNetLogLevel.Error, $"Sending to client '{client.Id}' failed", exception);
            }
        }

        private static byte[] PublishPacket(MqttApplicationMessage message, bool retain)
        {
            var topic = Encoding.UTF8.GetBytes(message.Topic);
            return Packet(retain ? 0x31 : 0x30, new[] { (byte)(topic.Length >> 8), (byte)topic.Length }.Concat(topic).Concat(message.Payload));
        }

        private static byte[] Packet(int header, IEnumerable<byte> body)
        {
            var bytes = body.ToArray();
            var packet = new List<byte> { (byte)header };
            int length = bytes.Length;
            do
            {
                packet.Add((byte)(length > 127 ? length & 127 | 128 : length));
                length >>= 7;
            }
            while (length > 0);
            packet.AddRange(bytes);
            return packet.ToArray();
        }

        private static (int, byte[]) ReadPacket(Stream stream)
        {
            int header = Read(stream, 1)[0], length = 0;
            for (int shift = 0, digit = 128; (digit & 128) != 0; shift += 7) length |= ((digit = Read(stream, 1)[0]) & 127) << shift;
            return (header, Read(stream, length));
        }

        private static byte[] Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, got; read < count; read += got)
            {
                if ((got = stream.Read(buffer, read, count - read)) == 0) throw new EndOfStreamException();
            }
            return buffer;
        }

        private static string ReadString(byte[] body, ref int i)
        {
            int length = body[i] << 8 | body[i + 1];
            i += 2 + length;
            return Encoding.UTF8.GetString(body, i - length, length);
        }
    }
}
