/*
 * Holds one alignment record with value equality: two records match when every scalar field, the
 * geo info and the contents of the child object list agree. SupportedCommands takes no part in
 * Equals or GetHashCode, so two records that differ only in their commands compare equal.
 */
using System;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using Braroro.Elvovia.TC.Libs.DataModels.Controller;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    public class AlignmentData : IData, IEquatable<AlignmentData>
    {
        public string GUID { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string Type { get; set; }
        public string Model { get; set; }
        public GeoInfoData GeoInfo { get; set; }
        public string LastUpdateTimeUTC { get; set; }
        public List<ChildObjectData> ChildObjects { get; set; }
        public List<SupportedCommand> SupportedCommands { get; set; }

        public override bool Equals(object obj) => this.Equals(obj as AlignmentData);
        /// <summary>
        /// GeoInfo goes through the static object.Equals, so two null values count as equal, while
        /// the child lists are compared by content rather than by reference.
        /// </summary>
        public bool Equals([AllowNull] AlignmentData other) =>
                other != null &&
                GUID == other.GUID &&
                Code == other.Code &&
                Description == other.Description &&
                Type == other.Type &&
                Model == other.Model &&
                Equals(GeoInfo, other.GeoInfo) &&
                LastUpdateTimeUTC == other.LastUpdateTimeUTC &&
                ChildObjects.ContentEquals(other.ChildObjects);
        /// <summary>
        /// Combines the same fields that Equals compares, with the child list folded into one
        /// content hash so equal lists give equal hashes.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(GUID, Code, Description, Type, Model, GeoInfo, LastUpdateTimeUTC, ChildObjects.ContentHashCode());
    }
}
