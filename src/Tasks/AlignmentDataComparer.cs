using System;
using System.Collections.Generic;
using Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.Tasks
{
    /// <summary>
    /// Class to compare two AlignmentData objects or deriving class objects.
    /// </summary>
    internal class AlignmentDataComparer : IEqualityComparer<AlignmentData>
    {
        public bool Equals(AlignmentData x, AlignmentData y)
        {
            // When both items are TLC alignment data, let the derived class determine equality.
            //
            if (x is TLCAlignmentData tlcAlignmentData && y is TLCAlignmentData alignmentData2)
            {
                return tlcAlignmentData.Equals(alignmentData2);
            }

            return x.Equals(y);
        }

        public int GetHashCode(AlignmentData obj)
        {
            return obj.GetHashCode();
        }
    }
}
