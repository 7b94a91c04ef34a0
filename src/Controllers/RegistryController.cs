/*
 * Builds the registry of traffic light controllers: every controller asset becomes one alignment
 * record with its geometry, last update, child objects, time-plan commands and plan library.
 * Detector, signal group and plan lists come from agent queries kept in the shared memory cache,
 * so one request reuses them across all controllers while the cache entries last. Supported
 * commands are queried for each controller on every request. The finished list is serialized to
 * indented JSON and the resulting string is what the action returns inside the 200 response.
 */
using AutoMapper;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Libs.DataLayer.Archive;
using Braroro.Elvovia.TC.Libs.DataLayer.ControllerSupportedCommands;
using Braroro.Elvovia.TC.Libs.DataLayer.UTCInterface;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.UTCInterface;
using Braroro.Elvovia.TC.Libs.Hosting.AspNetCore;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Config;
using Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel;
using Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.Controllers
{
    public class RegistryController : HostedControllerBase
    {
        private readonly IAssetAgent assetAgent;
        private readonly ISupportedCommandsAgent supportedCommandsAgent;
        private readonly IUTCInterfaceAgent interfaceAgent;
        private readonly ITaskAlignmentConfig config;
        private readonly IMapperResolver mapper;
        /// <summary>
        /// Memory cache shared across requests; this class uses the keys "signalGroupInfos",
        /// "planInfos" and "detectors", so any other user of the same keys would see or replace
        /// these lists.
        /// </summary>
        private readonly IMemoryCache cache;
        private readonly IJsonSerializer jsonSerializer;

        public RegistryController(IAssetAgent assetAgent, ISupportedCommandsAgent supportedCommandsAgent,
            IUTCInterfaceAgent interfaceAgent, ITaskAlignmentConfig config, IMapperResolver mapper, IMemoryCache cache,
            IJsonSerializer jsonSerializer)
        {
            this.assetAgent = assetAgent;
            this.supportedCommandsAgent = supportedCommandsAgent;
            this.interfaceAgent = interfaceAgent;
            this.config = config;
            this.mapper = mapper;
            this.cache = cache;
            this.jsonSerializer = jsonSerializer;
        }

        /// <summary>
        /// Get task alignment
        /// </summary>
        /// <response code="200">Return traffic light controller alignment</response>
        [HttpGet()]
        [EnableCors("allowAny")]
        [Route("api/getTrafficLightController")]
        [Consumes("application/json")]
        [ProducesResponseType(typeof(List<TLCAlignmentData>), StatusCodes.Status200OK)]
        public ActionResult<List<TLCAlignmentData>> GetTrafficLightController()
        {
            // The asset list is materialized before mapping, so each controller is mapped once,
            // and each mapping makes its own supported-commands query and reads the cached lists.
            var dataToSend = assetAgent.Select(Libs.DataModels.AssetType.AssetTypeTrafficLightController)
               .ToList()
               .Select(asset =>
               {
                   return new TLCAlignmentData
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
                   };
               })
               .ToList();

            // The content is the already serialized string, not the list, so the output uses the
            // serializer's indented format rather than the MVC output formatters.
            return Ok(jsonSerializer.Serialize(dataToSend, JsonFormat.Indented));
        }

        private List<ChildObjectData> GetChildObjects(Asset asset)
        {
            // A detector belongs to the controller only when its AssociatedAssets has an entry
            // keyed by the controller's type name and that entry lists the controller's Uid;
            // signal groups are appended after the detectors.
            return GetDetectorList()
                .Where(detector =>
                    detector.AssociatedAssets.TryGetValue(asset.Type.ToString(), out var associatedList) &&
                    associatedList.Any(associated => asset.Uid.Equals(associated)))
                .Select(child => new ChildObjectData(child.Type.GetTypeForSend(), child.Uid))
                .Concat(GetSignalGroups(asset))
                .ToList();
        }

        private IReadOnlyList<SignalGroupInfo> GetSignalGroupInfos()
        {
            // On a miss or after expiry the list is reloaded from the interface agent; with a
            // one-second lifetime a long request can see the entry expire and reload partway
            // through.
            if (!cache.TryGetValue("signalGroupInfos", out IReadOnlyList<SignalGroupInfo> signalGroupInfoList))
            {
                signalGroupInfoList = interfaceAgent.SelectSignalGroupInfos();
                cache.Set("signalGroupInfos", signalGroupInfoList, TimeSpan.FromSeconds(1));
            }

            return signalGroupInfoList;
        }

        private IReadOnlyList<PlanInfo> GetPlanInfos()
        {
            if (!cache.TryGetValue("planInfos", out IReadOnlyList<PlanInfo> planInfoList))
            {
                planInfoList = interfaceAgent.SelectPlanInfos();
                cache.Set("planInfos", planInfoList, TimeSpan.FromSeconds(1));
            }

            return planInfoList;
        }

        private List<PlanData> GetPlanLibrary(Asset asset)
        {
            // The filter is deferred, so Any and the later GroupBy each enumerate the cached list.
            var planInfoList = GetPlanInfos().Where(p => p.ControllerGUID.Equals(asset.Uid));

            if (!planInfoList.Any())
                return new List<PlanData>();

            // Rows are grouped by plan: for plan P with rows (stage S1), (stage S2) and (blank
            // stage), one PlanData is mapped from the first row and gets two stages, S1 and S2.
            return planInfoList.GroupBy(p => p.PlanGUID)
                .Select(planInfos =>
                {
                    var planInfo = planInfos.First();
                    var planData = mapper.Map<PlanData>(planInfo);

                    // Rows with a blank StageID only carry plan data and add no stage; plan-level
                    // fields always come from the first row of the group.
                    foreach (var more in planInfos.Where(p => !string.IsNullOrWhiteSpace(p.StageID)))
                    {
                        var stageData = mapper.Map<StageData>(more);
                        // Stage times are mapped from the same row in a separate step, after the
                        // stage itself.
                        stageData.StageTimes = mapper.Map<StageTimes>(more);

                        planData.Stages.Add(stageData);
                    }

                    return planData;
                })
                .ToList();
        }

        private List<Asset> GetDetectorList()
        {
            // Detectors are kept for one minute, so a newly added or changed detector can take up
            // to a minute to show up as a child object.
            if (!cache.TryGetValue("detectors", out List<Asset> detectorsList))
            {
                detectorsList = assetAgent.Select(Libs.DataModels.AssetType.Detector).ToList();

                // Logged only when the database is actually read.
                Logger.Debug($"Got <{detectorsList.Count}> Detector from db...");

                cache.Set("detectors", detectorsList, TimeSpan.FromMinutes(1));
            }

            return detectorsList;
        }

        private List<Libs.DataModels.Controller.SupportedCommand> GetSupportedCommands(string guid)
        {
            // Only commands whose CommandType equals "TIMEPLAN" exactly, case-sensitively, are
            // kept; the result is not cached.
            return supportedCommandsAgent.Select(guid)
                .Where(c => c.CommandType.Equals("TIMEPLAN"))
                .ToList();
        }

        private List<TLCSignalGroupChildObjectData> GetSignalGroups(Asset asset)
        {
            // Non-controller assets get no signal groups; the endpoint only passes controllers, so
            // this check always passes there.
            if (asset.Type != Libs.DataModels.AssetType.AssetTypeTrafficLightController)
                return new List<TLCSignalGroupChildObjectData>();
            
            return GetSignalGroupInfos()
                .Where(p => p.ControllerGUID.Equals(asset.Uid))
                .Select(s => new TLCSignalGroupChildObjectData("SIGNALGROUP", s.GUID)
                { 
                    Description = s.Description,
                    ProgressID = s.ProgressID
                })
                .ToList();
        }
    }
}
