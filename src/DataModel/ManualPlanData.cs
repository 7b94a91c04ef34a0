/*
 * Pairs a GUID with a list of plans.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    public class ManualPlanData
    {
        public string GUID { get; set; }
        public List<PlanData> PlanLibrary { get; set; }
    }
}
