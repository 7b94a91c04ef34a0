/*
 * Describes one plan, with its settings held as strings and an ordered list of stages, and gives
 * it value equality so that plan lists can be compared by content through ContentEquals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    public class PlanData
    {
        /// <summary>
        /// Starts as an empty list, so a new plan compares and hashes without a null check on its
        /// stages.
        /// </summary>
        public List<StageData> Stages { get; set; } = new List<StageData>();
        public string PlanGUID { get; set; }
        public string PlanId { get; set; }
        public string PlanName { get; set; }
        public string PlanMode { get; set; }
        public string PlanType { get; set; }
        public string IsCustomizable { get; set; }
        public string CycleLength { get; set; }
        public string CycleOffset { get; set; }
        public string MaxDynamic { get; set; }

        public override bool Equals(object obj)
        {
            // Stages must match in order, element by element, through StageData.Equals; every
            // other field is compared as a string.
            return obj is PlanData data &&
                   PlanGUID == data.PlanGUID &&
                   PlanId == data.PlanId &&
                   PlanName == data.PlanName &&
                   PlanMode == data.PlanMode &&
                   PlanType == data.PlanType &&
                   IsCustomizable == data.IsCustomizable &&
                   CycleLength == data.CycleLength &&
                   CycleOffset == data.CycleOffset &&
                   MaxDynamic == data.MaxDynamic &&
                   Enumerable.SequenceEqual(Stages, data.Stages);
        }

        public override int GetHashCode()
        {
            // A HashCode builder is used because ten values are more than HashCode.Combine
            // accepts. The stage list adds its content hash, so plans with equal stages hash
            // equally.
            var hash = new HashCode();
            hash.Add(PlanGUID);
            hash.Add(PlanId);
            hash.Add(PlanName);
            hash.Add(PlanMode);
            hash.Add(PlanType);
            hash.Add(IsCustomizable);
            hash.Add(CycleLength);
            hash.Add(CycleOffset);
            hash.Add(MaxDynamic);
            hash.Add(Stages.ContentHashCode());
            return hash.ToHashCode();
        }
    }
}
