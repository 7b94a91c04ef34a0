/*
 * Stand-in for the traffic archive's data models: assets, measurements, statuses, alarms, supported
 * commands, plans and signal groups, as the archive file (see DataLayer/Archive.cs) holds them.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Braroro.Elvovia.TC.Libs.DataModels.Geography;

namespace Braroro.Elvovia.TC.Libs.DataModels
{
    public enum AssetType
    {
        AssetTypeTrafficLightController = 1,
        DetectionUnit = 2,
        Detector = 3
    }

    public enum SampleType
    {
        Volume,
        Speed,
        Occupancy,
        Gap,
        Headway,
        Length
    }

    public class Asset
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public AssetType Type { get; set; }
        public string DeviceType { get; set; }
        public GeoInfo Geometry { get; set; }
        public DateTime LastUpdate { get; set; }

        /// <summary>
        /// Asset type name (as AssetType.ToString gives it) to the Uids of the associated assets.
        /// </summary>
        public Dictionary<string, HashSet<string>> AssociatedAssets { get; set; } = new Dictionary<string, HashSet<string>>();
    }

    public class Measurement
    {
        public DateTime MeasurementTime { get; set; }

        /// <summary>
        /// The detector's Id, as text.
        /// </summary>
        public string AssociatedAsset { get; set; }
        public bool IsClassified { get; set; }
        public List<Classification> Classifications { get; set; }
        public List<Sample> Samples { get; set; }
    }

    public class Classification
    {
        public string UId { get; set; }
        public List<Sample> Samples { get; set; }
    }

    public class Sample
    {
        public double? Value { get; set; }

        /// <summary>
        /// Seconds.
        /// </summary>
        public int Period { get; set; }
        public int Accuracy { get; set; }
        public SampleDefinition Type { get; set; }
    }

    public class SampleDefinition
    {
        public SampleType Type { get; set; }
    }

    public class Parameter
    {
        public string Key { get; set; }
        public object Value { get; set; }
    }

    public class DiagnosticStatus
    {
        /// <summary>
        /// The asset's Uid.
        /// </summary>
        public string AssociatedAsset { get; set; }
        public DateTime StatusTime { get; set; }
        public string Status { get; set; }
        public List<Parameter> Parameters { get; set; }
    }

    public class Alarm
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// The asset's Uid.
        /// </summary>
        public string AssociatedAsset { get; set; }
        public DateTime StartTime { get; set; }
        public List<Parameter> Parameters { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataModels.Extensions
{
    public static class ParameterExtensions
    {
        public static int? ToInt(this Parameter parameter) =>
            int.TryParse(parameter.Value?.ToString(), out var value) ? value : null;

        public static T? ToEnum<T>(this Parameter parameter) where T : struct, Enum =>
            Enum.TryParse<T>(parameter.Value?.ToString(), out var value) ? value : null;
    }
}

namespace Braroro.Elvovia.TC.Libs.DataModels.Geography
{
    public class GeoInfo
    {
        public GeoPoint Point { get; set; }

        public GeoPoint GetPoint() => this.Point;
    }

    public class GeoPoint
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataModels.Controller
{
    public class SupportedCommand
    {
        public string CommandType { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataModels.UTCInterface
{
    /// <summary>
    /// One row per stage of a controller's plan; a plan with no stage has one row with a blank StageID.
    /// </summary>
    public class PlanInfo
    {
        public string ControllerGUID { get; set; }
        public string PlanGUID { get; set; }
        public string PlanId { get; set; }
        public string PlanName { get; set; }
        public string PlanMode { get; set; }
        public string PlanType { get; set; }
        public string IsCustomizable { get; set; }
        public string CycleLength { get; set; }
        public string CycleOffset { get; set; }
        public string MaxDynamic { get; set; }
        public string StageID { get; set; }
        public string StageName { get; set; }
        public string StageType { get; set; }
        public string StageOptionalFlag { get; set; }
        public string StageEnabledFlag { get; set; }
        public string StageBase64Image { get; set; }
        public string StageImageUrl { get; set; }
        public string Duration { get; set; }
        public string MinDuration { get; set; }
        public string MaxDuration { get; set; }
    }

    public class SignalGroupInfo
    {
        public string ControllerGUID { get; set; }
        public string GUID { get; set; }
        public string Description { get; set; }
        public string ProgressID { get; set; }
    }

    public class UpdatePlanDto
    {
        public string CommandID { get; set; }

        /// <summary>
        /// The controller's GUID.
        /// </summary>
        public string GUID { get; set; }

        /// <summary>
        /// Plans shaped as the registry returns them: plan fields, Stages, and in each stage its StageTimes.
        /// </summary>
        public List<JObject> PlanLibrary { get; set; }
    }

    public class UpdatePlanResult
    {
        public string StatusMessage { get; set; }
    }
}
