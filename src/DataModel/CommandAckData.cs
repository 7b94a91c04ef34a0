/*
 * Turns a raw acknowledgement message into a command id, an OK/KO status and a readable message.
 * GetInstance reads the id and a single status byte from fixed offsets, then maps that byte twice:
 * once to the OK/KO status and once to the text. Both maps accept the same codes and throw
 * ArgumentException on any other code.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Braroro.Italia.TC.Libs.OmniaTcp.Utils;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    public class CommandAckData
    {
        public enum CommandAckStatus
        {
            OK = 1,
            KO = 0
        }

        public string CommandID { get; set; }

        /// <summary>
        /// Serialized by name, as OK or KO, through StringEnumConverter instead of as the numbers 1
        /// and 0.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public CommandAckStatus Status { get; set; }

        public string StatusMessage { get; set; }

        public static CommandAckData GetInstance(byte[] commandData)
        {
            // Needs at least 23 bytes because the status byte sits at index 22; shorter input
            // throws IndexOutOfRangeException before anything is read.
            if (commandData.Length < 23)
            {
                throw new IndexOutOfRangeException("command data feeback out of range");
            }

            // The command id is read from offset 18 and the status code from index 22; for
            // example, status byte 7 yields Status OK with the message "Not yet start time".
            var commandId = OmniaMsgHeader.ByteArrayToInt(commandData, 18);
            var commandAckStatus = GetStatus(commandData[22]);
            var commandAckMessage = GetStatusMessage(commandData[22]);

            return new CommandAckData
            {
                CommandID = commandId.ToString(),
                Status = commandAckStatus,
                StatusMessage = commandAckMessage
            };
        }

        /// <summary>
        /// Several non-error outcomes count as OK: sent (0), accepted (1), postponed (7) and sent
        /// by Omnia (12). Code 2 and anything above 12 are unsupported and throw.
        /// </summary>
        private static CommandAckStatus GetStatus(byte status)
        {
            switch (status)
            {
                case 0: return CommandAckStatus.OK; // no error (sent)
                case 1: return CommandAckStatus.OK; // no error (acknoledged)
                case 3: return CommandAckStatus.KO; // communication error
                case 4: return CommandAckStatus.KO; // command with errors
                case 5: return CommandAckStatus.KO; // inhibited by priority
                case 6: return CommandAckStatus.KO; // controller not found
                case 7: return CommandAckStatus.OK; // postponed in case of deferral time
                case 8: return CommandAckStatus.KO; // overridden by another activation
                case 9: return CommandAckStatus.KO; // not acknowledged by controller (timeout)
                case 10: return CommandAckStatus.KO; // canceled by user
                case 11: return CommandAckStatus.KO; // generic error
                case 12: return CommandAckStatus.OK; // sent by Omnia (when TRAN, CALL)
                default: throw new ArgumentException("command status not supported");
            }
        }

        /// <summary>
        /// Covers exactly the codes GetStatus covers, so GetInstance never gets a status without a
        /// matching message.
        /// </summary>
        public static string GetStatusMessage(byte status)
        {
            switch (status)
            {
                case 0: return "No errors, command was sent";
                case 1: return "No errors, command was accepted";
                case 3: return "Communication error";
                case 4: return "Invalid command";
                case 5: return "Command inhibited";
                case 6: return "Controller id not found";
                case 7: return "Not yet start time";
                case 8: return "Not executed, another command was executed";
                case 9: return "No reply, timed out";
                case 10: return "Cancelled by User";
                case 11: return "Generic error";
                case 12: return "Sent by Omnia";
                default: throw new ArgumentException("command status not supported");
            }
        }
    }
}
