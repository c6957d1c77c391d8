using ExportSolidPlugin.Models;

namespace ExportSolidPlugin.Palette
{
    /// <summary>
    /// Controls how corridor solids are merged before export.
    /// </summary>
    public enum MergerMode
    {
        /// <summary>Every code × corridor exports as its own solid.</summary>
        PerCodePerCorridor = 1,

        /// <summary>Codes that share a corridor merge into one solid per corridor.</summary>
        AllCodesPerCorridor = 2,

        /// <summary>Same code across corridors merges into one solid per code.</summary>
        PerCodeAllCorridors = 3,

        /// <summary>Every code × corridor merges into a single solid.</summary>
        AllCodesAllCorridors = 4,

        /// <summary>No merging.</summary>
        NoMerge = 5,
    }
}
