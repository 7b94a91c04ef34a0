/*
 * Converts measurement, diagnostic, alarm and geography objects into the string-based DTOs sent
 * outward, and supplies the list equality and hashing helpers used by the DTO classes. Most
 * conversions turn a missing key or value into null or an empty result instead of throwing;
 * GetAssetGUID throws when its key is absent. Numeric status ids are turned into enum names chosen
 * by asset type, and samples become key/value LookupString entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Elvovia.TC.Libs.DataLayer.Omnia.Alarms;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Extensions;
using Braroro.Elvovia.TC.Libs.DataModels.Geography;
using Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel.Enums;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    internal static class DataModelExtensions
    {
        /// <summary>
        /// True when both references are the same, including both null, and false when only one is
        /// null; otherwise compares element by element with each element's Equals, so order
        /// matters.
        /// </summary>
        public static bool ContentEquals<T>(this List<T> list, List<T> other) =>
            list == other || list != null && other != null && list.SequenceEqual(other);

        /// <summary>
        /// Folds each element's hash into a running value that starts at 0, so both a null list and
        /// an empty list hash to 0 and reordering changes the result.
        /// </summary>
        public static int ContentHashCode<T>(this List<T> list) =>
            list?.Aggregate(0, (hash, item) => HashCode.Combine(hash, item)) ?? 0;

        /// <summary>
        /// Maps asset types to the labels sent outward; any other value becomes "UNDEFINED".
        /// </summary>
        public static string GetTypeForSend(this AssetType type)
        {
            switch (type)
            {
                case AssetType.AssetTypeTrafficLightController: return "TRAFFIC_LIGHT_CONTROLLER";
                case AssetType.DetectionUnit: return "DETECTION_UNIT";
                case AssetType.Detector: return "DETECTOR";
                default: return "UNDEFINED";
            }
        }

        /// <summary>
        /// Returns a GeoInfoData with all properties null when the geometry or its point is
        /// missing; otherwise copies the point's coordinates and labels them with the given
        /// projection.
        /// </summary>
        public static GeoInfoData ToGeoInfoData(this GeoInfo geometry, string geoInfoProjection)
        {
            if (geometry?.GetPoint() == null)
                return new GeoInfoData();

            return new GeoInfoData()
            {
                Projection = geoInfoProjection,
                Latitude = geometry.GetPoint().Latitude,
                Longitude = geometry.GetPoint().Longitude
            };
        }

        /// <summary>
        /// Each sample becomes a LookupString, and the accuracy of the first sample is appended;
        /// First throws on an empty list. LookupString doesn't override Equals, so Union removes
        /// duplicates only by reference, and the nulls from skipped samples or a missing accuracy
        /// are filtered out afterwards.
        /// </summary>
        public static List<LookupString> ToClassData(this List<Sample> samples)
        {
            return samples.Select(sample => sample.ToLookupString())
                .Union(new LookupString[] { samples.First().GetAccuracy() }).Where(sample => sample != null)
                .ToList();
        }

        public static LookupString ToLookupString(this Sample sample)
        {
            // A sample with a null value, or a value that prints as "-1", produces no entry.
            if (sample.Value != null && sample.Value.ToString() != "-1")
            {
                // Volume is scaled to an hourly rate with integer division: for example, a value
                // of 30 over a period of 300 gives 30 * 3600 / 300 = 360. Unlisted sample types
                // give null.
                return sample.Type.Type switch
                {
                    SampleType.Volume => new LookupString("VOLUME", (((int) sample.Value) * 3600 / sample.Period).ToString()),
                    SampleType.Speed => new LookupString("SPEED", sample.Value.ToString()),
                    SampleType.Occupancy => new LookupString("OCCUPANCY", sample.Value.ToString()),
                    SampleType.Gap => new LookupString("GAP", sample.Value.ToString()),
                    SampleType.Headway => new LookupString("HEADWAY", sample.Value.ToString()),
                    SampleType.Length => new LookupString("LENGTH", sample.Value.ToString()),
                    _ => null,
                };
            }
            return null;
        }

        public static LookupString GetAccuracy(this Sample sample)
        {
            // An accuracy of -1 gives null, which ToClassData then drops.
            return sample.Accuracy != -1
                ? new LookupString("ACCURACY", sample.Accuracy.ToString())
                : null;
        }

        public static string GetMeasurementPeriod(this Measurement measurement)
        {
            if (measurement == null)
                return null;

            // Classified measurements take the period of the first sample of the first
            // classification; other measurements take it from their first sample. The result is
            // null when any link in that chain is missing.
            return measurement.IsClassified ? measurement.Classifications?.FirstOrDefault()?.Samples?.FirstOrDefault()?.Period.ToString() : measurement.Samples?.FirstOrDefault()?.Period.ToString();
        }

        public static string GetAssetGUID(this List<Parameter> parameters)
        {
            // Throws when no Id parameter exists or its value is null; otherwise the same lookup
            // is run again and its text is returned.
            if(parameters.FirstOrDefault(param => param.Key == AlarmParameterType.Id.ToString())?.Value?.ToString() == null)
            {
                throw new ArgumentNullException("Missing AssetGUID");
            }
            return parameters.FirstOrDefault(param => param.Key == AlarmParameterType.Id.ToString())?.Value?.ToString();
        }

        public static string GetAlarmType(this List<Parameter> parameters)
        {
            // Returns null when there is no AlarmId parameter.
            return parameters.FirstOrDefault(param => param.Key == AlarmParameterType.AlarmId.ToString())?.Value?.ToString();
        }

        public static List<ParameterData> GetAlarmParameters(this List<Parameter> parameters)
        {
            // Id and AlarmId are left out because GetAlarms carries them in their own AlarmData
            // fields; every other parameter is passed on with its value as text.
            return parameters
                .Where(param => param.Key != AlarmParameterType.Id.ToString() &&
                    param.Key != AlarmParameterType.AlarmId.ToString())
                .Select(param => new ParameterData(param.Key, param.Value?.ToString()))
                .ToList();
        }

        public static ParameterData ToParameterData(this Parameter param, AssetType assetType)
        {
            // A null parameter, key or value gives null. A key not listed below gives a
            // ParameterData whose Value is null, which GetStatusParameters filters out.
            if (param?.Key != null && param?.Value != null)
            {
                return new ParameterData(param.Key, param.Key switch
                {
                    "STATUS" => MapStatusId(assetType, param.ToInt() ?? 0),
                    "OPERATING_MODE" => param.ToEnum<ControllerOperatingModeType>()?.ToString(),
                    "CUSTOM_MODE" => param.Value.ToString(),
                    "PLAN_TYPE" => param.Value.ToString(),
                    "PLAN" => param.Value.ToString(),
                    "PLAN_PROGRESSID" => param.Value.ToString(),
                    _ => null,
                });
            }
            return null;
        }

        /// <summary>
        /// The same status number is read as a different enum for each asset type, and a number
        /// with no named member prints as the number itself. When ToInt yields null, status 0 is
        /// mapped.
        /// </summary>
        private static string MapStatusId(AssetType assetType, int statusId)
        {
            return assetType switch
            {
                AssetType.AssetTypeTrafficLightController => ((ControllerStatusType)statusId).ToString(),
                AssetType.DetectionUnit => ((DetectionUnitStatusType)statusId).ToString(),
                AssetType.Detector => ((DetectorStatusType)statusId).ToString(),
                _ => null,
            };
        }

        public static List<ParameterData> GetStatusParameters(this DiagnosticStatus diagnosticStatus, AssetType assetType)
        {
            // A null parameter list gives an empty list; null entries and entries with a null
            // value are dropped.
            var parameters = diagnosticStatus.Parameters?
                .Select(param => param.ToParameterData(assetType))
                .Where(a => a != null && a.Value != null).ToList();

            return parameters ?? new List<ParameterData>();
        }

        public static List<AlarmData> GetAlarms(this List<Alarm> currentAlarms, string timeToSendFormat)
        {
            // Each start time is converted to UTC before it is formatted with the given format
            // string.
            return currentAlarms.Select(currentAlarm => new AlarmData
            {
                GUID = currentAlarm.Uid,
                Type = GetAlarmType(currentAlarm.Parameters),
                Code = currentAlarm.Code,
                StartTime = currentAlarm.StartTime.ToUniversalTime().ToString(timeToSendFormat),
                Description = currentAlarm.Description,
                AlarmParameters = GetAlarmParameters(currentAlarm.Parameters)
            }).ToList();
        }
    }
}
