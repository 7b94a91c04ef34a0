/*
 * Event arguments carrying one IData message with an optional topic; the single-argument
 * constructor passes a null topic to the base.
 */
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.PubSub
{
    public class MessageEventArgs : MessageBaseEventArgs<IData>
    {
        public MessageEventArgs() { }

        public MessageEventArgs(IData message) : base(null, message)
        {
        }

        public MessageEventArgs(string topic, IData message) : base(topic, message)
        {
        }
    }
}
