/*
 * Tests for the timed tasks, each ticked by hand through a ServiceHarness that serves a small
 * archive and collects what each task publishes to its outgoing topic. The alignment and
 * measurement tests block the topic for one tick, then check that the next tick still sends
 * everything. The measurement test and the checkpoint theory read the checkpoint file to follow
 * how the last sent time advances. The remaining tests cover the pure rules: alignment send times,
 * alignment record equality, and turning samples into per-hour class data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Braroro.Elvovia.Libs.IO;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Config;
using Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Logic;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Tasks;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.Tests
{
    /// <summary>
    /// The timed tasks, ticked as their timers would, and the rules they rest on.
    /// </summary>
    public class TaskTests
    {
        [Fact]
        public void AlignmentPublishesEveryRecordThenOnlyAfterAChange()
        {
            var archive = ServiceHarness.SmallArchive();
            var harness = new ServiceHarness(archive);
            var topic = harness.Factory.Resolve<ITaskAlignmentConfig>().OutcomingQueue;
            var task = harness.Service<TaskAlignment>();

            // The first tick runs while the topic is blocked; the second still yields all five
            // records, so a blocked publish is not counted as sent.
            var unblock = harness.Block(topic);
            ServiceHarness.Tick(task);
            unblock();
            ServiceHarness.Tick(task);
            var records = harness.Take(topic);
            // Each record is keyed as Type:GUID; the expected list shows the order the task
            // publishes them in.
            Assert.Equal(new[] { "DETECTION_UNIT:du-1", "DETECTOR:det-1", "DETECTOR:det-2", "TRAFFIC_LIGHT_CONTROLLER:tlc-1", "TRAFFIC_LIGHT_CONTROLLER:tlc-2" },
                records.Select(record => $"{record["Type"]}:{record["GUID"]}"));
            // Only du-1 has a child (det-2), det-1 has none, and tlc-1 carries two plans in its
            // plan library.
            Assert.Equal(new[] { "DETECTOR:det-2" }, records[0]["ChildObjects"].Select(child => $"{child["Type"]}:{child["GUID"]}"));
            Assert.Empty(records[1]["ChildObjects"]);
            Assert.Equal(2, records[3]["PlanLibrary"].Count());

            // With the archive unchanged, a further tick publishes nothing.
            ServiceHarness.Tick(task);
            Assert.Empty(harness.Take(topic));

            // After one asset's description changes, the next tick republishes all five records,
            // not only the changed one.
            archive.Assets[2].Description = "Renamed";
            harness.WriteArchive(archive);
            ServiceHarness.Tick(task);
            Assert.Equal(5, harness.Take(topic).Count);
        }

        [Fact]
        public void StatusPublishesEveryStatusWithItsAlarms()
        {
            var archive = ServiceHarness.SmallArchive();
            // Both statuses are at 08:00, but tlc-1 also has an alarm at 09:00.
            archive.DiagnosticStatuses.Add(HostTests.Status(ServiceHarness.Unit, new DateTime(2026, 12, 1, 8, 0, 0), ("STATUS", 1)));
            archive.DiagnosticStatuses.Add(HostTests.Status(ServiceHarness.Tlc, new DateTime(2026, 12, 1, 8, 0, 0), ("STATUS", 1)));
            archive.Alarms.Add(HostTests.Alarm(ServiceHarness.Tlc, new DateTime(2026, 12, 1, 9, 0, 0)));
            var harness = new ServiceHarness(archive);

            ServiceHarness.Tick(harness.Service<Tasks.TaskStatus>());

            var records = harness.Take(harness.Factory.Resolve<ITaskStatusConfig>().OutcomingQueue);
            // Each record is keyed as Type:GUID:alarm count, giving 0 alarms for du-1 and 1 for
            // tlc-1.
            Assert.Equal(new[] { "DETECTION_UNIT:du-1:0", "TRAFFIC_LIGHT_CONTROLLER:tlc-1:1" }, records.Select(record => $"{record["Type"]}:{record["GUID"]}:{record["Alarms"].Count()}"));
            Assert.Equal("alarm-tlc-1", (string)records[1]["Alarms"][0]["GUID"]);
            // The timestamp is the alarm's 09:00 rather than the status's 08:00, and the time is
            // written with a Z suffix.
            Assert.Equal("2026-12-01T09:00:00Z", (string)records[1]["LastUpdateTimeUTC"]);
        }

        [Fact]
        public async Task MeasurementPublishesFromTheCheckpointAndMovesIt()
        {
            var archive = ServiceHarness.SmallArchive();
            // Maps the classification id cls-car to the description CAR; cls-unknown has no entry.
            archive.AssetParameters[AssetType.Detector] = new Dictionary<string, List<Parameter>>
            {
                ["ClassifiedClassesDetails"] = new List<Parameter> { new Parameter { Key = "cls-car", Value = "CAR" } },
            };
            archive.Measurements.AddRange(new[]
            {
                new Measurement
                {
                    // Asset ids 11 and 12 show up in the output as det-1 and det-2.
                    MeasurementTime = new DateTime(2026, 12, 1, 8, 0, 0), AssociatedAsset = "11", IsClassified = true,
                    Classifications = new List<Classification>
                    {
                        new Classification { UId = "cls-car", Samples = new List<Sample> { Volume(5, 300, 90) } },
                        new Classification { UId = "cls-unknown", Samples = new List<Sample> { Volume(1, 300, 90) } },
                    },
                },
                new Measurement { MeasurementTime = new DateTime(2026, 12, 1, 8, 5, 0), AssociatedAsset = "12", Samples = new List<Sample> { Volume(10, 60, -1) } },
                new Measurement { MeasurementTime = new DateTime(2026, 12, 3, 8, 0, 0), AssociatedAsset = "12", Samples = new List<Sample> { Volume(10, 60, -1) } },
            });
            var checkpoint = Path.Combine(Path.GetTempPath(), $"checkpoint-{Guid.NewGuid()}.json");
            // The checkpoint starts at midnight on 1 December, before both 1 December
            // measurements.
            File.WriteAllText(checkpoint, "{\"LastSentTime\":\"2026-12-01T00:00:00\"}");
            // Points the task at the temporary checkpoint file and delays its timer's first firing
            // by an hour.
            var harness = new ServiceHarness(archive, $"--TaskMeasurement:CheckPointOfSent:Source={checkpoint}", "--TaskMeasurement:TimerInterval:DueTime=01:00:00");
            var topic = harness.Factory.Resolve<ITaskMeasurementConfig>().OutcomingQueue;
            var task = harness.Service<TaskMeasurement>();
            await task.StartAsync(CancellationToken.None);
            // Awaits the background work started by StartAsync so that it has finished before the
            // first manual tick.
            await task.ExecuteTask;

            var unblock = harness.Block(topic);
            ServiceHarness.Tick(task);
            unblock();
            // A tick while the topic is blocked leaves the checkpoint where it was.
            Assert.Contains("\"2026-12-01T00:00:00\"", File.ReadAllText(checkpoint));

            ServiceHarness.Tick(task);
            var messages = harness.Take(topic);
            // Keyed as GUID:time:period in seconds; det-2 at 08:05 comes before det-1 at 08:00.
            Assert.Equal(new[] { "det-2:2026-12-01T08:05:00Z:60", "det-1:2026-12-01T08:00:00Z:300" },
                messages.Select(message => $"{message["GUID"]}:{message["MeasureTimeUTC"]}:{message["Period"]}"));
            // 10 per 60 s is 10 × 3600 / 60 = 600 per hour; with accuracy -1 there is no ACCURACY
            // entry and the class is All.
            Assert.Equal(new[] { "All:VOLUME=600" }, messages[0]["Classes"].Select(Describe));
            // 5 per 300 s gives 60 per hour for CAR, and 1 per 300 s gives 12 for cls-unknown,
            // which has no mapping and so becomes UNCLASSIFIED.
            Assert.Equal(new[] { "CAR:VOLUME=60,ACCURACY=90", "UNCLASSIFIED:VOLUME=12,ACCURACY=90" }, messages[1]["Classes"].Select(Describe));
            Assert.Contains("\"2026-12-01T08:05:00\"", File.ReadAllText(checkpoint));

            // The checkpoint is now 08:05; this tick sends nothing, yet the checkpoint moves one
            // day to 2026-12-02T08:05, and the 3 December measurement is still unsent.
            ServiceHarness.Tick(task);
            Assert.Empty(harness.Take(topic));
            Assert.Contains("\"2026-12-02T08:05:00\"", File.ReadAllText(checkpoint));
            await task.StopAsync(CancellationToken.None);
        }

        [Fact]
        public void ClockToSendSortsTheTimesAndPushesPassedOnesToTomorrow()
        {
            var now = DateTime.Now;
            // Outside 01:00–21:00 the test returns early and passes without asserting anything.
            if (now.TimeOfDay < TimeSpan.FromHours(1) || now.TimeOfDay > TimeSpan.FromHours(21))
            {
                return; // the times below would cross midnight
            }

            // Drops the milliseconds so the expected DateTimes match exactly.
            var time = new TimeSpan(now.Hour, now.Minute, now.Second);
            var config = new TaskAlignmentConfig { AlignmentTime = new List<TimeSpan> { time.Add(TimeSpan.FromHours(2)), time.Subtract(TimeSpan.FromHours(1)), time.Add(TimeSpan.FromSeconds(30)), time.Subtract(TimeSpan.FromHours(1)) } };

            // The duplicate -1h appears once, and the entries follow time-of-day order. The -1h
            // and +30s times carry tomorrow's date, and +2h keeps today's.
            Assert.Equal(new[]
            {
                DateTime.Today.AddDays(1).Add(time).AddHours(-1),
                DateTime.Today.AddDays(1).Add(time).AddSeconds(30),
                DateTime.Today.Add(time).AddHours(2),
            }, config.ClockToSend);
            // An empty list yields a single entry, midnight today.
            Assert.Equal(new[] { DateTime.Today }, new TaskAlignmentConfig { AlignmentTime = new List<TimeSpan>() }.ClockToSend);
        }

        [Fact]
        public void AlignmentRecordsCompareAndHashByContentAndDifferWhenTheirPlanLibrariesDo()
        {
            // Records differ only in their number of plans, which lets plan-library differences be
            // tested in isolation.
            TLCAlignmentData Record(int plans) => new TLCAlignmentData
            {
                GUID = "tlc", ChildObjects = new List<ChildObjectData> { new ChildObjectData("DETECTOR", "det") },
                PlanLibrary = Enumerable.Range(0, plans).Select(plan => new PlanData { PlanGUID = "p" }).ToList(),
            };
            AlignmentData Unit() => new AlignmentData { GUID = "du", ChildObjects = new List<ChildObjectData> { new ChildObjectData("DETECTOR", "det") } };
            var comparer = new AlignmentDataComparer();

            Assert.True(comparer.Equals(Record(1), Record(1)));
            Assert.False(comparer.Equals(Record(1), Record(2)));
            // Records with null child and plan lists compare equal.
            Assert.True(comparer.Equals(new TLCAlignmentData { GUID = "tlc" }, new TLCAlignmentData { GUID = "tlc" }));
            Assert.Equal(comparer.GetHashCode(Record(1)), comparer.GetHashCode(Record(1)));
            // The default HashSet comparer also merges two identical units, so AlignmentData's own
            // equality is by content.
            Assert.Single(new HashSet<AlignmentData> { Unit(), Unit() });
        }

        [Theory]
        [InlineData("2026-12-01T10:00:00", "2026-12-02T00:00:00", "2026-12-01T10:00:00")]
        [InlineData(null, "2026-12-02T00:00:00", "2026-12-02T00:00:00")]
        [InlineData(null, "2026-12-04T00:00:00", "2026-12-03T00:00:00")]
        public void CheckpointKeepsTheLastSentTimeElseTheWindowEndIfPastElseTheRunTime(string lastSent, string windowEnd, string expected)
        {
            var source = Path.Combine(Path.GetTempPath(), $"checkpoint-{Guid.NewGuid()}.json");
            var manager = new CheckPointManager(new JsonNetSerializer(), new FileHelper())
            {
                Config = new CheckPointOfSent { Source = source, FieldLastSentTime = "Last", FormatLastSentTime = "yyyy-MM-ddTHH:mm:ss" },
            };
            manager.GetLastSentTime();
            // null becomes default(DateTime), meaning nothing has been sent.
            manager.CurrentLastSentTime = lastSent == null ? default : DateTime.Parse(lastSent);

            manager.UpdateData(new DateTime(2026, 12, 3), DateTime.Parse(windowEnd));

            Assert.Equal(expected, (string)ServiceHarness.Parse(File.ReadAllText(source))["Last"]);
        }

        [Fact]
        public void SamplesGiveVolumePerHourAndLeaveOutMinusOne()
        {
            // Volume 30 per 300 s is 30 × 3600 / 300 = 360 per hour; the speed sample with value
            // -1 adds nothing.
            var samples = new List<Sample> { Volume(30, 300, 95), new Sample { Value = -1, Period = 300, Accuracy = 95, Type = new SampleDefinition { Type = SampleType.Speed } } };

            Assert.Equal(new[] { "VOLUME=360", "ACCURACY=95" }, samples.ToClassData().Select(data => $"{data.Key}={data.Value}"));
            // Accuracy -1 removes the ACCURACY entry and leaves only VOLUME.
            Assert.Equal(new[] { "VOLUME=360" }, new List<Sample> { Volume(30, 300, -1) }.ToClassData().Select(data => $"{data.Key}={data.Value}"));
        }

        private static Sample Volume(double value, int period, int accuracy) =>
            new Sample { Value = value, Period = period, Accuracy = accuracy, Type = new SampleDefinition { Type = SampleType.Volume } };

        /// <summary>
        /// Renders a class as Description:Key=Value pairs, comma separated.
        /// </summary>
        private static string Describe(Newtonsoft.Json.Linq.JToken measurementClass) =>
            $"{measurementClass["Description"]}:{string.Join(",", measurementClass["Data"].Select(data => $"{data["Key"]}={data["Value"]}"))}";
    }
}
