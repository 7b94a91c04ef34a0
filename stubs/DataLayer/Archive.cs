/*
 * Stand-in for the traffic archive's data layer and its database: one JSON file (the Archive:File
 * setting; archive.json beside this folder is the sample), read on each query and written by the
 * plan update, so edits to it show without a restart. The agents answer from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Braroro.Elvovia.TC.Libs.DataLayer.Archive;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Controller;
using Braroro.Elvovia.TC.Libs.DataModels.UTCInterface;

namespace Braroro.Elvovia.TC.Libs.DataLayer.Archive
{
    public class ArchiveData
    {
        public List<Asset> Assets { get; set; } = new List<Asset>();

        /// <summary>
        /// Asset type to parameter name to key/value rows.
        /// </summary>
        public Dictionary<AssetType, Dictionary<string, List<Parameter>>> AssetParameters { get; set; } = new Dictionary<AssetType, Dictionary<string, List<Parameter>>>();
        public List<Measurement> Measurements { get; set; } = new List<Measurement>();
        public List<DiagnosticStatus> DiagnosticStatuses { get; set; } = new List<DiagnosticStatus>();
        public List<Alarm> Alarms { get; set; } = new List<Alarm>();

        /// <summary>
        /// Controller GUID to its supported commands.
        /// </summary>
        public Dictionary<string, List<SupportedCommand>> SupportedCommands { get; set; } = new Dictionary<string, List<SupportedCommand>>();
        public List<SignalGroupInfo> SignalGroups { get; set; } = new List<SignalGroupInfo>();
        public List<PlanInfo> Plans { get; set; } = new List<PlanInfo>();

        public HashSet<string> UidsOf(AssetType type) => this.Assets.Where(asset => asset.Type == type).Select(asset => asset.Uid).ToHashSet();
    }

    public sealed class ArchiveFile
    {
        private static readonly object Gate = new object();

        private readonly string path;

        public ArchiveFile(string path)
        {
            this.path = path ?? throw new ArgumentNullException(nameof(path));
        }

        public ArchiveData Read()
        {
            lock (Gate)
            {
                return JsonConvert.DeserializeObject<ArchiveData>(File.ReadAllText(this.path));
            }
        }

        public void Update(Action<ArchiveData> change)
        {
            lock (Gate)
            {
                var data = this.Read();
                change(data);
                File.WriteAllText(this.path, JsonConvert.SerializeObject(data, Formatting.Indented, new StringEnumConverter()));
            }
        }
    }

    public interface IAssetAgent
    {
        IEnumerable<Asset> Select(AssetType type);

        IEnumerable<Parameter> SelectParameteres(AssetType type, string name);
    }

    public class AssetAgent : IAssetAgent
    {
        private readonly ArchiveFile archive;

        public AssetAgent(ArchiveFile archive)
        {
            this.archive = archive;
        }

        public IEnumerable<Asset> Select(AssetType type) => this.archive.Read().Assets.Where(asset => asset.Type == type).ToList();

        public IEnumerable<Parameter> SelectParameteres(AssetType type, string name) =>
            this.archive.Read().AssetParameters.TryGetValue(type, out var byName) && byName.TryGetValue(name, out var rows)
                ? rows
                : new List<Parameter>();
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Measuring
{
    public interface IMeasurementAgent
    {
        IEnumerable<Measurement> SelectDataLakeMeasurement(DateTime from, DateTime to);
    }

    public class MeasurementAgent : IMeasurementAgent
    {
        private readonly ArchiveFile archive;

        public MeasurementAgent(ArchiveFile archive)
        {
            this.archive = archive;
        }

        /// <summary>
        /// Measurements taken after <paramref name="from"/>, up to and including <paramref name="to"/>.
        /// </summary>
        public IEnumerable<Measurement> SelectDataLakeMeasurement(DateTime from, DateTime to) =>
            this.archive.Read().Measurements.Where(measurement => measurement.MeasurementTime > from && measurement.MeasurementTime <= to).ToList();
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Diagnostic
{
    public interface IDiagnosticAgent
    {
        IEnumerable<DiagnosticStatus> Select(AssetType type);

        IEnumerable<DiagnosticStatus> SelectTLCWithPlans();
    }

    public class DiagnosticAgent : IDiagnosticAgent
    {
        private readonly ArchiveFile archive;

        public DiagnosticAgent(ArchiveFile archive)
        {
            this.archive = archive;
        }

        public IEnumerable<DiagnosticStatus> Select(AssetType type)
        {
            var data = this.archive.Read();
            var uids = data.UidsOf(type);
            return data.DiagnosticStatuses.Where(status => uids.Contains(status.AssociatedAsset)).ToList();
        }

        /// <summary>
        /// The controllers' statuses; in the archive they carry their plan parameters themselves.
        /// </summary>
        public IEnumerable<DiagnosticStatus> SelectTLCWithPlans() => this.Select(AssetType.AssetTypeTrafficLightController);
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Alarms
{
    public interface IAlarmAgent
    {
        IEnumerable<Alarm> Select(AssetType type);

        IEnumerable<Parameter> SelectParameter(AssetType type, int alarmId);
    }

    public class AlarmAgent : IAlarmAgent
    {
        private readonly ArchiveFile archive;

        public AlarmAgent(ArchiveFile archive)
        {
            this.archive = archive;
        }

        /// <summary>
        /// The current alarms of the assets of that type: every alarm the archive holds is current.
        /// </summary>
        public IEnumerable<Alarm> Select(AssetType type)
        {
            var data = this.archive.Read();
            var uids = data.UidsOf(type);
            return data.Alarms.Where(alarm => uids.Contains(alarm.AssociatedAsset)).ToList();
        }

        public IEnumerable<Parameter> SelectParameter(AssetType type, int alarmId) =>
            this.Select(type).Where(alarm => alarm.Id == alarmId).SelectMany(alarm => alarm.Parameters ?? new List<Parameter>()).ToList();
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.Omnia.Alarms
{
    /// <summary>
    /// Keys of the alarm parameters that name the asset (Id) and the alarm type (AlarmId).
    /// </summary>
    public enum AlarmParameterType
    {
        Id,
        AlarmId
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.ControllerSupportedCommands
{
    public interface ISupportedCommandsAgent
    {
        IEnumerable<SupportedCommand> Select(string controllerGuid);
    }

    public class SupportedCommandsAgent : ISupportedCommandsAgent
    {
        private readonly ArchiveFile archive;

        public SupportedCommandsAgent(ArchiveFile archive)
        {
            this.archive = archive;
        }

        public IEnumerable<SupportedCommand> Select(string controllerGuid) =>
            this.archive.Read().SupportedCommands.TryGetValue(controllerGuid, out var commands) ? commands : new List<SupportedCommand>();
    }
}

namespace Braroro.Elvovia.TC.Libs.DataLayer.UTCInterface
{
    public interface IUTCInterfaceAgent
    {
        IReadOnlyList<SignalGroupInfo> SelectSignalGroupInfos();

        IReadOnlyList<PlanInfo> SelectPlanInfos();

        IEnumerable<UpdatePlanResult> SelectUpdatePlan(UpdatePlanDto updatePlan);
    }

    public class UTCInterfaceAgent : IUTCInterfaceAgent
    {
        private readonly ArchiveFile archive;

        public UTCInterfaceAgent(ArchiveFile archive)
        {
            this.archive = archive;
        }

        public IReadOnlyList<SignalGroupInfo> SelectSignalGroupInfos() => this.archive.Read().SignalGroups;

        public IReadOnlyList<PlanInfo> SelectPlanInfos() => this.archive.Read().Plans;

        /// <summary>
        /// Replaces the controller's plan rows with the library's; answers "OK", or the reason it could not.
        /// </summary>
        public IEnumerable<UpdatePlanResult> SelectUpdatePlan(UpdatePlanDto updatePlan)
        {
            if (!this.archive.Read().UidsOf(AssetType.AssetTypeTrafficLightController).Contains(updatePlan.GUID))
            {
                return new[] { new UpdatePlanResult { StatusMessage = $"Controller <{updatePlan.GUID}> not found" } };
            }

            var rows = updatePlan.PlanLibrary.SelectMany(plan => ToPlanInfos(updatePlan.GUID, plan)).ToList();
            this.archive.Update(data =>
            {
                data.Plans.RemoveAll(row => row.ControllerGUID == updatePlan.GUID);
                data.Plans.AddRange(rows);
            });
            return new[] { new UpdatePlanResult { StatusMessage = "OK" } };
        }

        /// <summary>
        /// One row per stage, holding the plan's fields, the stage's and its stage times'; one row for a plan with no stage.
        /// </summary>
        private static IEnumerable<PlanInfo> ToPlanInfos(string controllerGuid, JObject plan)
        {
            var stages = plan["Stages"]?.Children<JObject>().ToList() ?? new List<JObject>();
            return (stages.Any() ? stages : new List<JObject> { new JObject() }).Select(stage =>
            {
                var row = (JObject)plan.DeepClone();
                row.Merge(stage);
                row.Merge(stage["StageTimes"]);
                var info = row.ToObject<PlanInfo>();
                info.ControllerGUID = controllerGuid;
                return info;
            });
        }
    }
}
