/*
 * One status record, as returned by the diagnostic endpoint: update time, type, GUID, status
 * parameters and alarms.
 */
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    public class StatusData : IData
    {
        public string LastUpdateTimeUTC { get; set; }
        public string Type { get; set; }
        public string GUID { get; set; }
        public List<ParameterData> StatusParameters { get; set; }
        public List<AlarmData> Alarms { get; set; }
    }
}
