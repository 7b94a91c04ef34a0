/*
 * Builds alignment records for detection units, detectors and traffic light controllers from the
 * asset store, and publishes them only when they differ from the last fully delivered batch or
 * when a daily send clock has passed. The base task calls GetDataByType once per asset type, and
 * each result is passed to SendData. Controller records also carry TIMEPLAN commands and a plan
 * library. Child objects are the detectors associated with an asset, plus signal groups for
 * controllers. Signal group and plan lookups are kept in a memory cache, and the detector list is
 * loaded lazily and dropped after every send so that each run reloads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Libs.DataLayer.Archive;
using Braroro.Elvovia.TC.Libs.DataLayer.ControllerSupportedCommands;
using Braroro.Elvovia.TC.Libs.DataLayer.UTCInterface;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Controller;
using Braroro.Elvovia.TC.Libs.DataModels.UTCInterface;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Config;
using Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel;
using Braroro.Elvovia.TC.Omnia.UTCInterface.PubSub;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.Tasks
{
    internal class TaskAlignment : TaskBase<AlignmentData>
    {
        /// <summary>
        /// Holds signal group infos for 30 minutes and plan infos for 1 minute, so controller data
        /// can lag the interface store by up to those intervals.
        /// </summary>
        private readonly MemoryCache cache = new MemoryCache(new MemoryCacheOptions());
        private readonly ITaskAlignmentConfig config;
        private readonly IUTCInterfaceAgent interfaceAgent;
        private readonly IMapperResolver mapper;

        private readonly IAssetAgent assetAgent;
        private readonly ISupportedCommandsAgent supportedCommandAgent;

        private List<Asset> detectorList;
        /// <summary>
        /// Loaded on first access in a run and reused for every asset after that; SendData sets the
        /// field to null. A failed load yields an empty list that is kept until that reset.
        /// </summary>
        private List<Asset> DetectorList => detectorList ?? (detectorList = GetDetectorList());

        /// <summary>
        /// Daily send times, taken from configuration on the first SendData call; each entry moves
        /// forward one day once it has passed.
        /// </summary>
        private List<DateTime> clocksOfSend;

        /// <summary>
        /// The last batch for which every message was accepted; a new batch that compares equal to
        /// it is not sent.
        /// </summary>
        private List<IData> lastSentData = new List<IData>();

        public TaskAlignment(IEvdavelBroker messageBroker, ITaskAlignmentConfig config,
            IUTCInterfaceAgent interfaceAgent, IMapperResolver mapper, IAssetAgent assetAgent,
            ISupportedCommandsAgent supportedCommandAgent, IJsonSerializer jsonSerializer) :
            base(messageBroker, jsonSerializer, config)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));

            this.interfaceAgent = interfaceAgent;
            this.mapper = mapper;
            this.assetAgent = assetAgent ?? throw new ArgumentNullException(nameof(assetAgent));
            this.supportedCommandAgent = supportedCommandAgent ?? throw new ArgumentException(nameof(supportedCommandAgent));
        }

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // When disabled, the base ExecuteAsync is never called, so its timer is not started
            // and no data is gathered.
            if (!config.Enabled)
            {
                Logger.Info("TaskAlignment is not enabled");

                return Task.CompletedTask;
            }

            return base.ExecuteAsync(cancellationToken);
        }

        public override IEnumerable<AlignmentData> GetDataByType(AssetType assetType)
        {
            // Controllers take a separate path because they carry commands and a plan library.
            if (assetType == AssetType.AssetTypeTrafficLightController)
                return GetTLCData();

            return assetAgent.Select(assetType)
                .Select(
                    asset => new AlignmentData
                    {
                        GUID = asset.Uid,
                        Code = asset.Code,
                        Description = asset.Description,
                        Type = asset.Type.GetTypeForSend(),
                        Model = asset.DeviceType,
                        GeoInfo = asset.Geometry.ToGeoInfoData(config.GeoInfoProjection),
                        LastUpdateTimeUTC = asset.LastUpdate.ToString(config.TimeToSendFormat),
                        ChildObjects = (assetType != AssetType.Detector) ? GetChildObjects(asset) : new List<ChildObjectData>(),
                        SupportedCommands = new List<SupportedCommand>()
                    })
                .ToList();
        }

        private List<AlignmentData> GetTLCData()
        {
            // The query is materialised before projection; the Cast lets the TLC subtype fill a
            // list of the base record type.
            return assetAgent.Select(AssetType.AssetTypeTrafficLightController)
                .ToList()
                .Select(
                    asset => new TLCAlignmentData
                    {
                        GUID = asset.Uid,
                        Code = asset.Code,
                        Description = asset.Description,
                        Type = asset.Type.GetTypeForSend(),
                        Model = asset.DeviceType,
                        GeoInfo = asset.Geometry.ToGeoInfoData(config.GeoInfoProjection),
                        LastUpdateTimeUTC = asset.LastUpdate.ToString(config.TimeToSendFormat),
                        ChildObjects = GetChildObjects(asset),
                        SupportedCommands = GetSupportedCommands(asset.Uid),
                        PlanLibrary = GetPlanLibrary(asset)
                    })
                .Cast<AlignmentData>()
                .ToList();
        }

        private IReadOnlyList<SignalGroupInfo> GetSignalGroupInfos()
        {
            // On a miss, the store is queried and the result is cached for 30 minutes under a
            // fixed key.
            if (!cache.TryGetValue("signalGroupInfos", out IReadOnlyList<SignalGroupInfo> signalGroupInfos))
            {
                signalGroupInfos = interfaceAgent.SelectSignalGroupInfos();
                cache.Set("signalGroupInfos", signalGroupInfos, TimeSpan.FromMinutes(30));
            }

            return signalGroupInfos;
        }

        private IReadOnlyList<PlanInfo> GetPlanInfos()
        {
            // Plans expire after 1 minute, so they are refreshed far more often than signal
            // groups.
            if (!cache.TryGetValue("planInfos", out IReadOnlyList<PlanInfo> planInfos))
            {
                planInfos = interfaceAgent.SelectPlanInfos();
                cache.Set("planInfos", planInfos, TimeSpan.FromMinutes(1));
            }

            return planInfos;
        }

        private List<TLCSignalGroupChildObjectData> GetSignalGroups(Asset asset)
        {
            // Non-controller assets have no signal groups, so GetChildObjects adds only detectors
            // for them.
            if (asset.Type != AssetType.AssetTypeTrafficLightController)
                return new List<TLCSignalGroupChildObjectData>();

            return GetSignalGroupInfos()
                .Where(p => p.ControllerGUID.Equals(asset.Uid))
                .Select(
                    s => new TLCSignalGroupChildObjectData("SIGNALGROUP", s.GUID)
                    {
                        Description = s.Description,
                        ProgressID = s.ProgressID
                    }).ToList();
        }

        private List<PlanData> GetPlanLibrary(Asset asset)
        {
            var infos = GetPlanInfos().Where(p => p.ControllerGUID.Equals(asset.Uid));
            if (!infos.Any()) { return new List<PlanData>(); }

            // Produces one PlanData per PlanGUID, with plan fields mapped from the group's first
            // row. Each row whose StageID is not blank becomes a stage, so three rows for one plan
            // with stage IDs "1", "2" and "" give one plan with two stages.
            return infos.GroupBy(p => p.PlanGUID)
                .Select(planInfos =>
                {
                    var planInfo = planInfos.First();
                    var plan = mapper.Map<PlanData>(planInfo);

                    foreach (var stageInfo in planInfos.Where(p => !string.IsNullOrWhiteSpace(p.StageID)))
                    {
                        var stage = mapper.Map<StageData>(stageInfo);
                        stage.StageTimes = mapper.Map<StageTimes>(stageInfo);
                        plan.Stages.Add(stage);
                    }

                    return plan;
                }).ToList();
        }

        protected override void SendData(List<AlignmentData> dataList)
        {
            if (clocksOfSend == null)
            {
                clocksOfSend = config.ClockToSend;
            }

            // Finds the first clock at or before now. For example, with 06:00 today, a run at
            // 06:05 gets index 0 and the clock moves to 06:00 tomorrow. If several clocks have
            // passed, only one is handled per run.
            var indexOfClockPassed = clocksOfSend.FindIndex(clock => clock <= DateTime.Now);
            if (indexOfClockPassed >= 0)
            {
                Logger.Info("Daily data trasmission at time <" + clocksOfSend[indexOfClockPassed].ToString(config.TimeToSendFormat) + "> ");
                // Emptying the last batch makes any non-empty list compare as changed, which
                // forces a full resend. An empty list still equals an empty last batch and sends
                // nothing.
                lastSentData.Clear();
                clocksOfSend[indexOfClockPassed] = clocksOfSend[indexOfClockPassed].AddDays(1);
            }

            // The comparison is ordered, so the same records in a different order count as
            // changed.
            if (!dataList.SequenceEqual(lastSentData.Cast<AlignmentData>(), new AlignmentDataComparer()))
            {
                base.SendData(dataList);
                // The batch is recorded only when every message was accepted, so a partial failure
                // leads to a resend on the next run.
                if (allDataSent)
                    lastSentData = new List<IData>(dataList);
            }
            else
            {
                Logger.Debug("No data changed...");
            }

            // Forces the next run to reload detectors from the store.
            detectorList = null;
        }

        private List<Asset> GetDetectorList()
        {
            try
            {
                var assets = assetAgent.Select(AssetType.Detector).ToList();

                Logger.Debug($"Got <{assets.Count}> Detector from db...");

                return assets;
            }
            catch (Exception ex)
            {
                // A load failure is logged, and the run goes on with no detector children.
                Logger.Warn("Error on getting Detectors:\n" + ex.Message, ex);

                return new List<Asset>();
            }
        }

        private List<ChildObjectData> GetChildObjects(Asset asset)
        {
            // Matches detectors whose AssociatedAssets entry, keyed by the asset's type name,
            // contains the asset's Uid, then appends its signal groups.
            return DetectorList
                .Where(
                    detector =>
                        detector.AssociatedAssets.TryGetValue(asset.Type.ToString(), out var associatedAssets) &&
                        associatedAssets.Any(associated => asset.Uid.Equals(associated)))
                .Select(child => new ChildObjectData(child.Type.GetTypeForSend(), child.Uid))
                .Concat(GetSignalGroups(asset))
                .ToList();
        }

        private List<SupportedCommand> GetSupportedCommands(string guid)
        {
            return supportedCommandAgent.Select(guid)
                .Where(c => c.CommandType.Equals("TIMEPLAN"))
                .ToList();
        }
    }
}
