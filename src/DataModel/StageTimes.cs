/*
 * Holds a stage's duration and its minimum and maximum as strings, with value equality on all
 * three, so StageData can compare timings by content.
 */
using System;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    public class StageTimes
    {
        public string Duration { get; set; }
        public string MinDuration { get; set; }
        public string MaxDuration { get; set; }

        public override bool Equals(object obj)
        {
            // Null, and any object that isn't a StageTimes, is unequal.
            return obj is StageTimes times &&
                   Duration == times.Duration &&
                   MinDuration == times.MinDuration &&
                   MaxDuration == times.MaxDuration;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Duration, MinDuration, MaxDuration);
        }
    }
}
