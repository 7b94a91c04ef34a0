/*
 * Describes one stage of a plan, with names, flags, timing and image fields held as strings.
 * Equality covers all eight fields, so stage lists inside PlanData compare by content.
 */
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    public class StageData
    {
        public string StageId { get; set; }
        public string StageName { get; set; }
        public string StageType { get; set; }
        public string StageOptionalFlag { get; set; }
        public string StageEnabledFlag { get; set; }
        public StageTimes StageTimes { get; set; }
        public string StageBase64Image { get; set; }
        public string StageImageUrl { get; set; }

        public override bool Equals(object obj)
        {
            // StageTimes is compared through its own Equals, and two null StageTimes count as
            // equal.
            return obj is StageData data &&
                   StageId == data.StageId &&
                   StageName == data.StageName &&
                   StageType == data.StageType &&
                   StageOptionalFlag == data.StageOptionalFlag &&
                   StageEnabledFlag == data.StageEnabledFlag &&
                   EqualityComparer<StageTimes>.Default.Equals(StageTimes, data.StageTimes) &&
                   StageBase64Image == data.StageBase64Image &&
                   StageImageUrl == data.StageImageUrl;
        }

        public override int GetHashCode()
        {
            // Eight values are the most HashCode.Combine takes. StageTimes adds its own
            // content-based hash, so equal stages hash equally.
            return HashCode.Combine(StageId, StageName, StageType, StageOptionalFlag, StageEnabledFlag, StageTimes, StageBase64Image, StageImageUrl);
        }
    }
}
