/*
 * Plain data holder for one alarm: identifier, type, code, start time and description as strings,
 * plus a list of parameter entries.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    public class AlarmData
    {
        public string GUID { get; set; }

        public string Type { get; set; }

        public string Code { get; set; }

        public string StartTime { get; set; }

        public string Description { get; set; }

        public List<ParameterData> AlarmParameters { get; set; }
    }
}
