/*
 * Type name and GUID shared by the data objects.
 */
using System;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    public interface IData
    {
        public string Type { get; set; }
        public string GUID { get; set; }
    }
}
