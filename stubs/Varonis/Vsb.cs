// Stand-in for the maker's Varonis Service Bus libraries, over RabbitMQ: only the members that src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Google.Protobuf;
using RabbitMQ.Client;
using Varonis.Infra.VSB;
using Varonis.Infra.VSB.Messaging;

namespace Varonis.Infra.VSB
{
    public interface IKeyValue
    {
        string Key { get; }
        string Value { get; }
    }

    public class KeyValue : IKeyValue
    {
        public KeyValue(string keyValue)
        {
            var pair = keyValue.Split(new[] { '=' }, 2);
            Key = pair[0];
            Value = pair[1];
        }

        public string Key { get; }
        public string Value { get; }
    }

    public class TargetTemplate
    {
        public TargetTemplate(IKeyValue filter, IDictionary<string, object> queueArguments)
        {
            Filter = filter;
            QueueArguments = queueArguments;
        }

        public IKeyValue Filter { get; }
        public IDictionary<string, object> QueueArguments { get; }
    }

    public interface IAsyncResult
    {
    }
}

namespace Varonis.Infra.VSB.Messaging
{
    public interface IMessageHeader
    {
        void SetFilter(IKeyValue filter);
        void AddKeyValueString(string keyValue);
    }

    public interface IMessage
    {
        IMessageHeader Header { get; }
        void SetPayload(Google.Protobuf.IMessage payload);
    }

    public interface IFilterPublisher
    {
        void AddTarget(TargetTemplate target);
        IMessage ConstructMessage();
        IAsyncResult PublishAsync(IMessage message, Action<Exception> callback);
    }

    public class MessagingProvider
    {
        private readonly IConnection _connection;

        internal MessagingProvider(IConnection connection)
        {
            _connection = connection;
        }

        public IFilterPublisher ConstructFilterPublisher(string topic)
        {
            return new FilterPublisher(_connection.CreateModel(), "vsb.topic=" + topic);
        }
    }

    // Every filter set on a message and every key-value added to it go out as headers, so the
    // message reaches each target (a queue bound with x-match all) whose filter it holds.
    internal class Message : IMessage, IMessageHeader
    {
        public readonly Dictionary<string, object> Headers = new Dictionary<string, object>();
        public byte[] Body;

        public IMessageHeader Header => this;
        public void SetFilter(IKeyValue filter) => Headers[filter.Key] = filter.Value;
        public void AddKeyValueString(string keyValue) => SetFilter(new KeyValue(keyValue));
        public void SetPayload(Google.Protobuf.IMessage payload) => Body = payload.ToByteArray();
    }

    internal class FilterPublisher : IFilterPublisher, IAsyncResult
    {
        private readonly IModel _channel;
        private readonly string _exchange;

        public FilterPublisher(IModel channel, string exchange)
        {
            _channel = channel;
            _exchange = exchange;
            _channel.ExchangeDeclare(exchange, ExchangeType.Headers, true);
        }

        public void AddTarget(TargetTemplate target)
        {
            var queue = _exchange + " " + target.Filter.Key + "=" + target.Filter.Value;
            _channel.QueueDeclare(queue, true, false, false, target.QueueArguments);
            _channel.QueueBind(queue, _exchange, "", new Dictionary<string, object> { ["x-match"] = "all", [target.Filter.Key] = target.Filter.Value });
        }

        public IMessage ConstructMessage() => new Message();

        public IAsyncResult PublishAsync(IMessage message, Action<Exception> callback)
        {
            var sent = (Message)message;
            try
            {
                var properties = _channel.CreateBasicProperties();
                properties.Headers = sent.Headers;
                _channel.BasicPublish(_exchange, "", properties, sent.Body);
                callback(null);
            }
            catch (Exception e)
            {
                callback(e);
            }
            return this;
        }
    }
}

namespace Varonis.Infra.VSB.Messaging.Topic
{
    public class TopicMessage
    {
        public TopicMessage(Dictionary<string, string> headers, byte[] payload)
        {
            Headers = headers;
            Payload = payload;
        }

        public Dictionary<string, string> Headers { get; set; }
        public byte[] Payload { get; set; }
    }

    public interface ITopicPublisher
    {
        Task Publish(TopicMessage message);
    }

    public static class PublisherFactory
    {
        public static ITopicPublisher CreateRetentionTopicPublisher(string topic)
        {
            var connection = VSBWrapper.Context.Connect(VSBWrapper.Context.ConstructConnectionString("localhost"));
            return new RetentionTopicPublisher(connection.CreateModel(), "vsb.retention_topic=" + topic);
        }
    }

    internal class RetentionTopicPublisher : ITopicPublisher
    {
        private readonly IModel _channel;
        private readonly string _exchange;

        public RetentionTopicPublisher(IModel channel, string exchange)
        {
            _channel = channel;
            _exchange = exchange;
            _channel.ExchangeDeclare(exchange, ExchangeType.Fanout, true);
        }

        public Task Publish(TopicMessage message)
        {
            var properties = _channel.CreateBasicProperties();
            properties.Headers = message.Headers.ToDictionary(h => h.Key, h => (object)h.Value);
            _channel.BasicPublish(_exchange, "", properties, message.Payload);
            return Task.FromResult(0);
        }
    }
}

namespace Varonis.Infra.VSBWrapper
{
    public static class Context
    {
        public static VSBContextWrapper GetDefaultVSBContextWrapper()
        {
            return ConstructVSBContextWrapper(ConstructConnectionString("localhost"));
        }

        public static string ConstructConnectionString(string host)
        {
            return "host=" + host + ";user=guest;password=guest";
        }

        public static VSBContextWrapper ConstructVSBContextWrapper(string connectionString)
        {
            return new VSBContextWrapper(Connect(connectionString));
        }

        internal static IConnection Connect(string connectionString)
        {
            var pairs = connectionString.Split(';').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
            return new ConnectionFactory { HostName = pairs["host"], UserName = pairs["user"], Password = pairs["password"] }.CreateConnection();
        }
    }

    public class VSBContextWrapper
    {
        internal VSBContextWrapper(IConnection connection)
        {
            MessagingProvider = new MessagingProvider(connection);
        }

        public MessagingProvider MessagingProvider { get; }
    }
}
