/*
 * Receives plan update commands from the plan ingestion broker on the configured incoming queue,
 * hands each one to the interface agent's SelectUpdatePlan, and publishes a single-entry
 * acknowledgement on the outgoing queue through a second broker. The acknowledgement is OK only
 * when the agent's first result carries the status message "OK"; any other message, or the message
 * of an exception, yields KO. ExecuteAsync sets up the subscription and may also replay a command
 * read from a JSON file in the working directory.
 */
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting;
using Braroro.Elvovia.TC.Libs.DataLayer.UTCInterface;
using Braroro.Elvovia.TC.Libs.DataModels.UTCInterface;
using Braroro.Elvovia.TC.Omnia.UTCInterface.Config;
using Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel;
using Braroro.Elvovia.TC.Omnia.UTCInterface.PubSub;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.StatusMap;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.Services
{
    internal class PlanIngestionService : HostedServiceBase
    {
        #region Protected Fields

        protected readonly IPlanIngestionServiceConfig config;
        /// <summary>
        /// Used only for outgoing acknowledgements; planIngestionBroker handles the incoming side
        /// and the startup replay.
        /// </summary>
        private readonly IEvdavelBroker evdavelBroker;
        protected readonly IMessageBroker messageBroker;
        private readonly IPlanIngestionBroker planIngestionBroker;
        private readonly IUTCInterfaceAgent interfaceAgent;
        private readonly IJsonSerializer jsonSerializer;
        protected readonly IStatusMap statusMap;

        #endregion Protected Fields

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="PlanIngestionService"/> class.
        /// </summary>
        /// <exception cref="ArgumentNullException">
        /// config
        /// or
        /// statusMap
        /// </exception>
        public PlanIngestionService(IPlanIngestionServiceConfig config,
            IEvdavelBroker evdavelBroker, IPlanIngestionBroker planIngestionBroker, IUTCInterfaceAgent interfaceAgent, IJsonSerializer jsonSerializer, IStatusMap statusMap)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            this.evdavelBroker = evdavelBroker;
            this.planIngestionBroker = planIngestionBroker;
            this.interfaceAgent = interfaceAgent;
            this.jsonSerializer = jsonSerializer;
            this.statusMap = statusMap ?? throw new ArgumentNullException(nameof(statusMap));
        }

        #endregion Public Constructors

        #region Protected Methods

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // No enabled flag is checked here, so the subscription is always made.
            planIngestionBroker.Subscribe(config.IncomingQueue);
            planIngestionBroker.MessageReceived += MessageReceived;

            // The deserialized command is sent to the incoming queue after a blocking 10-second
            // wait, so it goes through MessageReceived and UpdatePlan like any broker message.
            if (System.IO.File.Exists("planIngestionTestCommand.json"))
            {
                var data = System.IO.File.ReadAllText("planIngestionTestCommand.json");

                var updatePlanDto = jsonSerializer.Deserialize<UpdatePlanDto>(data);
                Logger.Debug($"Sending UpdatePlan command");
                Thread.Sleep(10000);
                planIngestionBroker.Send(config.IncomingQueue, updatePlanDto);
            }

            return Task.CompletedTask;
        }
        #endregion Protected Methods

        #region Private Methods
        
        /// <summary>
        /// Passes a received plan update on to UpdatePlan.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="PlanIngestionBrokerMessageEventArgs"/> instance containing the event data.</param>
        private void MessageReceived(object sender, PlanIngestionBrokerMessageEventArgs e)
        {
            UpdatePlan(e.Message);
        }

        /// <summary>
        /// Updates the plan library and sends the command acknowledgement.
        /// </summary>
        /// <param name="cmd">The command.</param>
        private void UpdatePlan(UpdatePlanDto cmd)
        {
            // A null command, a null or empty plan library, or a blank GUID is dropped with no
            // acknowledgement; CommandID is not checked.
            if (cmd == null || cmd.PlanLibrary == null || !cmd.PlanLibrary.Any() || string.IsNullOrWhiteSpace(cmd.GUID))
            {
                Logger.Info($"PlanIngestionService - discarded empty command");
                return;
            }

            // The whole command is serialized into the debug log.
            Logger.Debug($"Received UpdatePlan command " + jsonSerializer.Serialize(cmd));

            var commandAckData = new CommandAckCollection();

            var resultUpdate = string.Empty;
            try
            {
                // Only the first result's StatusMessage is used; if this line throws, the catch
                // puts the exception message in its place.
                resultUpdate = interfaceAgent.SelectUpdatePlan(cmd).FirstOrDefault().StatusMessage;

            }
            catch (Exception ex)
            {
                Logger.Error($"UpdatePlan error: CommandId: " + cmd.CommandID + " - "  +  ex.Message);
                resultUpdate = ex.Message;
            }
            finally
            {
                // Running in finally means an acknowledgement is built and sent whether the update
                // succeeded or threw. The comparison is exact and case-sensitive: "OK" gives OK,
                // while "ok" or any error text gives KO and carries that text.
                commandAckData.CommandAcks.Add(new CommandAckData()
                {
                    CommandID = cmd.CommandID,
                    Status = resultUpdate == "OK" ? CommandAckData.CommandAckStatus.OK : CommandAckData.CommandAckStatus.KO,
                    StatusMessage = resultUpdate
                });


                {
                    // The send result is only logged; a failed acknowledgement is not retried.
                    if (evdavelBroker.Send(config.OutcomingQueue, commandAckData))
                    {
                        Logger.Info($"Send in the topic {config.OutcomingQueue} , num commands feedback {commandAckData.CommandAcks.Count}");
                    }
                    else
                    {
                        Logger.Error($"Error when send the message in the topic");
                    }


                }

            }

        }

        #endregion Private Methods
    }
}
