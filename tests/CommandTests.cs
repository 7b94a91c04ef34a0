/*
 * Tests the command path in both directions. Commands published on the incoming bus topic should
 * come out either as packets in the ipc/CommandSrv folder or as KO acknowledgements on the
 * outgoing topic. An acknowledgement frame dropped into ipc/UTCInterface should come back as an OK
 * acknowledgement on the bus. Two further tests call the packet encoding and the frame decoding
 * directly, against a status map read from a temporary copy of the harness archive.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;
using Braroro.Elvovia.TC.Libs.DataLayer.Archive;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Config;
using Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Services;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.Tests
{
    /// <summary>
    /// Commands to the command server and its acknowledgements.
    /// </summary>
    public class CommandTests
    {
        /// <summary>
        /// Laid out as the frame header describes: sender 4, address 0, four type bytes and a zero
        /// time, then command id 0x000003E9 = 1001 at 18-21 and status 1 at 22. At 23 bytes it is
        /// the shortest frame that is accepted.
        /// </summary>
        private static readonly byte[] AckOfCommand1001 = { 0, 0, 0, 4, 0, 0, 0, 0, 4, 1, 3, 3, 0, 0, 0, 0, 0, 0, 0, 0, 3, 0xE9, 1 };

        [Fact]
        public async Task CommandsBecomePacketsOrKoAcknowledgementsAndFramesComeBackAsAcknowledgements()
        {
            // The ipc folders sit under the working folder and outlive a run, so an old packet
            // would break the Single below.
            Array.ForEach(new[] { "ipc/CommandSrv", "ipc/UTCInterface" }, folder => { if (Directory.Exists(folder)) Directory.Delete(folder, true); });
            // The harness turns this service off by default; this setting comes later on the
            // command line, so its value wins.
            var harness = new ServiceHarness(ServiceHarness.SmallArchive(), "--CommandActivationService:Enabled=true");
            var config = harness.Factory.Resolve<IServiceConfig>();
            // Only this hosted service is started, because the test needs no HTTP endpoint.
            await harness.Service<CommandActivationService>().StartAsync(CancellationToken.None);

            harness.Publish(config.IncomingQueue, new CommandActivationCollection
            {
                CommandActivations = { Command("1001", "TLC-1", "TIMEPLAN", ("PROGRAM", "3"), ("ACTIVE", "1")), Command("1002", "unknown", "TIMEPLAN") },
            });

            // Only command 1001 produces a packet, so exactly one file is expected once the folder
            // appears.
            var packets = ServiceHarness.WaitFor(() => Directory.Exists("ipc/CommandSrv") ? Directory.GetFiles("ipc/CommandSrv") : new string[0], files => files.Length > 0);
            var packet = File.ReadAllBytes(packets.Single());
            // Bytes 4-7 hold IdAddress, big-endian, so they are reversed for BitConverter on a
            // little-endian machine; 1 is the Id of tlc-1 in the small archive.
            Assert.Equal(1, BitConverter.ToInt32(packet.Skip(4).Take(4).Reverse().ToArray()));
            // The first six body bytes follow PutTimestamp: 99-12-31 23:59:59 is DateTime.MaxValue
            // (9999 % 100 = 99). The last four bytes, at 33-36, are command id 1001.
            Assert.Equal(new byte[] { 99, 12, 31, 23, 59, 59, 0, 0, 3, 0, 79, 100, 1, 255, 0, 0, 0, 3, 0xE9 }, packet.Skip(18).Take(19));
            var ko = ServiceHarness.WaitFor(() => harness.Take(config.OutcomingQueue), taken => taken.Count > 0).Single()["CommandAcks"].Single();
            Assert.Equal("1002:KO", $"{ko["CommandID"]}:{ko["Status"]}");
            Assert.Contains("Controller id not found", (string)ko["StatusMessage"]);

            // The frame is written as .tmp and then renamed, because ReceiveData skips .tmp files
            // and so never sees a partly written frame.
            File.WriteAllBytes("ipc/UTCInterface/ack.tmp", AckOfCommand1001);
            File.Move("ipc/UTCInterface/ack.tmp", "ipc/UTCInterface/ack.bin");
            var ok = ServiceHarness.WaitFor(() => harness.Take(config.OutcomingQueue), taken => taken.Count > 0).Single()["CommandAcks"].Single();
            Assert.Equal("1001:OK:No errors, command was accepted", $"{ok["CommandID"]}:{ok["Status"]}:{ok["StatusMessage"]}");
        }

        [Fact]
        public void InactiveTimePlanIsTimestampedAtTheMinimumAndUnsupportedTypesAreRefused()
        {
            var archive = Path.Combine(Path.GetTempPath(), $"archive-{Guid.NewGuid()}.json");
            File.WriteAllText(archive, JsonConvert.SerializeObject(ServiceHarness.SmallArchive()));
            var statusMap = new StatusMapImplementation(new ArchiveFile(archive));

            // DateTime.MinValue gives 1,1,1,0,0,0 (year 1 % 100 = 1). An inactive TIMEPLAN is
            // expected to carry it, while FLASH with ACTIVE 0 still carries the maximum.
            Assert.Equal(new byte[] { 1, 1, 1, 0, 0, 0 }, Command("1", "tlc-1", "TIMEPLAN", ("ACTIVE", "0")).ToByteArray(statusMap).Skip(18).Take(6));
            Assert.Equal(new byte[] { 99, 12, 31, 23, 59, 59 }, Command("1", "tlc-1", "FLASH", ("ACTIVE", "0")).ToByteArray(statusMap).Skip(18).Take(6));
            var refused = Assert.Throws<ArgumentException>(() => Command("1", "tlc-1", "REBOOT").ToByteArray(statusMap));
            Assert.Equal("Invalid command", refused.Message);
        }

        [Fact]
        public void AcknowledgementFramesAreReadOrRefused()
        {
            var ack = CommandAckData.GetInstance(AckOfCommand1001);
            Assert.Equal("1001:OK", $"{ack.CommandID}:{ack.Status}");

            // A copy is taken so the shared static frame stays intact for the other tests.
            var unsupported = AckOfCommand1001.ToArray();
            unsupported[22] = 2;
            Assert.Throws<ArgumentException>(() => CommandAckData.GetInstance(unsupported));
            // At 22 bytes the status byte is missing, and the test expects the read to fail with
            // IndexOutOfRangeException rather than a length check.
            Assert.Throws<IndexOutOfRangeException>(() => CommandAckData.GetInstance(AckOfCommand1001.Take(22).ToArray()));
        }

        private static CommandActivationData Command(string id, string objectGuid, string type, params (string Parameter, string Value)[] parameters) => new CommandActivationData
        {
            CommandID = id,
            ObjectGUID = objectGuid,
            CommandType = type,
            CommandParameters = parameters.Select(parameter => new ParameterData(parameter.Parameter, parameter.Value)).ToList(),
        };
    }
}
