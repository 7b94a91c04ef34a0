/*
 * Event arguments for plan updates, adding nothing to the generic base beyond fixing its message
 * type.
 */
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Libs.DataModels.UTCInterface;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.PubSub
{
    public class PlanIngestionBrokerMessageEventArgs : MessageBaseEventArgs<UpdatePlanDto>
    {
    }
}
