/*
 * Builds measurement messages for detectors that are linked to assets of a given type, over a
 * window that starts at the last sent checkpoint and spans a configured number of days.
 * GetDataByType fixes that window, then reads detectors and their measurements (keyed by detector
 * id) through cached lazy properties. A set of detector ids keeps each detector to one emission
 * per send cycle. SendData forwards to the base, records the newest sent timestamp, and advances
 * the checkpoint once all data went out. It then clears the detector, measurement and sent-id
 * caches so the next cycle reloads them.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.DataLayer.Archive;
using Braroro.Elvovia.TC.Libs.DataLayer.Measuring;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Config;
using Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Logic;
using Braroro.Elvovia.TC.Omnia.UTCInterface.PubSub;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.Tasks
{
	internal class TaskMeasurement : TaskBase<MeasurementData>
	{
		private readonly ITaskMeasurementConfig config;
		private readonly IAssetAgent assetAgent;
		private readonly IMeasurementAgent measurementAgent;
		private readonly ICheckPointManager checkPointManager;
		
		/// <summary>
		/// Loaded once for the task's lifetime; unlike the detector and measurement caches,
		/// SendData never resets it.
		/// </summary>
		private Dictionary<string, string> classMap;
		private Dictionary<string, string> ClassMap
		{
			get
			{
				if (classMap == null)
					classMap = GetClassMap();
				return classMap;
			}
		}
		private List<Asset> detectorList;
		private List<Asset> DetectorList
		{
			get
			{
				if (detectorList == null)
					detectorList = GetDetectorList();
				return detectorList;
			}
		}
		/// <summary>
		/// Built for the startSentTime to endSentTime window, so it must first be read after
		/// GetDataByType sets those fields; reading it earlier would cache the wrong window.
		/// </summary>
		private Dictionary<int, List<Measurement>> measurementList;
		private Dictionary<int, List<Measurement>> MeasurementList
		{
			get
			{
				if (measurementList == null)
					measurementList = GetMeasurementList();
				return measurementList;
			}
		}
		/// <summary>
		/// Ids of detectors already turned into messages this cycle, so a detector linked to
		/// several assets is emitted only once.
		/// </summary>
		private readonly HashSet<int> detectorsSent = new HashSet<int>();
		private DateTime startSentTime;
		private DateTime endSentTime;

		public TaskMeasurement(
			IEvdavelBroker messageBroker,
			Braroro.Elvovia.Libs.Serialization.IJsonSerializer jsonSerializer,
			ITaskMeasurementConfig config,
			IAssetAgent assetAgent,
			IMeasurementAgent measurementAgent,
			ICheckPointManager checkPointManager) : base(messageBroker, jsonSerializer, config)
		{
			this.config = config ?? throw new ArgumentNullException(nameof(config));
			this.assetAgent = assetAgent ?? throw new ArgumentNullException(nameof(assetAgent));
			this.measurementAgent = measurementAgent ?? throw new ArgumentNullException(nameof(measurementAgent));
			this.checkPointManager = checkPointManager ?? throw new ArgumentNullException(nameof(checkPointManager));
		}

		protected override Task ExecuteAsync(CancellationToken cancellationToken)
		{
			if (!config.Enabled)
			{
				Logger.Info($"{nameof(TaskMeasurement)} is not enabled");
				return Task.CompletedTask;
			}

			// The checkpoint manager gets its config here, before the base run starts.
			checkPointManager.Config = config.CheckPointOfSent;

			return base.ExecuteAsync(cancellationToken);
		}

		public override IEnumerable<MeasurementData> GetDataByType(AssetType assetType)
		{
			var messageList = new List<MeasurementData>();
			HashSet<string> assetChild = null;

			startSentTime = checkPointManager.GetLastSentTime();
			// For example, a checkpoint at day D with DaysToSend 3 gives the window D to D+3.
			endSentTime = startSentTime.AddDays(config.DaysToSend);
			foreach (var asset in assetAgent.Select(assetType))
			{
				try
				{
					messageList.AddRange(DetectorList
						.Where(detector =>
						{
							// AssociatedAssets maps an asset type name to the uids of linked
							// assets; the detector matches only if the current asset's uid is in
							// the set for its type.
							if (detector.AssociatedAssets.TryGetValue(asset.Type.ToString(), out assetChild))
								if (assetChild.Any(associated => asset.Uid.Equals(associated)))
									return MeasurementList.ContainsKey(detector.Id) && detectorsSent.Add(detector.Id);

							return false;
						})
						.SelectMany(detector =>
						{
							return
								MeasurementList[detector.Id]
									.GroupBy(d => d.MeasurementTime) // La misurazione di ogni rilevatore continene multiple classi di veicoli, ma con lo stesso timestamp. Pertanto eventuali duplicazioni sono da scartare
									.Select(group =>
									{
										// One message per distinct timestamp, carrying every class
										// measured at that time.
										return new MeasurementData()
										{
											MeasureTimeUTC = group.Key.ToUniversalTime().ToString(config.TimeToSendFormat),

											Type = AssetType.Detector.GetTypeForSend(),

											GUID = detector.Uid,

											Period = GetMeasurementPeriod(group),

											Classes = GetMeasurementClasses(group),
										};
									});
						})
					);
				}
				catch (Exception ex)
				{
					// A failure on one asset is logged, and the loop goes on with the next asset.
					Logger.Warn($"Error on processing asset [TYPE: <{assetType}>, GUID: <{asset.Uid}>]:\n{ex.Message}", ex);
				}
			}

			return messageList;
		}

		protected override void SendData(List<MeasurementData> dataList)
		{
			base.SendData(dataList);

			// Measurement times are compared as formatted strings, and the largest is parsed back
			// as UTC; an empty list stores default(DateTime).
			checkPointManager.CurrentLastSentTime =
				dataList.Count <= 0 ?
				default(DateTime) :
				DateTime.ParseExact(
					dataList.Max(data => data.MeasureTimeUTC),
					config.TimeToSendFormat,
					null,
					DateTimeStyles.AssumeUniversal);

			// allDataSent and taskExecutionTime are set by the base class; the checkpoint moves to
			// the window end only then.
			if (allDataSent)
				checkPointManager.UpdateData(taskExecutionTime, endSentTime);

			// Clearing these makes the next cycle reload detectors and measurements for its new
			// window.
			detectorList = null;
			measurementList = null;
			detectorsSent.Clear();
		}

		private List<Asset> GetDetectorList()
		{
			try
			{
				// On error an empty list is returned and cached, so no detector matches for the
				// rest of the cycle.
				var detectorList = assetAgent.Select(AssetType.Detector).ToList();
				Logger.Debug($"Got <{detectorList.Count}> Detector from db...");
				return detectorList;
			}
			catch (Exception ex)
			{
				Logger.Warn($"Error on getting Detectors:\n{ex.Message}", ex);
				return new List<Asset>();
			}
		}

		private Dictionary<int, List<Measurement>> GetMeasurementList()
		{
			try
			{
				// AssociatedAsset must parse as an int; a non-numeric value throws, is caught
				// below, and leaves the whole window without measurements.
				var measurementList = measurementAgent
					.SelectDataLakeMeasurement(startSentTime, endSentTime)
					.GroupBy(measurement => measurement.AssociatedAsset)
					.ToDictionary(
					measurement => int.Parse(measurement.Key),
					measurement => measurement.ToList()
				);
				Logger.Debug($"Got <{measurementList.Count}> Measurements from db since <{startSentTime}> to <{endSentTime}>...");
				return measurementList;
			}
			catch (Exception ex)
			{
				Logger.Warn($"Error on getting Measurements:\n{ex.Message}", ex);
				return new Dictionary<int, List<Measurement>>();
			}
		}

		private Dictionary<string, string> GetClassMap()
		{
			try
			{
				var classMap = assetAgent.SelectParameteres(AssetType.Detector, "ClassifiedClassesDetails")
					.ToDictionary(classData => classData.Key, classData => classData.Value.ToString());
				Logger.Info($"Got <{classMap.Count}> Classes from db...");
				return classMap;
			}
			catch (Exception ex)
			{
				Logger.Warn(ex.Message, ex);
				return new Dictionary<string, string>();
			}
		}

		/// <summary>
		/// A classified measurement yields one entry per classification, named through the class
		/// map; an unclassified one yields a single entry named "All".
		/// </summary>
		private List<ClassData> GetMeasurementClasses(IEnumerable<Measurement> measurements)
		{
			return measurements.SelectMany(measurement =>
			{
				if (measurement.IsClassified)
				{
					return measurement.Classifications.Select(c =>
					{
						return new ClassData(GetClassDescription(c.UId), c.Samples.ToClassData());
					});
				}
				else
				{
					return new[] { new ClassData("All", measurement.Samples.ToClassData()) };
				}
            })
            .ToList();
		}

		/// <summary>
		/// Unknown class uids are logged and fall back to the configured default name.
		/// </summary>
		private string GetClassDescription(string uid)
		{
			if (ClassMap.ContainsKey(uid))
				return ClassMap[uid];
			else
			{
				Logger.Warn($"Missing class decription for Class UID: <{uid}>. Using default {config.ClassNameDefault}");
				return config.ClassNameDefault;
			}	
		}

		private string GetMeasurementPeriod(IEnumerable<Measurement> measurements)
		{
			// The period comes only from the first measurement in the group; a blank value is
			// logged but still returned.
			var period = measurements?.FirstOrDefault().GetMeasurementPeriod();
			if (string.IsNullOrWhiteSpace(period))
				Logger.Warn($"Missing Period value for measurements associated at: <{measurements.FirstOrDefault().AssociatedAsset}>");

			return period;
		}
	}
}
