using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using ExportSolidPlugin.Palette;

namespace ExportSolidPlugin.Services.Surface;

/// <summary>
/// Surface + Tile progress logger.
/// Writes progress events to the Export Progress window.
/// </summary>
internal sealed class SurfaceProgressLog : IDisposable
{
    /// <summary>
    /// Every window call goes through ?. and a catch-all, so a null window turns each method into a
    /// no-op, and a window failure never reaches the export.
    /// </summary>
    private readonly ExportProgressWindow? _window;
    private readonly string _surfaceName;
    /// <summary>
    /// Reset by SetTotal. Only the top-level tile methods advance _completedTiles; the sub-tile,
    /// split and reason methods do not.
    /// </summary>
    private int _totalTilesCount = 0;
    private int _completedTiles = 0;

    public string? FilePath { get; private set; }

    /// <summary>
    /// Create a surface progress logger.
    /// </summary>
    /// <param name="dwgOutPath">Output DWG path.</param>
    /// <param name="surfaceName">Surface display name.</param>
    /// <param name="window">Progress window to update.</param>
    public SurfaceProgressLog(string dwgOutPath, string surfaceName, ExportProgressWindow? window = null)
    {
        _window = window;
        // _surfaceName is the key for every window call, so a blank name maps to "Surface", and
        // all blank-named surfaces share one node.
        _surfaceName = string.IsNullOrWhiteSpace(surfaceName) ? "Surface" : surfaceName;
        
        // Ensure surface node exists in window
        try
        {
            // The node must exist before SetActiveSurface can select it. Each call has its own
            // try, so a failure here still lets the second call run.
            _window?.AddSurfaceNodeIfNotExists(_surfaceName);
        }
        catch { }
        
        // Set this as the active surface
        try
        {
            _window?.SetActiveSurface(_surfaceName);
        }
        catch { }
    }

    /// <summary>Flush and close the logger.</summary>
    public void Dispose()
    {
        // No FileStream to dispose
    }

    /// <summary>Debug hook; does nothing.</summary>
    public void DBG(string msg) { }

    /// <summary>Tile count hook; does nothing.</summary>
    public void WriteTilesCount(int count) { }

    /// <summary>Solids total hook; does nothing.</summary>
    public void WriteSolidsTotal(int count) { }

    /// <summary>Sets the number of tiles we expect to process and resets counters.</summary>
    public void SetTotal(int total)
    {
        // Call SetTotal before the first tile. Otherwise the bar keeps counting against the
        // previous total.
        _totalTilesCount = total;
        _completedTiles = 0;
        
        // Update progress bar to 0%
        try
        {
            _window?.SetActiveSurfaceTiles(_surfaceName, 0, _totalTilesCount);
        }
        catch { }
    }

    /// <summary>Marks that we've started working on a specific tile.</summary>
    public void TileStart(string tileName)
    {
        // Blank names become "Tile", so several blank-named tiles address the same node.
        if (string.IsNullOrWhiteSpace(tileName)) tileName = "Tile";
        
        // Add tile node to tree (appears as in-progress)
        try { _window?.AddTileNode(_surfaceName, tileName); } catch { }
        
        // Highlight as active
        try { _window?.SetTileActive(_surfaceName, tileName); } catch { }
    }

    /// <summary>Marks a tile as successfully completed with N solids found.</summary>
    /// <param name="idx">Tile number (1-based).</param>
    /// <param name="total">Total tiles in batch.</param>
    /// <param name="solids">Number of valid solids exported.</param>
    /// <param name="tileName">Name of the tile (optional).</param>
    public void TileOk(int idx, int total, int solids, string? tileName = null)
    {
        // A blank name falls back to "Tile {idx}" (idx 3 gives "Tile 3"), not to the "Tile" used
        // by TileStart. Pass the same non-blank name to both calls so they reach one node.
        string displayName = string.IsNullOrWhiteSpace(tileName) ? $"Tile {idx}" : tileName;
        // Counted whatever the solid count. The bar uses _totalTilesCount, not the total argument.
        _completedTiles++;
        
        // Mark node as done and successful
        try { _window?.MarkTileDone(_surfaceName, displayName, solids > 0); } catch { }
        
        // Update progress bar
        try { _window?.SetActiveSurfaceTiles(_surfaceName, _completedTiles, _totalTilesCount); } catch { }
    }

