/*
 * Holds a projection name and optional coordinates, with value equality over all three fields.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Braroro.Elvovia.TC.Omnia.UTCInterface.DataModel
{
    public class GeoInfoData : IEquatable<GeoInfoData>
    {
        public string Projection { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }

        public override bool Equals(object obj)
        {
            return Equals(obj as GeoInfoData);
        }

        /// <summary>
        /// Null, and any object that isn't a GeoInfoData, is unequal; two null coordinates count as
        /// equal.
        /// </summary>
        public bool Equals([AllowNull] GeoInfoData other)
        {
            return other != null &&
                   Projection == other.Projection &&
                   Latitude == other.Latitude &&
                   Longitude == other.Longitude;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Projection, Latitude, Longitude);
        }
    }
}
