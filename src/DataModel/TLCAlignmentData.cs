using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    public class TLCAlignmentData : AlignmentData
    {
        public List<PlanData> PlanLibrary { get; set; }

        public bool Equals([AllowNull] TLCAlignmentData other)
        {
            return base.Equals((AlignmentData)other) &&
                (PlanLibrary == other.PlanLibrary || PlanLibrary != null && other.PlanLibrary != null && Enumerable.SequenceEqual(PlanLibrary, other.PlanLibrary));
        }

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(GUID);
            hash.Add(Code);
            hash.Add(Description);
            hash.Add(Type);
            hash.Add(Model);
            hash.Add(GeoInfo);
            hash.Add(LastUpdateTimeUTC);
            hash.Add(ChildObjects?.Aggregate(0, (childHash, child) => HashCode.Combine(childHash, child)));
            hash.Add(PlanLibrary?.Aggregate(0, (planHash, plan) => HashCode.Combine(planHash, plan)));
            return hash.ToHashCode();
        }
    }
}