    /// <summary>Marks a tile as completed, but only if it wasn't split into sub-tiles.</summary>
    /// <param name="idx">Tile number (1-based).</param>
    /// <param name="total">Total tiles in batch.</param>
    /// <param name="solids">Number of valid solids exported.</param>
    /// <param name="tileName">Name of the tile (optional).</param>
    public void TileOkIfNotSplit(int idx, int total, int solids, string? tileName = null)
    {
        // Same fallback naming as TileOk.
        string displayName = string.IsNullOrWhiteSpace(tileName) ? $"Tile {idx}" : tileName;
        // The counter advances even when the window leaves the node open because it was split.
        _completedTiles++;
        
        // The window decides whether the node was split. solids > 0 gives the success flag.
        try { _window?.MarkTileDoneIfNotSplit(_surfaceName, displayName, solids > 0); } catch { }
        try { _window?.SetActiveSurfaceTiles(_surfaceName, _completedTiles, _totalTilesCount); } catch { }
    }

    /// <summary>Logs a tile that completed but with a warning.</summary>
    /// <param name="idx">Tile number (1-based).</param>
    /// <param name="total">Total tiles in batch.</param>
    /// <param name="solids">Number of valid solids exported.</param>
    /// <param name="note">Warning message.</param>
    /// <param name="tileName">Name of the tile (optional).</param>
    public void TileWarn(int idx, int total, int solids, string note, string? tileName = null)
    {
        string displayName = string.IsNullOrWhiteSpace(tileName) ? $"Tile {idx}" : tileName;
        // Counted like a success. Only solids > 0 decides the success flag.
        _completedTiles++;
        
        // Mark as done - warnings are treated as partial successes
        try { _window?.MarkTileDone(_surfaceName, displayName, solids > 0); } catch { }
        try { _window?.SetActiveSurfaceTiles(_surfaceName, _completedTiles, _totalTilesCount); } catch { }
    }

    /// <summary>Logs a tile that failed during export with an exception.</summary>
    /// <param name="idx">Tile number (1-based).</param>
    /// <param name="total">Total tiles in batch.</param>
    /// <param name="stage">Which stage failed (e.g., "3D from surface", "copy to db").</param>
    /// <param name="ex">The exception that was thrown.</param>
    /// <param name="tileName">Name of the tile (optional).</param>
    public void TileFail(int idx, int total, string stage, Exception ex, string? tileName = null)
    {
        string displayName = string.IsNullOrWhiteSpace(tileName) ? $"Tile {idx}" : tileName;
        // Counted toward progress like any finished tile.
        _completedTiles++;
        
        // Mark as failed
        try { _window?.MarkTileDone(_surfaceName, displayName, false); } catch { }
        try { _window?.SetActiveSurfaceTiles(_surfaceName, _completedTiles, _totalTilesCount); } catch { }
    }

    /// <summary>Logs that a tile failed and will be split into smaller tiles; does not mark done yet.</summary>
    public void TileFailOrSplit(int idx, int total, string? tileName = null)
    {
        // The parent counts once for the bar, while its node stays open for the sub-tiles. The
        // sub-tiles never add to the counter, so the bar reaches the total once every top-level
        // tile has reported.
        _completedTiles++;
        
        // Update progress bar only; the tile node is updated when children complete
        try { _window?.SetActiveSurfaceTiles(_surfaceName, _completedTiles, _totalTilesCount); } catch { }
    }

    /// <summary>Marks a tile as failed with a reason (for tracking failed tile export attempts).</summary>
    public void TileFailWithReason(string tileName, string reason)
    {
        // Changes only the node. The progress counter is untouched.
        if (string.IsNullOrWhiteSpace(tileName)) tileName = "Tile";
        try { _window?.MarkTileFailedWithReason(_surfaceName, tileName, reason); } catch { }
    }

