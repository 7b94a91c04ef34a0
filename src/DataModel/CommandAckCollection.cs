/*
 * Batch of command acknowledgements tagged with a type and a GUID, which are left out of the JSON
 * when null; the ack list starts empty rather than null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    public class CommandAckCollection : IData
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string Type { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string GUID { get; set; }

        public List<CommandAckData> CommandAcks { get; set; } = new List<CommandAckData>();
    }
}
