namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    public class TLCSignalGroupChildObjectData : ChildObjectData
    {
        public TLCSignalGroupChildObjectData(string type, string gUID) : base(type, gUID)
        {
        }

        public string ProgressID { get; set; }

        public string Description { get; set; }
    }
}