    /// <summary>Marks that a tile was split into sub-tiles for recursive processing.</summary>
    public void TileSplit(string tileName, bool partialSuccess)
    {
        // partialSuccess is passed through to the window unchanged.
        if (string.IsNullOrWhiteSpace(tileName)) tileName = "Tile";
        try { _window?.MarkTileSplit(_surfaceName, tileName, partialSuccess); } catch { }
    }

    /// <summary>Overloads without a tile name.</summary>
    public void TileOk(int idx, int total, int solids) => TileOk(idx, total, solids, null);
    public void TileWarn(int idx, int total, int solids, string note) => TileWarn(idx, total, solids, note, null);
    public void TileFail(int idx, int total, string stage, Exception ex) => TileFail(idx, total, stage, ex, null);

    /// <summary>Logs the start of a sub-tile export within a parent tile.</summary>
    /// <param name="tileName">Name of parent tile.</param>
    /// <param name="subTileName">Name of sub-tile being processed.</param>
    public void SubTileStart(string tileName, string subTileName)
    {
        // Both names are normalised the same way as in SubTileOk and SubTileFail, so the three
        // calls agree on blank input.
        if (string.IsNullOrWhiteSpace(tileName)) tileName = "Tile";
        if (string.IsNullOrWhiteSpace(subTileName)) subTileName = "SubTile";
        
        // Add sub-tile node to tree (appears as in-progress)
        try { _window?.AddSubTileNode(_surfaceName, tileName, subTileName); } catch { }
    }

    /// <summary>Logs successful completion of a sub-tile.</summary>
    /// <param name="tileName">Name of parent tile.</param>
    /// <param name="subTileName">Name of sub-tile.</param>
    public void SubTileOk(string tileName, string subTileName)
    {
        if (string.IsNullOrWhiteSpace(tileName)) tileName = "Tile";
        if (string.IsNullOrWhiteSpace(subTileName)) subTileName = "SubTile";
        // The parent name is not passed here, so the window finds the sub-tile by its own name
        // alone.
        try { _window?.MarkTileDoneIfNotSplit(_surfaceName, subTileName, true); } catch { }
    }

    /// <summary>Logs failure of a sub-tile export.</summary>
    /// <param name="tileName">Name of parent tile.</param>
    /// <param name="subTileName">Name of sub-tile.</param>
    public void SubTileFail(string tileName, string subTileName)
    {
        if (string.IsNullOrWhiteSpace(tileName)) tileName = "Tile";
        if (string.IsNullOrWhiteSpace(subTileName)) subTileName = "SubTile";
        try { _window?.MarkTileDoneIfNotSplit(_surfaceName, subTileName, false); } catch { }
    }

    /// <summary>Logs that all work for this surface is complete.</summary>
    public void DoneOk()
    {
        // No counter or total check: the surface is marked done whatever the tile results were.
        try { _window?.MarkSurfaceDone(_surfaceName, true); } catch { }
    }

    /// <summary>Logs that the surface failed and could not be exported.</summary>
    /// <param name="reason">Explanation of why it failed.</param>
    public void DoneFailed(string reason = "Export failed")
    {
        // Store the failure reason for later use in MarkSurfaceDone
        try { _window?.SetFailureReason(_surfaceName, reason); } catch { }
        
        // Mark surface as failed
        try { _window?.MarkSurfaceDone(_surfaceName, false); } catch { }
    }

    /// <summary>Mark surface as failed when it needs to be split into tiles.</summary>
    public void MarkSurfaceFailedSplitting()
    {
        // Uses MarkSurfaceFailed, not MarkSurfaceDone, and stores no failure reason.
        try { _window?.MarkSurfaceFailed(_surfaceName); } catch { }
    }

    /// <summary>Mark an existing tile node as splitting.</summary>
    public void TileSplitting(string tileName)
    {
        if (string.IsNullOrWhiteSpace(tileName)) tileName = "Tile";
        try { _window?.MarkTileSplitting(_surfaceName, tileName); } catch { }
    }


    /// <summary>Mark an existing tile node as splitting.</summary>
    public void MarkTileSplitting(string tileName)
    {
        // Same window call as TileSplitting.
        if (string.IsNullOrWhiteSpace(tileName)) tileName = "Tile";
        try { _window?.MarkTileSplitting(_surfaceName, tileName); } catch { }
    }

}
