/*
 * Bridges the broker and an IPC channel in both directions. Command activation collections
 * arriving on the configured incoming queue are encoded with the status map and sent over IPC to
 * "CommandSrv". A background loop polls IPC into a 23-byte buffer and publishes what it reads as
 * acknowledgement batches on the outgoing queue. Commands that throw while encoding or sending are
 * acknowledged KO straight from the message handler. ExecuteAsync must run first, since it
 * initialises IPC, starts the receiver and subscribes; StopAsync closes IPC.
 */
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel;
using Braroro.Elvovia.TC.Omnia.UTCInterface.PubSub;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Braroro.Italia.TC.Libs.OmniaTcp;
using Braroro.Italia.TC.Libs.OmniaTcp.Utils;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Config;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.Services
{
    internal class CommandActivationService : HostedServiceBase
    {
        #region Protected Fields

        protected readonly IServiceConfig config;
        protected readonly IEvdavelBroker messageBroker;
        private readonly IJsonSerializer jsonSerializer;
        protected readonly IIPC ipc;
        protected readonly IStatusMap statusMap;

        #endregion Protected Fields

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CommandActivationService"/> class.
        /// </summary>
        /// <param name="config"></param>
        /// <param name="messageBroker"></param>
        /// <param name="jsonSerializer"></param>
        /// <param name="ipc"></param>
        /// <param name="statusMap"></param>
        public CommandActivationService(IServiceConfig config,
            IEvdavelBroker messageBroker,
            IJsonSerializer jsonSerializer, IIPC ipc, IStatusMap statusMap)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.messageBroker = messageBroker ?? throw new ArgumentNullException(nameof(messageBroker));
            // Only used here to read the startup JSON file in ExecuteAsync.
            this.jsonSerializer = jsonSerializer;
            this.ipc = ipc ?? throw new ArgumentNullException(nameof(ipc));
            this.statusMap = statusMap ?? throw new ArgumentNullException(nameof(statusMap));
        }

        #endregion Public Constructors

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // Returning here skips IPC initialisation and the broker subscription, so neither
            // direction runs.
            if (!config.Enabled)
            {
                Logger.Info($"CommandActivationService is not enabled");
                return Task.CompletedTask;
            }

            // A non-zero result is a failed init: the error text is logged and the receiver loop
            // is not started, but the broker subscription below still happens, so incoming
            // commands are still passed to SendData.
            if (ipc.Init_SPX("UTCInterface") != 0)
            {
                Logger.Error(ipc.GetError_SPX(), nameof(ExecuteAsync), GetType().Name);
            }
            else
            {
                // Not awaited: the loop runs on the thread pool until the token is cancelled, and
                // ExecuteAsync carries on at once.
                Task.Run(() => { TaskIpcReceiver(cancellationToken); }, cancellationToken);
            }

            messageBroker.Subscribe(config.IncomingQueue);
            messageBroker.MessageReceived += MessageReceived;

            // The relative path resolves against the working directory. The file's contents are
            // deserialized, and after a blocking 10-second wait they are published to the incoming
            // queue, so they reach MessageReceived like any broker message.
            if (System.IO.File.Exists("commandActivationTestCommand.json"))
            {
                var data = System.IO.File.ReadAllText("commandActivationTestCommand.json");

                var commandActivationDatas = jsonSerializer.Deserialize<CommandActivationCollection>(data);
                Thread.Sleep(10000);
                messageBroker.Send(config.IncomingQueue, commandActivationDatas);
            }

            return Task.CompletedTask;
        }

        public override Task StopAsync(CancellationToken cancellationToken)
        {
            // Only closes IPC; the receiver loop checks the token given to ExecuteAsync, not this
            // one.
            ipc?.Close_SPX();
            return Task.CompletedTask;
        }


        private void TaskIpcReceiver(CancellationToken cancellationToken)
        {
            // One buffer is reused for every read and passed by ref, so ReceiveData may replace
            // it; each record is parsed by CommandAckData.GetInstance before the next read
            // overwrites it.
            var bytes = new byte[23];
            while (!cancellationToken.IsCancellationRequested)
            {

                var commandAckCollection = new CommandAckCollection();

                // Drains everything pending: reading continues while ReceiveData returns a
                // positive value, so one outgoing message batches every acknowledgement available
                // at that moment.
                while (ipc.ReceiveData(ref bytes) > 0)
                {
                    var commandAckData = CommandAckData.GetInstance(bytes);
                    commandAckCollection.CommandAcks.Add(commandAckData);
                }

                // An empty poll publishes nothing.
                if (commandAckCollection.CommandAcks.Count > 0)
                {
                    if (messageBroker.Send(config.OutcomingQueue, commandAckCollection))
                    {
                        Logger.Info($"Send in the topic {config.OutcomingQueue} , num commands feedback {commandAckCollection.CommandAcks.Count}");
                    }
                    else
                    {
                        Logger.Error($"Error when send the message in the topic");
                    }


                }

                // 50 ms between drain passes caps the polling rate; a batch whose send fails is
                // only logged, and a new collection is started on the next pass.
                Thread.Sleep(50);
            }
        }




        private void MessageReceived(object sender, MessageEventArgs e)
        {
            // The as-cast yields null for any other message type, which is discarded together with
            // empty collections.
            var commandActivationCollection = e.Message as CommandActivationCollection;

            var sendCommandAckData = new CommandAckCollection();


            if (commandActivationCollection == null || !commandActivationCollection.CommandActivations.Any())
            {
                Logger.Info($"CommandActivationService - discarded empty command");
                return;
            }

            // Each command is handled on its own, so an exception on one does not stop the rest.
            foreach (var commandActivationData in commandActivationCollection.CommandActivations)
            {
                try
                {
                    var data = commandActivationData.ToByteArray(statusMap);
                    var result = ipc.SendData(data, data.Length, "CommandSrv");
                    // The IPC result is only logged; only exceptions produce an acknowledgement
                    // from this handler.
                    Logger.Info($"Send ipc data res {result}");

                }
                catch (Exception ex)
                {
                    Logger.Error($"CommandActivation error: CommandId: " + commandActivationData.CommandID + " - " + ex.Message);
                    sendCommandAckData.CommandAcks.Add(new CommandAckData()
                    {
                        CommandID = commandActivationData.CommandID,
                        Status = CommandAckData.CommandAckStatus.KO,
                        StatusMessage = ex.Message
                    });
                }
            }

            // Only the KO entries gathered above are published; if every command went out without
            // throwing, nothing is sent.
            if (sendCommandAckData.CommandAcks.Count > 0)
            {
                if (messageBroker.Send(config.OutcomingQueue, sendCommandAckData))
                {
                    Logger.Info($"Send in the topic {config.OutcomingQueue} , num commands feedback {sendCommandAckData.CommandAcks.Count}");
                }
                else
                {
                    Logger.Error($"Error when send the message in the topic");
                }


            }

        }
    }
}
