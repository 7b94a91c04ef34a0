/*
 * Builds per-asset status records for one asset type by matching diagnostic statuses and current
 * alarms from the data layer against the asset list. Each diagnostic status tied to an asset
 * yields one StatusData that carries all of that asset's alarms. Its last-update time is the
 * latest of those alarm start times and the status time. Data-layer failures are logged and
 * replaced by empty lists, and a failure on one status or asset is logged and skipped, so the rest
 * of the batch is still built. GetDataByType overrides the base task member, and SendData passes
 * lists straight to the base implementation.
 */
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataLayer.Archive;
using Braroro.Elvovia.TC.Libs.DataLayer.Diagnostic;
using Braroro.Elvovia.TC.Libs.DataModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.DataLayer.Alarms;
using Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel;
using Braroro.Elvovia.TC.Omnia.UTCInterface.PubSub;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Config;
using System.Threading;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Logic;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.Tasks
{
    internal class TaskStatus : TaskBase<StatusData>
    {
        #region Private Fields

        private readonly ITaskStatusConfig config;
        private readonly IAssetAgent assetAgent;
        private readonly IDiagnosticAgent diagnosticAgent;
        private readonly IAlarmAgent alarmAgent;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskStatus"/> class.
        /// </summary>
        /// <param name="messageBroker"></param>
        /// <param name="jsonSerializer"></param>
        /// <param name="config"></param>
        /// <param name="assetAgent"></param>
        /// <param name="diagnosticAgent"></param>
        /// <param name="alarmAgent"></param>
        /// <param name="checkPointManager"></param>
        /// <exception cref="ArgumentNullException">
        /// config
        /// or
        /// assetAgent
        /// or
        /// diagnosticAgent
        /// or
        /// alarmAgent
        /// </exception>
        public TaskStatus(IEvdavelBroker messageBroker,
            IJsonSerializer jsonSerializer, ITaskStatusConfig config,
            IAssetAgent assetAgent, IDiagnosticAgent diagnosticAgent,
            IAlarmAgent alarmAgent, ICheckPointManager checkPointManager) : base(messageBroker, jsonSerializer, config)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.assetAgent = assetAgent ?? throw new ArgumentNullException(nameof(assetAgent));
            this.diagnosticAgent = diagnosticAgent ?? throw new ArgumentNullException(nameof(diagnosticAgent));
            this.alarmAgent = alarmAgent ?? throw new ArgumentNullException(nameof(alarmAgent));
        }

        #endregion Public Constructors


        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // When disabled, the base ExecuteAsync never runs.
            if (!config.Enabled)
            {
                Logger.Info($"TaskStatus is not enabled");
                return Task.CompletedTask;
            }
            return base.ExecuteAsync(cancellationToken);

        }

        public override IEnumerable<StatusData> GetDataByType(AssetType assetType)
        {
            var datas = new List<StatusData>();
            // Both queries run once per call, before the loop, so matching to each asset happens
            // in memory. An asset with alarms but no diagnostic status gets no record.
            var diagnosticStatuses = GetDiagnosticStatusByAssetType(assetType);
            var currentAlarmsByType = GetAlarmByAssetType(assetType);


            var assets = assetAgent.Select(assetType);
            foreach (var asset in assets)
            {
                try
                {
                    // Matching uses Equals on AssociatedAsset, so a null AssociatedAsset throws
                    // here and is caught by the outer per-asset handler, which skips the whole
                    // asset.
                    diagnosticStatuses.Where(d => d.AssociatedAsset.Equals(asset.Uid)).ToList().ForEach(diagnosticStatus =>
                    {
                        try
                        {
                            var currentAssetAlarms = currentAlarmsByType.Where(currentAlarm => currentAlarm.AssociatedAsset.Equals(asset.Uid)).ToList();
                            // Times are converted to UTC before comparing, and the status time is
                            // always in the sequence, so Max has a value even for an asset with no
                            // alarms. Example: alarms starting at 08:00Z and 09:30Z with a status
                            // at 09:00Z give 09:30Z.
                            var maxDate = currentAssetAlarms.Select(a => a.StartTime.ToUniversalTime()).Concat(new[] {diagnosticStatus.StatusTime.ToUniversalTime() }).Max();
                            datas.Add(new StatusData()
                            {
                                LastUpdateTimeUTC = maxDate.ToString(config.TimeToSendFormat),
                                Type = asset.Type.GetTypeForSend(),
                                GUID = asset.Uid,
                                StatusParameters = diagnosticStatus.GetStatusParameters(assetType),
                                Alarms = currentAssetAlarms.GetAlarms(config.TimeToSendFormat),
                            });
                        }
                        catch (Exception ex)
                        {
                            // Only this status's record is skipped; other statuses of the same
                            // asset are still processed.
                            Logger.Warn(
                                $"Error on processing status <{diagnosticStatus?.StatusTime.ToString(config.TimeToSendFormat)}> for asset [TYPE: <{assetType}>, GUID: <{asset.Uid}>]:\n{ex.Message}",
                                ex);
                        }

                        Logger.Debug($"Single data: [Asset: <{asset.Uid}>, Status: <{diagnosticStatus.Status}>, Time: <{diagnosticStatus.StatusTime.ToString(config.TimeToSendFormat)}>]");
                    });
                    Logger.Debug($"Elaborated <{assetType}> with GUID: <{asset.Uid}>");
                }
                catch (Exception ex)
                {
                    // Catches failures outside the per-status handler, such as the filter above,
                    // and moves on to the next asset.
                    Logger.Warn(
                        $"Error on processing asset [TYPE: <{assetType}>, GUID: <{asset.Uid}>]:\n{ex.Message}",
                        ex);
                }
            }
            return datas;
        }

        protected override void SendData(List<StatusData> dataList)
        {
            base.SendData(dataList);
        }

        private List<DiagnosticStatus> GetDiagnosticStatusByAssetType(AssetType assetType)
        {
            try
            {
                // Traffic light controllers are read through SelectTLCWithPlans instead of the
                // per-type Select.
                var diagnosticStatus = assetType != AssetType.AssetTypeTrafficLightController
                    ? diagnosticAgent.Select(assetType).ToList()
                    : diagnosticAgent.SelectTLCWithPlans().ToList();
                Logger.Debug(
                    $"Got <{diagnosticStatus.Count}> diagnostic status for <{assetType}> data from db...");

                return diagnosticStatus;
            }
            catch (Exception ex)
            {
                Logger.Warn(
                    $"Error on getting DiagnosticStatus for asset type <{assetType}>:\n{ex.Message}",
                    ex);
                // An empty list means no StatusData at all for this asset type on this call.
                return new List<DiagnosticStatus>();
            }
        }

        private List<Alarm> GetAlarmByAssetType(AssetType assetType)
        {
            try
            {
                var alarmList = alarmAgent.Select(assetType).ToList();
                foreach (var alarm in alarmList)
                {
                    // One SelectParameter query runs per alarm; if any of them throws, the whole
                    // alarm list for the type is dropped.
                    alarm.Parameters = alarmAgent.SelectParameter(assetType, alarm.Id).ToList();
                }
                Logger.Debug(
                    $"Got <{alarmList.Count}> alarms for <{assetType}> from db...");

                return alarmList;
            }
            catch (Exception ex)
            {
                Logger.Warn(
                    $"Error on getting Alarms for asset type <{assetType}>:\n{ex.Message}",
                    ex);
                // With an empty alarm list, statuses are still sent, with no alarms and a
                // last-update time taken from the status alone.
                return new List<Alarm>();
            }
        }
    }
}
