/*
 * Starts the whole web application through the harness with the timed tasks switched off, then
 * checks the JSON from its two GET endpoints against the small archive plus whatever each test
 * adds to it. The last test also runs plan ingestion: updates go onto the bus, acknowledgements
 * come back, and the registry then shows the change. Each test stops the application in finally,
 * so a failed assertion still releases the host before the next test, which runs serially.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.DataModels.UTCInterface;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Config;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.Tests
{
    /// <summary>
    /// The running service, its endpoints and the plan ingestion that they show.
    /// </summary>
    public class HostTests
    {
        /// <summary>
        /// With the three timed tasks off, nothing runs in the background, so the data served comes
        /// only from the archive and from what each test publishes.
        /// </summary>
        private static readonly string[] NoTimers =
        {
            "--TaskAlignment:Enabled=false", "--TaskStatus:Enabled=false", "--TaskMeasurement:Enabled=false",
        };

        [Fact]
        public async Task ServiceStartsAndBothEndpointsAnswer()
        {
            var harness = new ServiceHarness(ServiceHarness.SmallArchive(), NoTimers);
            await harness.App.StartAsync();
            try
            {
                // The harness asks for port 0, so the real address is only known after StartAsync
                // and is read back from App.Urls.
                using var client = new HttpClient { BaseAddress = new Uri(harness.App.Urls.First()) };
                Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("api/getTrafficLightController")).StatusCode);
                Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("api/getDiagnosticStatus")).StatusCode);
            }
            finally
            {
                await harness.App.StopAsync();
            }
        }

        [Fact]
        public async Task RegistryReturnsControllersWithChildrenTimePlanCommandsAndPlanLibrary()
        {
            var harness = new ServiceHarness(ServiceHarness.SmallArchive(), NoTimers);
            await harness.App.StartAsync();
            try
            {
                var registry = await GetArray(harness, "api/getTrafficLightController");

                // Records are matched by the asset Uid. The archive's 09:00 LastUpdate is expected
                // with a trailing Z; this compares as a string only because Parse leaves date
                // texts unparsed.
                var tlc = registry.Single(record => (string)record["GUID"] == ServiceHarness.Tlc);
                Assert.Equal("TRAFFIC_LIGHT_CONTROLLER", (string)tlc["Type"]);
                Assert.Equal("EPSG:4326", (string)tlc["GeoInfo"]["Projection"]);
                Assert.Equal("2026-12-01T09:00:00Z", (string)tlc["LastUpdateTimeUTC"]);
                // det-1 is tied to tlc-1 through AssociatedAssets, and sg-1 through
                // ControllerGUID. det-2 is tied to du-1, so it is not expected here.
                Assert.Equal(new[] { "DETECTOR:det-1", "SIGNALGROUP:sg-1" }, tlc["ChildObjects"].Select(child => $"{child["Type"]}:{child["GUID"]}"));
                Assert.Equal("North", (string)tlc["ChildObjects"][1]["Description"]);
                // The archive lists both TIMEPLAN and FLASH for tlc-1, yet only TIMEPLAN is
                // expected.
                Assert.Equal(new[] { "TIMEPLAN" }, tlc["SupportedCommands"].Select(command => (string)command["CommandType"]));

                // Rows group by plan; the blank-stage row adds no stage.
                var plans = tlc["PlanLibrary"];
                // plan-1 has rows A, blank and B, which give stages A:30 and B:40 in row order.
                // plan-2 is still listed even though its only row has an empty StageID.
                Assert.Equal(new[] { "plan-1", "plan-2" }, plans.Select(plan => (string)plan["PlanGUID"]));
                Assert.Equal(new[] { "A:30", "B:40" }, plans[0]["Stages"].Select(stage => $"{stage["StageName"]}:{stage["StageTimes"]["Duration"]}"));
                Assert.Empty(plans[1]["Stages"]);

                // tlc-2 has no plan rows and no Geometry, so it gets an empty library and a null
                // projection, unlike tlc-1, which has a point and gets EPSG:4326.
                var other = registry.Single(record => (string)record["GUID"] == ServiceHarness.OtherTlc);
                Assert.Empty(other["PlanLibrary"]);
                Assert.Null((string)other["GeoInfo"]["Projection"]);
            }
            finally
            {
                await harness.App.StopAsync();
            }
        }

        [Fact]
        public async Task DiagnosticStatusReturnsStatusesWithAlarms()
        {
            var archive = ServiceHarness.SmallArchive();
            // Numeric status values are expected to come back as names: 4 as FLASH, 6 as
            // CENTRALISED, 2 as DOWN and -1 as NO_INFO. PLAN stays "3".
            archive.DiagnosticStatuses.AddRange(new[]
            {
                Status(ServiceHarness.Tlc, new DateTime(2026, 12, 1, 8, 0, 0), ("STATUS", 4), ("OPERATING_MODE", 6), ("PLAN", "3")),
                Status(ServiceHarness.Unit, new DateTime(2026, 12, 1, 8, 0, 0), ("STATUS", 2)),
                Status(ServiceHarness.DetectorOfTlc, new DateTime(2026, 12, 1, 8, 0, 0), ("STATUS", -1)),
            });
            archive.Alarms.Add(Alarm(ServiceHarness.DetectorOfTlc, new DateTime(2026, 12, 1, 8, 30, 0)));
            archive.Alarms.Add(Alarm(ServiceHarness.Tlc, new DateTime(2026, 12, 1, 7, 0, 0)));
            var harness = new ServiceHarness(archive, NoTimers);
            await harness.App.StartAsync();
            try
            {
                var statuses = await GetArray(harness, "api/getDiagnosticStatus");

                // The expected order is du-1, det-1, tlc-1, which is not the order in which the
                // statuses were added.
                Assert.Equal(new[] { "DETECTION_UNIT:du-1", "DETECTOR:det-1", "TRAFFIC_LIGHT_CONTROLLER:tlc-1" }, statuses.Select(status => $"{status["Type"]}:{status["GUID"]}"));
                Assert.Equal("DOWN", (string)statuses[0]["StatusParameters"][0]["Value"]);
                Assert.Equal("NO_INFO", (string)statuses[1]["StatusParameters"][0]["Value"]);
                Assert.Equal(new[] { "STATUS:FLASH", "OPERATING_MODE:CENTRALISED", "PLAN:3" }, statuses[2]["StatusParameters"].Select(parameter => $"{parameter["Parameter"]}:{parameter["Value"]}"));

                // The last update is the latest of the status and alarm times.
                Assert.Equal("2026-12-01T08:30:00Z", (string)statuses[1]["LastUpdateTimeUTC"]);
                // tlc-1's alarm starts at 07:00, before its 08:00 status, so the status time is
                // the one kept.
                Assert.Equal("2026-12-01T08:00:00Z", (string)statuses[2]["LastUpdateTimeUTC"]);

                // The alarm type is expected from the AlarmId parameter (LOOP), not from Code
                // (FAULT). Of its three parameters, only LANE is expected to be listed.
                var alarm = statuses[1]["Alarms"].Single();
                Assert.Equal("LOOP", (string)alarm["Type"]);
                Assert.Equal("2026-12-01T08:30:00Z", (string)alarm["StartTime"]);
                Assert.Equal(new[] { "LANE:2" }, alarm["AlarmParameters"].Select(parameter => $"{parameter["Parameter"]}:{parameter["Value"]}"));
            }
            finally
            {
                await harness.App.StopAsync();
            }
        }

        [Fact]
        public async Task PlanUpdateIsAcknowledgedAndShownByTheRegistry()
        {
            var harness = new ServiceHarness(ServiceHarness.SmallArchive(), NoTimers);
            var config = harness.Factory.Resolve<IPlanIngestionServiceConfig>();
            await harness.App.StartAsync();
            try
            {
                // The first update is a JSON array holding one plan update for tlc-2. The second
                // is a bare object for an unknown controller; both forms are expected to be
                // answered.
                harness.Publish(config.IncomingQueue, new[]
                {
                    new
                    {
                        CommandID = "77",
                        GUID = ServiceHarness.OtherTlc,
                        PlanLibrary = new[] { new { PlanGUID = "new-plan", PlanName = "Evening", Stages = new[] { new { StageId = "1", StageName = "Only", StageTimes = new { Duration = "55" } } } } },
                    },
                });
                harness.Publish(config.IncomingQueue, new { CommandID = "78", GUID = "no-controller", PlanLibrary = new[] { new { PlanGUID = "x" } } });

                var acks = ServiceHarness.WaitFor(() => harness.Take(config.OutcomingQueue), taken => taken.Count > 0);
                // Take deletes what it returns, so the first non-empty batch has to be kept. The
                // second wait stops once both batches together hold two acknowledgements, and
                // stops at once if the first batch already had both. Their order is not fixed, so
                // they are sorted before comparing.
                acks.AddRange(ServiceHarness.WaitFor(() => harness.Take(config.OutcomingQueue), taken => acks.Count + taken.Count > 1));
                Assert.Equal(new[] { "77:OK:OK", "78:KO:Controller <no-controller> not found" },
                    acks.Select(ack => ack["CommandAcks"].Single()).Select(ack => $"{ack["CommandID"]}:{ack["Status"]}:{ack["StatusMessage"]}").OrderBy(text => text));

                var registry = await GetArray(harness, "api/getTrafficLightController");
                var plan = registry.Single(record => (string)record["GUID"] == ServiceHarness.OtherTlc)["PlanLibrary"].Single();
                Assert.Equal("Evening", (string)plan["PlanName"]);
                Assert.Equal("Only:55", $"{plan["Stages"][0]["StageName"]}:{plan["Stages"][0]["StageTimes"]["Duration"]}");
                // The update for tlc-2 leaves tlc-1's two plans untouched.
                Assert.Equal(2, registry.Single(record => (string)record["GUID"] == ServiceHarness.Tlc)["PlanLibrary"].Count());
            }
            finally
            {
                await harness.App.StopAsync();
            }
        }

        internal static DiagnosticStatus Status(string asset, DateTime time, params (string Key, object Value)[] parameters) => new DiagnosticStatus
        {
            AssociatedAsset = asset,
            StatusTime = time,
            Status = "S",
            Parameters = parameters.Select(parameter => new Parameter { Key = parameter.Key, Value = parameter.Value }).ToList(),
        };

        /// <summary>
        /// string.GetHashCode is randomised per process in .NET Core, so the Id changes from run to
        /// run, while Uid stays fixed.
        /// </summary>
        internal static Alarm Alarm(string asset, DateTime start) => new Alarm
        {
            Id = asset.GetHashCode(),
            Uid = "alarm-" + asset,
            Code = "FAULT",
            AssociatedAsset = asset,
            StartTime = start,
            Parameters = new[] { ("Id", asset), ("AlarmId", "LOOP"), ("LANE", "2") }
                .Select(parameter => new Parameter { Key = parameter.Item1, Value = parameter.Item2 }).ToList(),
        };

        private static async Task<JArray> GetArray(ServiceHarness harness, string path)
        {
            using var client = new HttpClient { BaseAddress = new Uri(harness.App.Urls.First()) };
            // Parse keeps date texts as they are, so the assertions can compare the exact strings
            // the endpoint writes.
            return (JArray)ServiceHarness.Parse(await client.GetStringAsync(path));
        }
    }
}
