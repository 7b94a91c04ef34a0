using System;
using System.Collections.Generic;
using System.Linq;
using Braroro.Italia.TC.Libs.OmniaTcp.Utils;
using Braroro.Elvovia.TC.Libs.DataModels;
using Braroro.Elvovia.TC.Libs.StatusMap;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{

    [Serializable]
    public class CommandActivationCollection : IData
    {
        public string Type { get; set; }
        public string GUID { get; set; }

        public List<CommandActivationData> CommandActivations { get; set; } = new List<CommandActivationData>();
    }

    [Serializable]
    public class CommandActivationData : OmniaMsgHeader
    {
        public string CommandID { get; set; }
        public string ObjectGUID { get; set; }
        public string Source { get; set; }
        public string CommandType { get; set; }

        public List<ParameterData> CommandParameters { get; set; } = new List<ParameterData>();

        public CommandActivationData() : base()
        {
            IdSender = 0x04;
            IdAddress = 0x00;
            BClass = 0x04;
            BType = 0x01;
            BSenderType = 0x03;
            BAddressType = 0x03;
        }

        public byte GetCommandStatusId()
        {
            switch (CommandType)
            {
                case "TIMEPLAN":
                case "CENTRALIZE":
                case "ISOLATED":
                    return 0x00;
                case "NORMAL":
                    return 0x01;
                case "FLASH":
                    return 0x04;
                default:
                    throw new ArgumentException(CommandAckData.GetStatusMessage(0x04));
            }
        }

        public byte GetCommandOpModeId()
        {
            switch (CommandType)
            {
                case "TIMEPLAN":
                    return 0x00;
                case "NORMAL":
                    return 0x04;
                case "CENTRALIZE":
                    return 0x06;
                case "ISOLATED":
                    return 0x03;
                case "FLASH":
                    return 0x00;
                default:
                    throw new ArgumentException(CommandAckData.GetStatusMessage(0x04));
            }
        }

        public byte[] ToByteArray(IStatusMap statusMap)
        {
            if (string.IsNullOrEmpty(ObjectGUID))
            {
                throw new ArgumentNullException(CommandAckData.GetStatusMessage(0x06));
            }

            Asset asset = statusMap.Asset.Get(ObjectGUID.ToLowerInvariant());
            if (asset == null)
            {
                throw new ArgumentNullException(CommandAckData.GetStatusMessage(0x06));
            }

            IdAddress = asset.Id;

            base.ToByteArray();

            Byte.TryParse(CommandParameters.FirstOrDefault(x => x.Parameter == "PROGRAM")?.Value, out Byte program);
            var active = CommandParameters.FirstOrDefault(x => x.Parameter == "ACTIVE")?.Value;

            var offset = 18;
            byte bCommandStatus = GetCommandStatusId();
            byte bOperatingMode = GetCommandOpModeId();
            byte bPlanState = program; //0-127
            byte bAlignment = 0;
            byte bGreenTime = 79;//default 79 = 10 secs green time
            byte bCycleTime = 100;
            byte bCorrection = 1;
            byte bOffset = 255;
            byte Val_1 = 0;

            if (!Int32.TryParse(CommandID, out int commandId))
            {
                throw new ArgumentNullException(CommandAckData.GetStatusMessage(0x04));
            }

            DateTime taskTime = new DateTime(2099, 12, 31, 23, 59, 59);
            var deferralTime = DateTime.MinValue;

            // Inhibition of past activation
            //TimeStamp (Inizio inserimento comando/relativo programma da inserire)
            PutTimestamp(byteArrayData, offset, (active == "0" && bCommandStatus == 0x00 ? deferralTime : taskTime));

            offset = offset + 6;

            //CommandState(Comando da eseguire es.NORMAL, FLASH, ecc…)
            byteArrayData[offset++] = bCommandStatus;

            //OperatingMode(invece di eseguire il comando attivo eseguo es.OFF, MAN, TRAN per fare test)
            byteArrayData[offset++] = bOperatingMode;

            //PlanState(Programma da inserire e range da 0 - 127)
            byteArrayData[offset++] = bPlanState;

            //Allineamento del programma da inserire(sarà un valore compreso fra 0 - 255)
            byteArrayData[offset++] = bAlignment;

            //GreenTime massimo di verde 
            byteArrayData[offset++] = bGreenTime;

            //CycleTime massimo di verde(meglio usare questo di GreenTime)
            byteArrayData[offset++] = bCycleTime;

            // Correction, primi 5 bit (0-4)  	Codice Errore Comando (0-31)
            //           5-7  	Periodo correzione di tempo, ogni gruppo di 8 secondi (0-255)
            byteArrayData[offset++] = bCorrection;

            //Offset(Da 0 a 100 : spostaremo più o meno il programma da in insetimento)
            byteArrayData[offset++] = bOffset;

            //Val_1(Valore da passare a seconda del comando - default = 0 -)
            byteArrayData[offset++] = Val_1;

            //CommandID(è un int)
            IntToByteArray(byteArrayData, offset++, commandId);

            offset = offset + 4;

            return byteArrayData;
        }
    }
}
