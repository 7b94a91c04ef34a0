/*
 * Stand-in for the service framework's hosting abstractions: hosted services with a timer, timer
 * settings, the clock, the console logger and the base class of the HTTP controllers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;

namespace Braroro.Elvovia.TC.Libs.Abstractions
{
    public static class Clock
    {
        public static DateTime Now => DateTime.Now;
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Util
{
    public interface ITimerOptions
    {
        TimeSpan DueTime { get; }

        TimeSpan Period { get; }
    }

    public class TimerOptions : ITimerOptions
    {
        public TimeSpan DueTime { get; set; }

        public TimeSpan Period { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting
{
    public interface IHostedService : Microsoft.Extensions.Hosting.IHostedService
    {
    }

    public abstract class HostedServiceBase : BackgroundService, IHostedService
    {
        private Timer timer;

        public override Task StartAsync(CancellationToken cancellationToken)
        {
            Logger.Info("Service started", nameof(StartAsync), this.GetType().Name);
            return base.StartAsync(cancellationToken);
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            this.timer?.Dispose();
            return base.StopAsync(cancellationToken);
        }

        protected void StartTimer(ITimerOptions options)
        {
            this.timer = new Timer(this.OnTimer, null, options.DueTime, options.Period);
        }

        protected virtual void OnTimerElapsed(object state)
        {
        }

        private void OnTimer(object state)
        {
            try
            {
                this.OnTimerElapsed(state);
            }
            catch (Exception ex)
            {
                Logger.Error("Timer work failed", ex);
            }
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Logging
{
    public static class Logger
    {
        public static void Debug(string message, string method = null, string className = null) => Write("DEBUG", message, method, className, null);

        public static void Debug(string message, Exception exception) => Write("DEBUG", message, null, null, exception);

        public static void Info(string message, string method = null, string className = null) => Write("INFO", message, method, className, null);

        public static void Info(string message, Exception exception) => Write("INFO", message, null, null, exception);

        public static void Warn(string message, string method = null, string className = null) => Write("WARN", message, method, className, null);

        public static void Warn(string message, Exception exception) => Write("WARN", message, null, null, exception);

        public static void Error(string message, string method = null, string className = null) => Write("ERROR", message, method, className, null);

        public static void Error(string message, Exception exception) => Write("ERROR", message, null, null, exception);

        private static void Write(string level, string message, string method, string className, Exception exception)
        {
            var origin = method == null ? string.Empty : $" [{(className == null ? string.Empty : className + ".")}{method}]";
            var detail = exception == null ? string.Empty : Environment.NewLine + exception;
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level}{origin} {message}{detail}");
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Hosting.AspNetCore
{
    public abstract class HostedControllerBase : ControllerBase
    {
    }
}
