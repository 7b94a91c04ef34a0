/*
 * Identifies a child object by its type and GUID, with equality and hashing based on just those
 * two strings.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    public class ChildObjectData : IData, IEquatable<ChildObjectData>
    {
        /// <summary>
        /// Both values are required, and a null for either throws ArgumentNullException, though the
        /// public setters can still assign null later.
        /// </summary>
        public ChildObjectData(string type, string guid)
        {
            Type = type ?? throw new ArgumentNullException(nameof(type));
            GUID = guid ?? throw new ArgumentNullException(nameof(guid));
        }

        public string Type { get; set; }
        public string GUID { get; set; }

        public override bool Equals(object obj) => Equals(obj as ChildObjectData);
        public bool Equals([AllowNull] ChildObjectData other) => other != null && GUID == other.GUID && Type == other.Type;
        public override int GetHashCode() => HashCode.Combine(GUID, Type);
    }
}
