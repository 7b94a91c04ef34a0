/*
 * Pub/sub broker that sends any IData as serialized bytes but decodes every incoming message as a
 * CommandActivationCollection. The base class drives serialization and validation through these
 * overrides.
 */
using System;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Libs.PubSub.Config;
using Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.PubSub
{
    public sealed class EvdavelBroker : PubSubBrokerBase<IData, MessageEventArgs>, IEvdavelBroker
    {
        private readonly IJsonSerializer serializer;

        public EvdavelBroker(IPubSubClient client,
            IPubSubConfig config,
            IJsonSerializer serializer)
            : base(client, config)
        {
            this.serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
        }

        protected override byte[] OnSerialize(IData message) => serializer.SerializeBytes(message);
        protected override IData OnDeserialize(byte[] message) => serializer.Deserialize<CommandActivationCollection>(message);
        /// <summary>
        /// Only a null result is rejected, so a collection with no activations still passes.
        /// </summary>
        protected override bool IsValid(IData message) => message != null;
    }
}
