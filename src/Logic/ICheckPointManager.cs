/*
 * Contract for tracking when a task last sent data, read from and updated through a checkpoint
 * configuration.
 */
using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Config;
using System;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.Logic
{
    internal interface ICheckPointManager
    {
        ICheckPointOfSent Config { get; set; }
        DateTime CurrentLastSentTime { get; set; }

        DateTime GetLastSentTime();

        void UpdateData(DateTime taskExecutionTime, DateTime endTime);
    }
}
