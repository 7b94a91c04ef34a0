/*
 * Read-only settings contracts for the tasks and services; the concrete classes in the Config
 * namespace add setters so the configuration can be bound.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using System;
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.Config
{
    /// <summary>
    /// Settings every timed task shares: enable switch, timers, output queue, time format and days
    /// to send.
    /// </summary>
    public interface ITaskBaseConfig
    {
        public bool Enabled { get; }
        public TimerOptions TimerInterval { get;  }
        public string OutcomingQueue { get; }
        public int RecoveryTimerInterval { get; }
        public string TimeToSendFormat { get; }
        public int DaysToSend { get; }
    }

    public interface ITaskMeasurementConfig : ITaskBaseConfig
    {
        public string ClassNameDefault { get; }
        public CheckPointOfSent CheckPointOfSent { get; }
    }

    public interface ITaskAlignmentConfig : ITaskBaseConfig
    {
        public string GeoInfoProjection { get; }
        public List<TimeSpan> AlignmentTime { get; }
        /// <summary>
        /// Derived from AlignmentTime and the current time, so two reads can differ.
        /// </summary>
        public List<DateTime> ClockToSend { get; }
    }

    public interface ITaskStatusConfig : ITaskBaseConfig
    {
        public CheckPointOfSent CheckPointOfSent { get; }
    }

    public interface ICheckPointOfSent
    {
        public string Source { get; }
        public string FieldLastSentTime { get; }
        public string FormatLastSentTime { get; }
    }

    public interface IPlanIngestionServiceConfig
    {
        public string OutcomingQueue { get; }
        public string IncomingQueue { get; }
    }

    public interface IServiceConfig
    {
        public bool Enabled { get; }
        public string OutcomingQueue { get; }
        public string IncomingQueue { get; }
    }
}
