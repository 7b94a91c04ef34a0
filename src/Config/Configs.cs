/*
 * Holds the settings classes for the measurement, status, alignment and plan ingestion tasks, each
 * bound from the configuration section named in its attribute. TaskAlignmentConfig also works out
 * the upcoming times at which alignment should run.
 */
using System;
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using System.Linq;
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.Config
{
    [ConfigSection("TaskMeasurement")]
    public class TaskMeasurementConfig : ITaskMeasurementConfig
    {
        public bool Enabled { get; set; }
        public TimerOptions TimerInterval { get; set; }
        public string OutcomingQueue { get; set; }
        public int RecoveryTimerInterval { get; set; }
        public string TimeToSendFormat { get; set; }
        public string ClassNameDefault { get; set; }
        public int DaysToSend { get; set; }
        public CheckPointOfSent CheckPointOfSent { get; set; }
    }

    /// <summary>
    /// Shared by the measurement and status settings.
    /// </summary>
    public class CheckPointOfSent : ICheckPointOfSent
    {
        public string Source { get; set; }
        public string FieldLastSentTime { get; set; }
        public string FormatLastSentTime { get; set; }
    }

    [ConfigSection("PlanIngestionService")]
    public class PlanIngestionServiceConfig : IPlanIngestionServiceConfig
    {
        public string OutcomingQueue { get; set; }
        public string IncomingQueue { get; set; }
    }

    [ConfigSection("TaskStatus")]
    public class TaskStatusConfig : ITaskStatusConfig
    {
        public bool Enabled { get; set; }
        public TimerOptions TimerInterval { get; set; }
        public string OutcomingQueue { get; set; }
        public int RecoveryTimerInterval { get; set; }
        public string TimeToSendFormat { get; set; }
        public CheckPointOfSent CheckPointOfSent { get; set; }
        public int DaysToSend { get; set; }
    }

    [ConfigSection("TaskAlignment")]
    public class TaskAlignmentConfig : ITaskAlignmentConfig
    {
        public bool Enabled { get; set; }
        public TimerOptions TimerInterval { get; set; }
        public string OutcomingQueue { get; set; }
        public int RecoveryTimerInterval { get; set; }
        public string TimeToSendFormat { get; set; }
        public string GeoInfoProjection { get; set; }
        public List<TimeSpan> AlignmentTime { get; set; }
        public int DaysToSend { get; set; }

        /// <summary>
        /// Recomputed from the current clock on every read. Times are sorted and deduplicated
        /// before being turned into dates, so the list may not be in date order: at 10:00, times
        /// 08:00 and 12:00 give tomorrow 08:00, then today 12:00.
        /// </summary>
        public List<DateTime> ClockToSend
        {
            get
            {
                // A null AlignmentTime makes Any throw; an empty one falls through to a single
                // default time.
                if (AlignmentTime.Any())
                {
                    return AlignmentTime.OrderBy(time => time)
                        .Distinct()
                        .Select(time => GetClock(time))
                        .ToList();
                }

                // No configured time gives one entry at midnight today.
                return new List<DateTime> { GetClock() };
            }
        }

        private static DateTime GetClock(TimeSpan? time = null)
        {
            var date = Clock.Now;
            // Times up to one minute ahead are pushed to tomorrow: at 10:00, 10:00:30 gives
            // tomorrow. A null time compares false, so it stays today.
            if (time <= date.AddMinutes(1).TimeOfDay)
            {
                date = date.AddDays(1);
            }

            return new DateTime(date.Year, date.Month, date.Day, time?.Hours ?? 0, time?.Minutes ?? 0, time?.Seconds ?? 0);
        }
    }
}
