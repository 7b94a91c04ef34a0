/*
 * Builds the service through ServiceProgram.Build with a fresh DependencyFactory. The archive file
 * and the Kafka bus folder go into a new temporary folder for each harness. It also offers helpers
 * the tests share: a small archive, a polling wait, JSON parsing that keeps date strings,
 * publishing to and draining bus topics, and a way to make publishing on a topic fail. The
 * assembly attribute turns off parallel tests, since the ipc folders live under the shared working
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataLayer.Archive;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.Controller;
using Braroro.Elvovia.TC.Libs.DataModels.Geography;
using Braroro.Elvovia.TC.Libs.DataModels.UTCInterface;
using Braroro.Elvovia.TC.Libs.MicroserviceChassis;
using Braroro.Elvovia.TC.Libs.PubSub;
using Braroro.Elvovia.TC.Omnia.UTCInterface;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.Tests
{
    /// <summary>
    /// The service as DependencyFactory joins it, on an archive and a bus folder of its own.
    /// </summary>
    internal sealed class ServiceHarness
    {
        public const string Tlc = "tlc-1", OtherTlc = "tlc-2", Unit = "du-1", DetectorOfTlc = "det-1", DetectorOfUnit = "det-2";

        public ServiceHarness(ArchiveData archive, params string[] settings)
        {
            // A new folder per harness keeps one test's archive and bus files from reaching
            // another.
            this.Folder = Directory.CreateTempSubdirectory("utcinterface").FullName;
            this.ArchivePath = Path.Combine(this.Folder, "archive.json");
            this.WriteArchive(archive);
            this.Factory = new DependencyFactory();
            // Port 0 lets the system pick a free port, and the 100 ms poll keeps the waits short.
            // The caller's settings come last, and the command-line provider keeps the last value
            // for a repeated key, so they override these defaults.
            this.App = ServiceProgram.Build(this.Factory, new[]
            {
                "--Urls=http://127.0.0.1:0",
                $"--Archive:File={this.ArchivePath}",
                $"--Kafka:Folder={Path.Combine(this.Folder, "bus")}",
                "--PubSub:PollInterval=00:00:00.100",
                "--CommandActivationService:Enabled=false",
            }.Concat(settings).ToArray());
        }

        public string Folder { get; }

        public string ArchivePath { get; }

        public DependencyFactory Factory { get; }

        public WebApplication App { get; }

        /// <summary>
        /// A new instance on every call, so a test can add statuses or alarms without touching
        /// other tests. tlc-1 carries geometry, commands, a signal group and four plan rows, one
        /// with an empty StageID. Detectors are linked through AssociatedAssets, keyed by asset
        /// type name.
        /// </summary>
        public static ArchiveData SmallArchive() => new ArchiveData
        {
            Assets = new List<Asset>
            {
                new Asset { Id = 1, Uid = Tlc, Code = "TLC-1", Description = "Crossing", Type = AssetType.AssetTypeTrafficLightController, DeviceType = "TLC-4000",
                    LastUpdate = new DateTime(2026, 12, 1, 9, 0, 0), Geometry = new GeoInfo { Point = new GeoPoint { Latitude = 45.5, Longitude = 9.2 } } },
                new Asset { Id = 2, Uid = OtherTlc, Code = "TLC-2", Type = AssetType.AssetTypeTrafficLightController, LastUpdate = new DateTime(2026, 12, 1, 9, 0, 0) },
                new Asset { Id = 3, Uid = Unit, Code = "DU-1", Type = AssetType.DetectionUnit, LastUpdate = new DateTime(2026, 12, 1, 9, 0, 0) },
                new Asset { Id = 11, Uid = DetectorOfTlc, Code = "DET-1", Type = AssetType.Detector, LastUpdate = new DateTime(2026, 12, 1, 9, 0, 0),
                    AssociatedAssets = { [AssetType.AssetTypeTrafficLightController.ToString()] = new HashSet<string> { Tlc } } },
                new Asset { Id = 12, Uid = DetectorOfUnit, Code = "DET-2", Type = AssetType.Detector, LastUpdate = new DateTime(2026, 12, 1, 9, 0, 0),
                    AssociatedAssets = { [AssetType.DetectionUnit.ToString()] = new HashSet<string> { Unit } } },
            },
            SupportedCommands = { [Tlc] = new List<SupportedCommand> { new SupportedCommand { CommandType = "TIMEPLAN" }, new SupportedCommand { CommandType = "FLASH" } } },
            SignalGroups = { new SignalGroupInfo { ControllerGUID = Tlc, GUID = "sg-1", Description = "North", ProgressID = "1" } },
            Plans =
            {
                new PlanInfo { ControllerGUID = Tlc, PlanGUID = "plan-1", PlanName = "Peak", StageID = "1", StageName = "A", Duration = "30" },
                new PlanInfo { ControllerGUID = Tlc, PlanGUID = "plan-1", PlanName = "Peak", StageID = "", StageName = "blank" },
                new PlanInfo { ControllerGUID = Tlc, PlanGUID = "plan-1", PlanName = "Peak", StageID = "2", StageName = "B", Duration = "40" },
                new PlanInfo { ControllerGUID = Tlc, PlanGUID = "plan-2", PlanName = "Night", StageID = "" },
            },
        };

        /// <summary>
        /// Runs one tick of a timed task, as its timer would.
        /// </summary>
        public static void Tick(object task) =>
            task.GetType().GetMethod("OnTimerElapsed", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(task, new object[] { null });

        /// <summary>
        /// Waits until the condition holds, for ten seconds at most.
        /// </summary>
        public static T WaitFor<T>(Func<T> probe, Func<T, bool> done)
        {
            var value = probe();
            // At most 100 sleeps of 100 ms, about ten seconds. The last probe is returned even
            // when done never held, so the caller's own assertion, such as Single on an empty
            // list, reports the failure.
            for (var tries = 0; tries < 100 && !done(value); tries++)
            {
                Thread.Sleep(100);
                value = probe();
            }

            return value;
        }

        /// <summary>
        /// Parses JSON, leaving the texts that look like dates as they are.
        /// </summary>
        public static JToken Parse(string json) =>
            JToken.ReadFrom(new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None });

        /// <summary>
        /// Hosted services are resolved by the full type name used as the registration key.
        /// </summary>
        public T Service<T>() => (T)this.Factory.Resolve<IHostedService>(typeof(T).FullName);

        public void WriteArchive(ArchiveData archive) => File.WriteAllText(this.ArchivePath, JsonConvert.SerializeObject(archive));

        /// <summary>
        /// Makes publishing on the topic fail until the returned action runs.
        /// </summary>
        public Action Block(string topic)
        {
            // An empty file named like the topic takes the place of its folder.
            // Directory.CreateDirectory in SpoolFolder.Write then throws, so
            // FolderPubSubClient.Publish logs the error and returns false until the action deletes
            // the file.
            var path = Path.Combine(Directory.CreateDirectory(Path.Combine(this.Folder, "bus")).FullName, topic);
            File.WriteAllText(path, string.Empty);
            return () => File.Delete(path);
        }

        public void Publish(string topic, object message) =>
            new FolderPubSubClient(Path.Combine(this.Folder, "bus")).Publish(topic, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)));

        /// <summary>
        /// The messages published on the topic since the last call, in publishing order.
        /// </summary>
        public List<JToken> Take(string topic)
        {
            var folder = Path.Combine(this.Folder, "bus", topic);
            // File names begin with the UTC time and a per-process sequence, so ordinal order is
            // publishing order. Only *.json is read, so a file still under its .tmp name is
            // skipped. A topic that has no folder yet gives an empty list.
            var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.json").OrderBy(name => name, StringComparer.Ordinal).ToList() : new List<string>();
            var messages = files.Select(file => Parse(File.ReadAllText(file))).ToList();
            files.ForEach(File.Delete);
            return messages;
        }
    }
}
