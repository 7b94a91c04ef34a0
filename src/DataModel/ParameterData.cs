/*
 * Name/value pair of strings used for both status and alarm parameters; it is marked Serializable,
 * has a parameterless constructor and has no equality override.
 */
using System;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    [Serializable]
    public class ParameterData
    {
        public ParameterData()
        {
        }

        public ParameterData(string parameter, string value)
        {
            Parameter = parameter;
            Value = value;
        }

        public string Parameter { get; set; }

        public string Value { get; set; }
    }
}
