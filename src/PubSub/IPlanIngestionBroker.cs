/*
 * Plan-update broker contract: subscribe to topics, send UpdatePlanDto messages, and get incoming
 * messages through MessageReceived events.
 */
using System;
using Braroro.Elvovia.TC.Libs.DataModels.UTCInterface;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.PubSub
{
    public interface IPlanIngestionBroker
    {
        event EventHandler<PlanIngestionBrokerMessageEventArgs> MessageReceived;

        void Subscribe(string topic);

        bool Send(string topic, UpdatePlanDto message);
    }
}
