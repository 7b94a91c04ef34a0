/*
 * Extends the base alignment record with a plan library and includes that library in equality and
 * hashing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    public class TLCAlignmentData : AlignmentData
    {
        public List<PlanData> PlanLibrary { get; set; }

        /// <summary>
        /// Plan libraries are compared in order, element by element, and two null libraries count
        /// as equal.
        /// </summary>
        public bool Equals([AllowNull] TLCAlignmentData other)
        {
            return base.Equals(other) &&
                PlanLibrary.ContentEquals(other.PlanLibrary);
        }

        public override int GetHashCode()
        {
            // Both lists add their element-wise content hash, and a null list adds 0.
            var hash = new HashCode();
            hash.Add(GUID);
            hash.Add(Code);
            hash.Add(Description);
            hash.Add(Type);
            hash.Add(Model);
            hash.Add(GeoInfo);
            hash.Add(LastUpdateTimeUTC);
            hash.Add(ChildObjects.ContentHashCode());
            hash.Add(PlanLibrary.ContentHashCode());
            return hash.ToHashCode();
        }
    }
}
