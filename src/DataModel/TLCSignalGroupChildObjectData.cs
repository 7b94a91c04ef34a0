/*
 * Child object record for a signal group that adds a progress id and a description to the type and
 * GUID passed to the base.
 */
namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    public class TLCSignalGroupChildObjectData : ChildObjectData
    {
        public TLCSignalGroupChildObjectData(string type, string guid) : base(type, guid)
        {
        }

        public string ProgressID { get; set; }

        public string Description { get; set; }
    }
}
