/*
 * Carries one measurement record: time, type, GUID and period as strings, plus its classes.
 */
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel

{
    public class MeasurementData : IData
    {
        public string MeasureTimeUTC { get; set; }
        public string Type { get; set; }
        public string GUID { get; set; }
        public string Period { get; set; }
        public List<ClassData> Classes { get; set; }
    }
}
