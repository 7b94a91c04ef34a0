/*
 * Stand-in for the status map library: the map of the archive's assets, read from the archive file.
 */
using System;
using System.Linq;
using Braroro.Elvovia.TC.Libs.DataLayer.Archive;
using Braroro.Elvovia.TC.Libs.DataModels;

namespace Braroro.Elvovia.TC.Libs.StatusMap
{
    public interface IStatusMap
    {
        AssetMap Asset { get; }
    }

    public class AssetMap
    {
        private readonly ArchiveFile archive;

        public AssetMap(ArchiveFile archive)
        {
            this.archive = archive;
        }

        /// <summary>
        /// The asset whose Uid matches, whatever its case, or null.
        /// </summary>
        public Asset Get(string uid) =>
            this.archive.Read().Assets.FirstOrDefault(asset => string.Equals(asset.Uid, uid, StringComparison.OrdinalIgnoreCase));
    }

    public class StatusMapImplementation : IStatusMap
    {
        public StatusMapImplementation(ArchiveFile archive)
        {
            this.Asset = new AssetMap(archive);
        }

        public AssetMap Asset { get; }
    }
}
