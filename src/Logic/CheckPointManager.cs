/*
 * Persists a last-sent timestamp as a JSON key/value file next to the entry assembly. The
 * dictionary is loaded lazily on the first GetLastSentTime call. Config must be set before either
 * public method runs, because it supplies the file name, the key and the date format. UpdateData
 * writes the chosen time into the dictionary and saves the whole dictionary back, logging any
 * exception instead of rethrowing it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using Microsoft.Extensions.Options;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.Libs.IO;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Config;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.Logic
{
    class CheckPointManager : ICheckPointManager
    {
        private readonly IJsonSerializer jsonSerializer;
        private readonly IFileHelper fileHelper;

        /// <summary>
        /// Null until it is loaded from the file. It holds every key read from the file, not just
        /// the last-sent entry, so saving writes all of them back.
        /// </summary>
        protected IDictionary<string, string> checkPointData;

        public CheckPointManager(IJsonSerializer jsonSerializer, IFileHelper fileHelper)
        {
            this.jsonSerializer = jsonSerializer ?? throw new ArgumentNullException(nameof(jsonSerializer));
            this.fileHelper     = fileHelper ?? throw new ArgumentNullException(nameof(fileHelper));
        }

        public ICheckPointOfSent Config { get; set; }
        public DateTime CurrentLastSentTime { get; set; }

        public DateTime GetLastSentTime()
        {  
            if (checkPointData == null)
            {
                UpdateFromSource();
            }
            // A missing key means there is no checkpoint yet, which is reported as
            // DateTime.MinValue.
            if (!checkPointData.ContainsKey(Config.FieldLastSentTime))
            {
                return DateTime.MinValue;
            }
            // Parsed with DateTime.Parse under the current culture instead of with
            // FormatLastSentTime.
            return DateTime.Parse(checkPointData[Config.FieldLastSentTime]);
        }

        public void UpdateData(DateTime taskExecutionTime, DateTime endTime)
        {
            try
            {
                // An explicitly set CurrentLastSentTime wins. Otherwise the earlier of endTime and
                // taskExecutionTime is stored; for example, an endTime of 10:00 and a task time of
                // 10:05 saves 10:00.
                if (CurrentLastSentTime != default(DateTime))
                {
                    SetLastSentTime(CurrentLastSentTime);
                }
                else if (endTime < taskExecutionTime)
                {
                    SetLastSentTime(endTime);
                }
                else
                {
                    SetLastSentTime(taskExecutionTime);
                }

                jsonSerializer.SerializeFile(FilePath, checkPointData, JsonFormat.Indented);
                Logger.Debug($"Saved data in <{Config.Source}>");
            }
            catch (Exception ex)
            {
                Logger.Warn($"Unable save data in <{Config.Source}> for exception: " + ex.Message, ex);
            }
        }

        void UpdateFromSource()
        {
            checkPointData = new Dictionary<string, string>();
            if (fileHelper.FileExists(FilePath))
            {   
                foreach (var item in jsonSerializer.ReadFileSections(FilePath))
                {
                    // Each value is kept as its ToString text, whatever its JSON type.
                    checkPointData.Add(new KeyValuePair<string, string>(item.Key, item.Value.ToString()));
                    Logger.Debug($"\t{item.Key}: {checkPointData[item.Key]}");
                }

                Logger.Debug($"Data loaded from Source <{FilePath}>:");
                return;
            }
            
            Logger.Debug($"Source not exists: <{FilePath}>, data was not loaded...");
        }

        private void SetLastSentTime(DateTime lastSentTime) => checkPointData[Config.FieldLastSentTime] = lastSentTime.ToString(Config.FormatLastSentTime);

        /// <summary>
        /// Resolved again on each use from the entry assembly's directory plus Config.Source. The
        /// CodeBase URI path is unescaped first so that encoded characters such as spaces become
        /// real path characters.
        /// </summary>
        private string FilePath => fileHelper.Combine(fileHelper.GetDirectoryName(Uri.UnescapeDataString(new UriBuilder(Assembly.GetEntryAssembly().CodeBase).Path)), Config.Source);
    }
}
