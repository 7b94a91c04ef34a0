/*
 * Pub/sub broker for plan update messages that accepts either a JSON array of plans or a single
 * plan object.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Libs.PubSub.Config;
using Braroro.Elvovia.TC.Libs.DataModels.UTCInterface;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.PubSub
{
    public sealed class PlanIngestionBroker : PubSubBrokerBase<UpdatePlanDto, PlanIngestionBrokerMessageEventArgs>, IPlanIngestionBroker
    {
        private readonly IJsonSerializer serializer;

        public PlanIngestionBroker(IPubSubClient client,
            IPubSubConfig config,
            IJsonSerializer serializer)
            : base(client, config)
        {
            this.serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
        }

        protected override byte[] OnSerialize(UpdatePlanDto message) => serializer.SerializeBytes(message);
        /// <summary>
        /// Tries the list form first and keeps only its first element, so an empty array yields
        /// null and IsValid rejects it. If list parsing throws or returns null, the bytes are
        /// parsed again as a single object, and errors from that second parse do propagate.
        /// </summary>
        protected override UpdatePlanDto OnDeserialize(byte[] message) 
        { 
            try 
            {
                var plans = serializer.Deserialize<List<UpdatePlanDto>>(message);
                if (!(plans is null)) return plans.FirstOrDefault();
            }
            catch(Exception) { }
            return serializer.Deserialize<UpdatePlanDto>(message);
        }
        protected override bool IsValid(UpdatePlanDto message) => !(message is null);
    }
}
