/*
 * Stand-in for the message-bus library (Kafka, which no machine here runs). The client is a folder
 * queue: a topic is a folder under the folder that the Kafka settings name. Publishing writes one
 * JSON file per message (written whole, then renamed, names in publishing order); a subscriber
 * polls its topic's folder, hands each *.json file's bytes on in name order and deletes the file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Messaging.Kafka.Config;
using Braroro.Elvovia.TC.Libs.PubSub.Config;

namespace Braroro.Elvovia.TC.Libs.Messaging
{
    public interface IMessageBroker
    {
    }
}

namespace Braroro.Elvovia.TC.Libs.Messaging.Kafka.Config
{
    public interface IKafkaConfiguration
    {
        string Folder { get; }
    }

    [ConfigSection("Kafka")]
    public class KafkaConfiguration : IKafkaConfiguration
    {
        public string Folder { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.PubSub.Config
{
    public interface IPubSubConfig
    {
        TimeSpan PollInterval { get; }
    }

    [ConfigSection("PubSub")]
    public class PubSubConfig : IPubSubConfig
    {
        public TimeSpan PollInterval { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.PubSub
{
    public interface IPubSubClient
    {
        bool Publish(string topic, byte[] message);

        void Subscribe(string topic, TimeSpan pollInterval, Action<byte[]> handler);
    }

    public static class PubSubClientResolver
    {
        public static IPubSubClient ResolvePubSubClient(this IDependencyResolver resolver, KafkaConfiguration configuration) =>
            new FolderPubSubClient(configuration.Folder);
    }

    public class MessageBaseEventArgs<T> : EventArgs
    {
        public MessageBaseEventArgs()
        {
        }

        public MessageBaseEventArgs(string topic, T message)
        {
            this.Topic = topic;
            this.Message = message;
        }

        public string Topic { get; set; }

        public T Message { get; set; }
    }

    public abstract class PubSubBrokerBase<TMessage, TArgs>
        where TArgs : MessageBaseEventArgs<TMessage>, new()
    {
        private readonly IPubSubClient client;
        private readonly IPubSubConfig config;

        protected PubSubBrokerBase(IPubSubClient client, IPubSubConfig config)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public event EventHandler<TArgs> MessageReceived;

        public void Subscribe(string topic) => this.client.Subscribe(topic, this.config.PollInterval, message => this.OnMessage(topic, message));

        public bool Send(string topic, TMessage message) => this.client.Publish(topic, this.OnSerialize(message));

        protected abstract byte[] OnSerialize(TMessage message);

        protected abstract TMessage OnDeserialize(byte[] message);

        protected abstract bool IsValid(TMessage message);

        private void OnMessage(string topic, byte[] bytes)
        {
            var message = this.OnDeserialize(bytes);
            if (!this.IsValid(message))
            {
                Logger.Warn($"Discarded an invalid message on <{topic}>");
                return;
            }

            this.MessageReceived?.Invoke(this, new TArgs { Topic = topic, Message = message });
        }
    }

    public sealed class FolderPubSubClient : IPubSubClient
    {
        private readonly string folder;

        public FolderPubSubClient(string folder)
        {
            this.folder = folder ?? throw new ArgumentNullException(nameof(folder));
        }

        public bool Publish(string topic, byte[] message)
        {
            try
            {
                SpoolFolder.Write(Path.Combine(this.folder, topic), message, ".json");
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error($"Unable to publish on <{topic}>", ex);
                return false;
            }
        }

        public void Subscribe(string topic, TimeSpan pollInterval, Action<byte[]> handler)
        {
            var directory = Directory.CreateDirectory(Path.Combine(this.folder, topic)).FullName;
            Task.Run(async () =>
            {
                while (true)
                {
                    await Task.Delay(pollInterval);
                    foreach (var file in Directory.GetFiles(directory, "*.json").OrderBy(name => name, StringComparer.Ordinal))
                    {
                        try
                        {
                            var message = File.ReadAllBytes(file);
                            File.Delete(file);
                            handler(message);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error($"Message <{file}> on <{topic}> failed", ex);
                        }
                    }
                }
            });
        }
    }

    /// <summary>
    /// Writes files whole (under a temporary name, then renamed) with names in writing order.
    /// </summary>
    internal static class SpoolFolder
    {
        private static long sequence;

        public static void Write(string folder, byte[] content, string extension)
        {
            var name = Path.Combine(Directory.CreateDirectory(folder).FullName,
                $"{DateTime.UtcNow:yyyyMMddHHmmssfffffff}-{Interlocked.Increment(ref sequence):D8}");
            File.WriteAllBytes(name + ".tmp", content);
            File.Move(name + ".tmp", name + extension);
        }
    }
}
