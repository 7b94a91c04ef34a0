using System;
using System.Diagnostics.CodeAnalysis;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    public class ChildObjectData : IData, IEquatable<ChildObjectData>
    {
        public ChildObjectData(string type, string gUID)
        {
            Type = type ?? throw new ArgumentNullException(nameof(type));
            GUID = gUID ?? throw new ArgumentNullException(nameof(gUID));
        }

        public string Type { get; set; }
        public string GUID { get; set; }

        public override bool Equals(object obj) => Equals(obj as ChildObjectData);
        public bool Equals([AllowNull] ChildObjectData other) => other != null && GUID == other.GUID && Type == other.Type;
        public override int GetHashCode() => HashCode.Combine(GUID, Type);
    }
}
