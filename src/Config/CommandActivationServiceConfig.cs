/*
 * Enable switch and queue names for the command activation service.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.Config
{
    [ConfigSection("CommandActivationService")]
    public class CommandActivationServiceConfig : IServiceConfig
    {
        public bool Enabled { get; set; }
        public string OutcomingQueue { get; set; }
        public string IncomingQueue { get; set; }
    }
}
