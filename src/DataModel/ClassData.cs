/*
 * Pairs a description with a list of lookup strings; the constructor rejects null for either with
 * ArgumentNullException, and the setters still allow later reassignment.
 */
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    public class ClassData
    {
        public ClassData(string description, List<LookupString> data)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public string Description { get; set; }
        public List<LookupString> Data { get; set; }
    }
}
