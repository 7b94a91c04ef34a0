/*
 * Base for hosted tasks that periodically gather records per asset type and publish each one to a
 * broker queue. ExecuteAsync starts a timer with the configured interval. Each tick collects
 * records through the subclass's GetDataByType, writes a JSON snapshot per type, and hands the
 * combined list to SendData. The allDataSent flag lets subclasses tell whether every message of
 * the last send was accepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Config;
using Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel;
using Braroro.Elvovia.TC.Omnia.UTCInterface.PubSub;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.Tasks
{
    internal abstract class TaskBase<TData> : HostedServiceBase
        where TData : IData
    {
        protected readonly IEvdavelBroker messageBroker;
        protected readonly IJsonSerializer jsonSerializer;

        private readonly ITaskBaseConfig config;

        protected ITimerOptions timerSend;

        protected DateTime taskExecutionTime;

        /// <summary>
        /// True only if every Send in the last SendData call returned true; an empty list leaves it
        /// true.
        /// </summary>
        protected bool allDataSent;


        public TaskBase(IEvdavelBroker messageBroker, IJsonSerializer jsonSerializer, ITaskBaseConfig config)
        {
            this.messageBroker = messageBroker ?? throw new ArgumentNullException(nameof(messageBroker));
            this.jsonSerializer = jsonSerializer ?? throw new ArgumentNullException(nameof(jsonSerializer));
            this.config = config ?? throw new ArgumentNullException(nameof(config));
        }

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            StartTimer(config.TimerInterval);
            return Task.CompletedTask;
        }

        protected override void OnTimerElapsed(object state)
        {
            Logger.Info("Work has been started. Getting data...", nameof(OnTimerElapsed), GetType().Name);

            taskExecutionTime = DateTime.Now;
            var datas = new List<TData>();
            // Types are handled in this fixed order, and the combined list keeps that order, which
            // matters to subclasses that compare batches in sequence.
            foreach (var assetType in new[] { AssetType.DetectionUnit, AssetType.Detector, AssetType.AssetTypeTrafficLightController })
            {
                // A failure for one type is logged and the remaining types still run; that type's
                // records are then missing from this tick's batch.
                try
                {
                    var list = GetDataByType(assetType).ToList();

                    Logger.Info($"Total elaborated {list.Count} record of type {assetType}");

                    // The path is relative to the working directory, and each task and asset type
                    // overwrites its own file each run. Because this happens before AddRange, a
                    // write failure also drops that type's records.
                    Directory.CreateDirectory("./Data");
                    File.WriteAllText($"Data/{GetType().Name}_{assetType}_last.json", jsonSerializer.Serialize(list, JsonFormat.Indented));

                    datas.AddRange(list);
                }
                catch (Exception ex)
                {
                    Logger.Error($"Error on processing asset datas type {assetType}", ex);
                }
            }

            SendData(datas);

            Logger.Info($"Work has been done. Got data.Tot: <{datas.Count}> ", nameof(OnTimerElapsed), GetType().Name);
        }

        protected virtual void SendData(List<TData> dataList)
        {
            // Set to true first, then cleared by any rejected message, so it reflects only this
            // call.
            allDataSent = true;
            foreach (var data in dataList)
            {
                if (messageBroker.Send(config.OutcomingQueue, data))
                {
                    Logger.Debug("Sended data: type=<" + data.Type + "> GUID=<" + data.GUID + ">",
                        nameof(SendData) + "<" + data.Type + ">", GetType().Name);
                }
                else
                {
                    allDataSent = false;
                    Logger.Warn("Data not sended: type=<" + data.Type + "> GUID=<" + data.GUID + "> JSON=\n\n" + jsonSerializer.Serialize(data) + "\n",
                        nameof(SendData) + "<" + data.Type + ">");
                }
            }
        }

        public abstract IEnumerable<TData> GetDataByType(AssetType assetType);
    }
}
