/*
 * Broker contract: subscribe to topics, send IData messages to a topic, and get incoming messages
 * through MessageReceived.
 */
using System;
using Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.PubSub
{
    public interface IEvdavelBroker
    {
        event EventHandler<MessageEventArgs> MessageReceived;

        void Subscribe(string topic);

        bool Send(string topic, IData message);
    }
}
