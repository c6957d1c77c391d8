/*
 * Cuts a Civil 3D TIN surface into square tiles and writes the result to a new DWG file. Run first
 * refuses surfaces that have more than one TransformBy operation. It then draws one grid rectangle
 * in the source model space for each cell that touches the surface's triangles. The surface and
 * each rectangle are cloned into a fresh database, each rectangle on its own TILE_nnn layer, and
 * every tile is passed to TileSubdivisionService.ProcessTile. Afterwards the cloned surface and
 * any tile outlines that did not succeed are erased, optional review geometry is added,
 * unreferenced TILE_ layers are purged, layer groups are rebuilt and the file is saved; the source
 * rectangles are always erased at the end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.LayerManager;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using ExportSolidPlugin.Palette;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace ExportSolidPlugin.Services.Surface
{
    /// <summary>
    /// Stateless helper whose only entry points are Run and RunAsSurface; the other members support
    /// Run while it builds the output database.
    /// </summary>
    internal static class TileGridBuilder
    {
        /// <summary>
        /// Tile edge length in drawing units, used when the caller gives no grid size; it also
        /// drives the half-tile padding of the extents and the widths of the review polylines.
        /// </summary>
        internal const double DefaultGridSize = 400.0;
        /// <summary>
        /// When true, Run draws review rectangles into the output database after tiling, and skips
        /// erasing the failed tile outlines unless ReviewHidePolygonsOnly is also true.
        /// </summary>
        internal static readonly bool ReviewGeometryOnly = false;
        /// <summary>
        /// When true, and ReviewGeometryOnly is also true, the review pass adds a numbered
        /// rectangle and two hide polygons for every grid cell, not just the two outline
        /// rectangles.
        /// </summary>
        internal static readonly bool ReviewHidePolygonsOnly = false;

        /// <summary>
        /// Replaces each listed character, including space and tab, with an underscore, then trims
        /// underscores from both ends; for example "My Surface:1" becomes "My_Surface_1", and
        /// "&lt;Surface&gt;" becomes "_Surface_" and then "Surface".
        /// </summary>
        private static string MakeSafeLayerName(string name)
        {
            // Null, empty or whitespace-only input falls back to the fixed name "Surface".
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Surface";
            }

            var invalidChars = new char[] { '<', '>', '/', '\\', '\"', ':', ';', '?', '*', '|', '=', ' ', '\t' };
            var sb = new StringBuilder();
            foreach (var c in name)
            {
                bool invalid = false;
                foreach (var ch in invalidChars)
                {
                    if (c == ch)
                    {
                        invalid = true;
                        break;
                    }
                }
                sb.Append(invalid ? '_' : c);
            }
            // Trimming can leave nothing at all, as with an input made only of invalid characters
            // such as "**", so the result needs the same fallback as an empty input.
            string result = sb.ToString().Trim('_');
            
            if (string.IsNullOrWhiteSpace(result))
            {
                return "Surface";
            }
            return result;
        }

        /// <summary>
        /// Counts the TransformBy entries in the surface's operation list. A null surface or any
        /// exception while reading the list gives 0, and an entry that throws when accessed is
        /// simply left out of the count.
        /// </summary>
        internal static int CountTransformOperations(TinSurface tin)
        {
            if (tin == null)
            {
                return 0;
            }

            try
            {
                SurfaceOperationCollection operations = tin.Operations;
                int transformCount = 0;
                // Items are read by index, so one unreadable operation only loses that entry
                // instead of ending the whole count.
                for (int i = 0; i < operations.Count; i++)
                {
                    try
                    {
                        if (operations[i] is SurfaceOperationTransformBy)
                        {
                            transformCount++;
                        }
                    }
                    catch
                    {
                    }
                }

                return transformCount;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Writes the tiled export to outPath. Null or empty arguments end the call before any file
        /// is touched. Any exception after the log is opened is reported through log.DoneFailed
        /// instead of being thrown to the caller. depthSigned and gridSize are passed unchanged to
        /// TileSubdivisionService.ProcessTile for every tile.
        /// </summary>
        internal static void Run(Database srcDb, ObjectId surfaceId, string outPath, double depthSigned, string surfaceName, double gridSize = DefaultGridSize, ExportProgressWindow progressWindow = null)
        {
            if (srcDb == null || surfaceId.IsNull)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(outPath))
            {
                return;
            }

            // The output folder is created when missing, and an old file at outPath is deleted, so
            // a save at the end never meets a file that is already there.
            string outDir = System.IO.Path.GetDirectoryName(outPath);
            if (!string.IsNullOrWhiteSpace(outDir))
            {
                System.IO.Directory.CreateDirectory(outDir);
            }

            if (System.IO.File.Exists(outPath))
            {
                System.IO.File.Delete(outPath);
            }

            string actualLayerName = MakeSafeLayerName(surfaceName ?? "Surface");

            // The progress log is disposed only after the finally block below has erased the
            // source rectangles, so the cleanup still happens inside its lifetime.
            using (var log = new SurfaceProgressLog(outPath, surfaceName, progressWindow))
            {
                // Ids of the grid rectangles added to the source model space; they are cloned one
                // by one later and always erased again in the finally block.
                var boundaryIds = new List<ObjectId>();
                // Half-tile-padded surface extents, snapped to 0.001. They stay NaN when the
                // surface has no readable extents, and the review pass checks for that.
                double surfMinX = double.NaN, surfMinY = double.NaN, surfMaxX = double.NaN, surfMaxY = double.NaN;
                SurfaceExportService.SurfaceTriangleIndex triangleIndex = null;
                try
                {
                    // The transform count is read in its own short read-only transaction, which is
                    // committed before the main one is opened.
                    int transformOperationCount = 0;
                    using (Transaction transactionTransforms = srcDb.TransactionManager.StartTransaction())
                    {
                        TinSurface tinTransforms = transactionTransforms.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;
                        transformOperationCount = CountTransformOperations(tinTransforms);
                        transactionTransforms.Commit();
                    }

                    // One TransformBy operation is accepted; two or more end the run with a
                    // failure message before any geometry is created.
                    if (transformOperationCount > 1)
                    {
                        string transformMessage = $"Surface has {transformOperationCount} Transform operations.";
                        log.DoneFailed(transformMessage);
                        return;
                    }

                    // The grid is built in the source drawing because only the surface there can
                    // be tested for triangle overlap; the rectangles are cloned into the output
                    // drawing afterwards.
                    using (Transaction tr = srcDb.TransactionManager.StartTransaction())
                    {
                        TinSurface tin = tr.GetObject(surfaceId, OpenMode.ForRead) as TinSurface;
                        Extents3d ext;
                        // If the object is not a TinSurface or has no readable extents, no
                        // rectangles are made, the tile list stays empty and the later steps run
                        // with zero tiles.
                        if (tin != null && SurfaceExportService.TryGetSurfaceExtents(tin, out ext))
                        {
                            // The triangle index is bucketed by gridSize and is used both here to
                            // drop empty cells and later by ProcessTile.
                            triangleIndex = SurfaceExportService.BuildTriangleIndex(tin, gridSize);
                            double surfMinXeff = ext.MinPoint.X, surfMinYeff = ext.MinPoint.Y;
                            double surfMaxXeff = ext.MaxPoint.X, surfMaxYeff = ext.MaxPoint.Y;
                            // The grid starts at the surface's own minimum corner, not at the
                            // padded origin computed below.
                            double irregularMinX = surfMinXeff, irregularMinY = surfMinYeff;

                            // The first grid origin 
                            double gridMinX = surfMinXeff - (gridSize / 2.0);
                            // Worked example with gridSize 400 and surface X from 1000 to 1900:
                            // the padded extents run from 800 to 2100 after snapping, which is
                            // half a tile beyond each side of the surface.
                            double gridMinY = surfMinYeff - (gridSize / 2.0);
                            surfMinX = SurfaceExportService.SnapToTolerance(gridMinX, 0.001);
                            surfMinY = SurfaceExportService.SnapToTolerance(gridMinY, 0.001);
                            surfMaxX = SurfaceExportService.SnapToTolerance(surfMaxXeff + (gridSize / 2.0), 0.001);
                            surfMaxY = SurfaceExportService.SnapToTolerance(surfMaxYeff + (gridSize / 2.0), 0.001);
                            // The rectangles are put on this layer in the source drawing, which is
                            // created there when missing; each clone is moved to its TILE_nnn
                            // layer later.
                            string boundaryLayer = "SURFACE_BOUNDARY";
                            SurfaceExportService.EnsureLayer(srcDb, tr, boundaryLayer);

                            BlockTable btBoundary = (BlockTable)tr.GetObject(srcDb.BlockTableId, OpenMode.ForRead);
                            BlockTableRecord msBoundary = (BlockTableRecord)tr.GetObject(btBoundary[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                            // With X from 1000 to 1900 and size 400, the columns start at 1000,
                            // 1400 and 1800. The last one is clipped to 1900 by Math.Min, so edge
                            // tiles can be narrower than gridSize.
                            for (double x = irregularMinX; x < surfMaxXeff; x += gridSize)
                            {
                                for (double y = irregularMinY; y < surfMaxYeff; y += gridSize)
                                {
                                    // Every corner is snapped to 0.001 so that shared edges of
                                    // neighboring tiles get the same coordinates.
                                    double tMinX = SurfaceExportService.SnapToTolerance(x, 0.001);
                                    double tMinY = SurfaceExportService.SnapToTolerance(y, 0.001);
                                    double tMaxX = SurfaceExportService.SnapToTolerance(Math.Min(x + gridSize, surfMaxXeff), 0.001);
                                    double tMaxY = SurfaceExportService.SnapToTolerance(Math.Min(y + gridSize, surfMaxYeff), 0.001);
                                    // Cells that cover no triangle get no rectangle, so the
                                    // TILE_nnn numbers used later count only the kept cells.
                                    if (!SurfaceExportService.TileIntersectsSurface(triangleIndex, tMinX, tMinY, tMaxX, tMaxY))
                                    {
                                        continue;
                                    }

                                    Polyline pl = new Polyline(4);
                                    pl.AddVertexAt(0, new Point2d(tMinX, tMinY), 0, 0, 0);
                                    pl.AddVertexAt(1, new Point2d(tMaxX, tMinY), 0, 0, 0);
                                    pl.AddVertexAt(2, new Point2d(tMaxX, tMaxY), 0, 0, 0);
                                    pl.AddVertexAt(3, new Point2d(tMinX, tMaxY), 0, 0, 0);
                                    pl.Closed = true;
                                    pl.Layer = boundaryLayer;
                                    // ACI color 8 is set explicitly, so the outline's color does
                                    // not follow its layer.
                                    pl.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 8);
                                    // The rectangle is added to model space first and then
                                    // registered with the transaction, so it is saved when the
                                    // transaction commits.
                                    boundaryIds.Add(msBoundary.AppendEntity(pl));
                                    tr.AddNewlyCreatedDBObject(pl, true);
                                }
                            }
                        }
                        // The commit is reached even when no tiles were made, which keeps the
                        // boundary layer that EnsureLayer may have added.
                        tr.Commit();
                    }

                    // Clone into new database
                    using (Database outDb = new Database(true, true))
                    {
                        // Every write to the output drawing for the surface and the tiles happens
                        // in this one transaction, which is committed just before the save or the
                        // early return.
                        using (Transaction trOut = outDb.TransactionManager.StartTransaction())
                        {
                            BlockTable bt = (BlockTable)trOut.GetObject(outDb.BlockTableId, OpenMode.ForRead);
                            BlockTableRecord ms = (BlockTableRecord)trOut.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                            // Stays Null unless the id map shows the surface was actually copied;
                            // the failure branch below depends on that.
                            ObjectId clonedId = ObjectId.Null;

                            // WblockCloneObjects into the target database
                            var objIdsToClone = new ObjectIdCollection { surfaceId };
                            var idMap = new IdMapping();
                            // Replace mode means a symbol-table record with the same name in the
                            // new database, such as a layer, is replaced by the source record
                            // during the clone.
                            srcDb.WblockCloneObjects(objIdsToClone, ms.ObjectId, idMap, DuplicateRecordCloning.Replace, false);

                            // The id map also holds pairs for records cloned alongside the
                            // surface, such as its layer, so only the pair whose key is surfaceId
                            // is taken.
                            foreach (IdPair pair in idMap)
                            {
                                if (pair.Key == surfaceId && !pair.Value.IsNull)
                                {
                                    clonedId = pair.Value;
                                    break;
                                }
                            }

                            // On clone failure an almost empty drawing is still saved to outPath
                            // before returning, and the finally block still erases the source
                            // rectangles.
                            if (clonedId.IsNull)
                            {
                                log.DoneFailed("Failed to clone surface");
                                trOut.Commit();
                                outDb.SaveAs(outPath, DwgVersion.AC1032);
                                return;
                            }
                            else
                            {
                                try
                                {
                                    // The clone is checked again for more than one TransformBy; an
                                    // exception while reading the clone is ignored and tiling goes
                                    // ahead.
                                    int clonedTransformOperationCount = CountTransformOperations(trOut.GetObject(clonedId, OpenMode.ForRead) as TinSurface);
                                    if (clonedTransformOperationCount > 1)
                                    {
                                        string clonedTransformMessage = $"Cloned surface still has {clonedTransformOperationCount} Transform operations.";
                                        log.DoneFailed(clonedTransformMessage);
                                        trOut.Commit();
                                        outDb.SaveAs(outPath, DwgVersion.AC1032);
                                        return;
                                    }
                                }
                                catch
                                {
                                }

                                // Tiles are numbered from 1 in the order of boundaryIds; the
                                // format gives TILE_001, TILE_002 and so on, and reaches four
                                // digits only at TILE_1000.
                                var tiles = new List<TileInfo>();
                                int index = 0;
                                foreach (ObjectId polyId in boundaryIds)
                                {
                                    index++;
                                    // Each tile layer is created in the output drawing before its
                                    // rectangle is cloned, so the lookup in the layer table below
                                    // can find it.
                                    string layerName = $"TILE_{index:000}";
                                    SurfaceExportService.EnsureLayer(outDb, trOut, layerName);

                                    // If cloning this rectangle fails, OutTileId stays Null, but
                                    // the tile is still added to the list and still processed.
                                    ObjectId clonedPolyId = ObjectId.Null;
                                    try
                                    {
                                        var objIdsToCloneBoundary = new ObjectIdCollection { polyId };
                                        var idMapBoundary = new IdMapping();
                                        // Each rectangle is cloned on its own, which gives one
                                        // IdMapping per tile so its clone can be found by its
                                        // source id.
                                        srcDb.WblockCloneObjects(objIdsToCloneBoundary, ms.ObjectId, idMapBoundary, DuplicateRecordCloning.Replace, false);
                                        foreach (IdPair pair in idMapBoundary)
                                        {
                                            if (pair.Key == polyId && !pair.Value.IsNull)
                                            {
                                                clonedPolyId = pair.Value;
                                                break;
                                            }
                                        }

                                        if (!clonedPolyId.IsNull)
                                        {
                                            DBObject clonedBoundary = trOut.GetObject(clonedPolyId, OpenMode.ForWrite);
                                            Entity ent = clonedBoundary as Entity;
                                            if (ent != null)
                                            {
                                                // The clone arrives on the cloned SURFACE_BOUNDARY
                                                // layer and is moved here to its own tile layer.
                                                LayerTable lt = (LayerTable)trOut.GetObject(outDb.LayerTableId, OpenMode.ForRead);
                                                if (lt.Has(layerName))
                                                {
                                                    ent.LayerId = lt[layerName];
                                                }
                                            }
                                            var clonedPolyline = clonedBoundary as Polyline;
                                            if (clonedPolyline != null)
                                            {
                                                // The Closed flag is set again on the clone, so the
                                                // outline stays closed for the tile processing that
                                                // follows.
                                                clonedPolyline.Closed = true;
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }

                                    // SrcTileId keeps the source rectangle and OutTileId its clone
                                    // in the output drawing; ParentLayerName is left unset here.
                                    tiles.Add(new TileInfo { LayerName = layerName, SrcTileId = polyId, OutTileId = clonedPolyId });
                                }

                                // The tile count is taken once here, and the progress window and
                                // log both receive it before any tile is processed.
                                int totalTiles = tiles.Count;
                                try
                                {
                                    // Progress-window calls are wrapped one by one, so a failure
                                    // in the window never stops the export.
                                    progressWindow?.SetSurfaceTotalTiles(surfaceName, totalTiles);
                                }
                                catch
                                {
                                }

                                try
                                {
                                    progressWindow?.SetActiveSurfaceTiles(surfaceName, 0, totalTiles);
                                }
                                catch
                                {
                                }

                                // Set the total progress BEFORE we start processing any tiles
                                try
                                {
                                    log.SetTotal(totalTiles);
                                }
                                catch
                                {
                                }

                                // The subdivision service's per-surface counter is reset before
                                // this surface's first tile.
                                TileSubdivisionService.ResetSurfaceCounter();
                                // ProcessTile records the output ids of the tiles that succeeded
                                // here; outlines whose ids never get in are erased further down.
                                var succeededTileIds = new HashSet<ObjectId>();
                                // Process each tile 
                                for (int i = 0; i < totalTiles; i++)
                                {
                                    // The loop bound is the count taken before processing, so any
                                    // entries appended to tiles during processing are not visited
                                    // by this loop.
                                    TileInfo tileInfo = tiles[i];
                                    // A null entry is still passed to ProcessTile, and gets a
                                    // one-based fallback label such as "Tile 3" for the log.
                                    string tileLayerName = tileInfo?.LayerName ?? $"Tile {i + 1}";
                                    log.TileStart(tileLayerName);

                                    // Each call gets the padded surface extents, the triangle
                                    // index, the cloned surface, the full tile list and the
                                    // success set. The returned count is the only signal of the
                                    // outcome: greater than zero is logged as success, anything
                                    // else as a failure or a split.
                                    int tilesProcessed = TileSubdivisionService.ProcessTile(outDb, trOut, ms, clonedId, tileInfo, tiles, depthSigned, succeededTileIds, 0, log, surfMinX, surfMinY, surfMaxX, surfMaxY, triangleIndex, gridSize);
                                    // Report completion 
                                    if (tilesProcessed > 0)
                                    {
                                        log.TileOkIfNotSplit(i + 1, totalTiles, tilesProcessed, tileLayerName);
                                    }
                                    else
                                    {
                                        log.TileFailOrSplit(i + 1, totalTiles, tileLayerName);
                                    }
                                }

                                // Delete the surface after all tiles are processed
                                try
                                {
                                    if (!clonedId.IsNull)
                                    {
                                        // The fourth argument opens the object even if it is
                                        // already erased, and the IsErased check below avoids
                                        // erasing it twice.
                                        DBObject clonedSurface = trOut.GetObject(clonedId, OpenMode.ForWrite, false, true);
                                        if (clonedSurface != null && !clonedSurface.IsErased)
                                        {
                                            clonedSurface.Erase();
                                        }
                                    }
                                }
                                catch { }

                                try
                                {
                                    // With both review flags false, as declared, this condition
                                    // holds and failed outlines are removed.
                                    if (ReviewHidePolygonsOnly || !ReviewGeometryOnly)
                                    {
                                        foreach (TileInfo tile in tiles)
                                        {
                                            // A tile is skipped when its clone is missing or it is
                                            // in the success set, so only outlines of tiles that
                                            // did not succeed are erased.
                                            if (tile == null || tile.OutTileId.IsNull || succeededTileIds.Contains(tile.OutTileId))
                                            {
                                                continue;
                                            }

                                            try
                                            {
                                                Entity ent = trOut.GetObject(tile.OutTileId, OpenMode.ForWrite, false, true) as Entity;
                                                if (ent != null && !ent.IsErased)
                                                {
                                                    ent.Erase();
                                                }
                                            }
                                            catch { }
                                        }
                                    }
                                }
                                catch { }

                                // Success is logged before the commit, so it is already logged if
                                // the commit itself throws.
                                log.DoneOk();
                                trOut.Commit();
                            }
                        }

                        // Holds an exception from the review pass so it can be logged as a failure
                        // while the drawing is still saved.
                        Exception reviewGeometryException = null;
                        if (ReviewGeometryOnly)
                        {
                            // The review pass makes the output database the working database while
                            // it runs and restores the previous one in the finally block, even
                            // when it fails.
                            Database? previousWorkingDatabase = HostApplicationServices.WorkingDatabase;
                            try
                            {
                                HostApplicationServices.WorkingDatabase = outDb;

                                // NaN extents mean the surface extents were never read, so no
                                // review rectangle can be placed.
                                if (double.IsNaN(surfMinX) || double.IsNaN(surfMinY) || double.IsNaN(surfMaxX) || double.IsNaN(surfMaxY))
                                {
                                    throw new InvalidOperationException("Review extents were not calculated.");
                                }

                                using (Transaction trReview = outDb.TransactionManager.StartTransaction())
                                {
                                    BlockTable btReview = (BlockTable)trReview.GetObject(outDb.BlockTableId, OpenMode.ForRead);
                                    BlockTableRecord msReview = (BlockTableRecord)trReview.GetObject(btReview[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                                    if (ReviewHidePolygonsOnly)
                                    {
                                        // Taking half a tile back off the padded extents gives the
                                        // surface extents again: with padded X from 800 to 2100
                                        // and size 400, the inner range is 1000 to 1900.
                                        double halfTileInset = gridSize / 2.0;
                                        double innerMinX = surfMinX + halfTileInset;
                                        double innerMinY = surfMinY + halfTileInset;
                                        double innerMaxX = surfMaxX - halfTileInset;
                                        double innerMaxY = surfMaxY - halfTileInset;
                                        SurfaceExportService.EnsureLayer(outDb, trReview, "TILES_BOUNDARY");
                                        SurfaceExportService.EnsureLayer(outDb, trReview, "TILES_OUTER_OFFSET");

                                        // Two wide outlines are drawn: one around the inner
                                        // extents in ACI 4 and one around the padded extents in
                                        // ACI 1.
                                        ObjectId tileBoundaryId = CreateReviewRectangle(trReview, msReview, innerMinX, innerMinY, innerMaxX, innerMaxY, 4, gridSize, "TILES_BOUNDARY");
                                        ObjectId outerOffsetId = CreateReviewRectangle(trReview, msReview, surfMinX, surfMinY, surfMaxX, surfMaxY, 1, gridSize, "TILES_OUTER_OFFSET");
                                        if (tileBoundaryId.IsNull || outerOffsetId.IsNull)
                                        {
                                            throw new InvalidOperationException("Failed to create review rectangles.");
                                        }

                                        // Review cells are numbered in the same column-then-row
                                        // order as the tiles but without the triangle test, so
                                        // review number nnn can differ from tile number nnn
                                        // whenever empty cells were skipped.
                                        int reviewTileNumber = 0;
                                        for (double x = innerMinX; x < innerMaxX; x += gridSize)
                                        {
                                            for (double y = innerMinY; y < innerMaxY; y += gridSize)
                                            {
                                                reviewTileNumber++;
                                                // Each review cell gets a TILE_nnn layer for its
                                                // rectangle and a TILE_nnn_HIDE_ALL layer for its
                                                // two hide polygons.
                                                string reviewTileLayerName = $"TILE_{reviewTileNumber:000}";
                                                string reviewHideLayerName = reviewTileLayerName + "_HIDE_ALL";
                                                SurfaceExportService.EnsureLayer(outDb, trReview, reviewTileLayerName);
                                                SurfaceExportService.EnsureLayer(outDb, trReview, reviewHideLayerName);

                                                double tMinX = SurfaceExportService.SnapToTolerance(x, 0.001);
                                                double tMinY = SurfaceExportService.SnapToTolerance(y, 0.001);
                                                // As in the tiling loop, the last column and row are
                                                // clipped to the inner maximum, so edge cells can be
                                                // narrower than gridSize.
                                                double tMaxX = SurfaceExportService.SnapToTolerance(Math.Min(x + gridSize, innerMaxX), 0.001);
                                                double tMaxY = SurfaceExportService.SnapToTolerance(Math.Min(y + gridSize, innerMaxY), 0.001);

                                                ObjectId tileRectId = CreateReviewTileRectangle(trReview, msReview, tMinX, tMinY, tMaxX, tMaxY, reviewTileLayerName);
                                                ObjectIdCollection reviewHideIds = CreateReviewHidePolygons(
                                                    trReview,
                                                    msReview,
                                                    surfMinX,
                                                    surfMinY,
                                                    surfMaxX,
                                                    surfMaxY,
                                                    tMinX,
                                                    tMinY,
                                                    tMaxX,
                                                    tMaxY,
                                                    gridSize,
                                                    reviewHideLayerName);

                                                // Each cell must produce its rectangle and exactly
                                                // two hide polygons, or the whole review pass fails.
                                                if (tileRectId.IsNull || reviewHideIds.Count != 2)
                                                {
                                                    throw new InvalidOperationException($"Failed to create review geometry for {reviewTileLayerName}.");
                                                }
                                            }
                                        }

                                        // Zero cells happens only when the inner range is empty in
                                        // X or in Y.
                                        if (reviewTileNumber == 0)
                                        {
                                            throw new InvalidOperationException("No review tiles were created.");
                                        }
                                    }
                                    else
                                    {
                                        // This path draws only the two outline rectangles, without
                                        // any per-cell geometry.
                                        double halfTileInset = gridSize / 2.0;
                                        double innerMinX = surfMinX + halfTileInset;
                                        double innerMinY = surfMinY + halfTileInset;
                                        double innerMaxX = surfMaxX - halfTileInset;
                                        double innerMaxY = surfMaxY - halfTileInset;
                                        SurfaceExportService.EnsureLayer(outDb, trReview, "TILES_BOUNDARY");
                                        SurfaceExportService.EnsureLayer(outDb, trReview, "TILES_OUTER_OFFSET");

                                        ObjectId tileBoundaryId = CreateReviewRectangle(trReview, msReview, innerMinX, innerMinY, innerMaxX, innerMaxY, 4, gridSize, "TILES_BOUNDARY");
                                        ObjectId outerOffsetId = CreateReviewRectangle(trReview, msReview, surfMinX, surfMinY, surfMaxX, surfMaxY, 1, gridSize, "TILES_OUTER_OFFSET");
                                        if (tileBoundaryId.IsNull || outerOffsetId.IsNull)
                                        {
                                            throw new InvalidOperationException("Failed to create review rectangles.");
                                        }
                                    }
                                    // The review transaction is committed only when every check
                                    // passed; any throw skips the commit, so none of its geometry
                                    // is kept.
                                    trReview.Commit();
                                }
                            }
                            catch (Exception reviewEx)
                            {
                                reviewGeometryException = reviewEx;
                            }
                            finally
                            {
                                HostApplicationServices.WorkingDatabase = previousWorkingDatabase;
                            }
                        }

                        // A review failure is logged after DoneOk has already been called for the
                        // tiles, and the file is still saved below.
                        if (reviewGeometryException != null)
                        {
                            log.DoneFailed("Review geometry: " + reviewGeometryException.Message);
                        }

                        // Unreferenced TILE_ layers are purged first, so the layer groups built
                        // next list only the layers that still exist.
                        CleanupEmptyTileHelperLayers(outDb);
                        UpdateTileLayerGroups(outDb);

                        // The file is always saved in the AC1032 DWG format.
                        outDb.SaveAs(outPath, DwgVersion.AC1032);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from tiling or saving ends up here as a logged failure, and
                    // the caller receives no exception.
                    log.DoneFailed(ex.Message);
                }
                finally
                {
                    // Erase original boundary polylines
                    using (Transaction trSrc = srcDb.TransactionManager.StartTransaction())
                    {
                        // This runs on success, on failure and on early returns, so the grid
                        // rectangles never stay in the source drawing; each erase is wrapped so
                        // one bad id does not stop the rest.
                        foreach (ObjectId polyId in boundaryIds)
                        {
                            try
                            {
                                Entity ent = trSrc.GetObject(polyId, OpenMode.ForWrite, false, true) as Entity;
                                if (ent != null && !ent.IsErased)
                                {
                                    ent.Erase();
                                }
                            }
                            catch { }
                        }
                        // The commit also runs when boundaryIds is empty, with nothing to erase.
                        trSrc.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Draws a closed, wide rectangle for the review outlines. It returns ObjectId.Null when
        /// the transaction or model space is null, or when the box has no width or height.
        /// </summary>
        private static ObjectId CreateReviewRectangle(
            Transaction tr,
            BlockTableRecord modelSpace,
            double minX,
            double minY,
            double maxX,
            double maxY,
            short colorIndex,
            double gridSize,
            string layerName)
        {
            if (tr == null || modelSpace == null)
            {
                return ObjectId.Null;
            }

            // Degenerate boxes are rejected here, and the callers treat the Null result as a
            // failed review pass.
            if (maxX <= minX || maxY <= minY)
            {
                return ObjectId.Null;
            }

            Polyline rectangle = new Polyline(4);
            rectangle.AddVertexAt(0, new Point2d(minX, minY), 0, 0, 0);
            rectangle.AddVertexAt(1, new Point2d(maxX, minY), 0, 0, 0);
            rectangle.AddVertexAt(2, new Point2d(maxX, maxY), 0, 0, 0);
            rectangle.AddVertexAt(3, new Point2d(minX, maxY), 0, 0, 0);
            rectangle.Closed = true;
            rectangle.Layer = layerName;
            rectangle.ColorIndex = colorIndex;
            // The line width is 1% of the grid size with a floor of 0.01; with size 400 it is 4
            // units.
            rectangle.ConstantWidth = Math.Max(gridSize * 0.01, 0.01);

            ObjectId id = modelSpace.AppendEntity(rectangle);
            tr.AddNewlyCreatedDBObject(rectangle, true);
            return id;
        }

        /// <summary>
        /// Tries to purge every layer except "0" from the database, inside its own transaction.
        /// </summary>
        private static void PurgeUnusedLayers(Database db)
        {
            if (db == null)
            {
                return;
            }

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // Layer "0" is left out of the list, compared without regard to case.
                LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                ObjectIdCollection layerIds = new ObjectIdCollection();
                foreach (ObjectId ltrId in lt)
                {
                    LayerTableRecord ltr = tr.GetObject(ltrId, OpenMode.ForRead) as LayerTableRecord;
                    if (ltr == null || string.Equals(ltr.Name, "0", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    layerIds.Add(ltrId);
                }

                // Purge trims the collection down to the records nothing references, so the erase
                // loop below removes only unused layers.
                db.Purge(layerIds);
                // Each erase is wrapped on its own, so one failure does not stop the others or the
                // commit.
                foreach (ObjectId layerId in layerIds)
                {
                    try
                    {
                        LayerTableRecord ltr = tr.GetObject(layerId, OpenMode.ForWrite, false, true) as LayerTableRecord;
                        if (ltr != null && !ltr.IsErased)
                        {
                            ltr.Erase();
                        }
                    }
                    catch
                    {
                    }
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Rebuilds three layer groups from the current layer names. Any exception is swallowed, so
        /// the save after this call still happens.
        /// </summary>
        private static void UpdateTileLayerGroups(Database db)
        {
            if (db == null)
            {
                return;
            }

            try
            {
                // Layers are sorted into three lists: SURFACE_TILE_ names, TILE_ names ending in
                // _HIDE_ALL, and the other TILE_ names, all compared without regard to case.
                var tileLayers = new List<ObjectId>();
                var tileHideLayers = new List<ObjectId>();
                var surfaceTileLayers = new List<ObjectId>();

                // Collect first so we can rebuild the named groups deterministically.
                using (OpenCloseTransaction octr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    // A layer table that cannot be read ends the method without changing any
                    // groups.
                    LayerTable lt = octr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;
                    if (lt == null)
                    {
                        return;
                    }

                    foreach (ObjectId ltrId in lt)
                    {
                        // A record that is not a layer gets an empty name and matches none of the
                        // prefixes.
                        string layerName = (octr.GetObject(ltrId, OpenMode.ForRead) as LayerTableRecord)?.Name ?? string.Empty;
                        // SURFACE_TILE_ names are taken first and skip the TILE_ tests below.
                        if (layerName.StartsWith("SURFACE_TILE_", StringComparison.OrdinalIgnoreCase))
                        {
                            surfaceTileLayers.Add(ltrId);
                            continue;
                        }

                        if (!layerName.StartsWith("TILE_", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        if (layerName.EndsWith("_HIDE_ALL", StringComparison.OrdinalIgnoreCase))
                        {
                            tileHideLayers.Add(ltrId);
                        }
                        else
                        {
                            tileLayers.Add(ltrId);
                        }
                    }
                }

                // The filter tree is changed and then assigned back to LayerFilters, since AutoCAD
                // saves changes to the tree only through that assignment.
                LayerFilterTree root = db.LayerFilters;
                LayerFilterCollection rootFilters = root.Root.NestedFilters;

                // Named groups are created from scratch each run to avoid stale names from previous ExportSolidPlugin runs.
                ReplaceLayerGroup(rootFilters, "BIM SOLID - TILES", tileLayers);
                // Hide layers get a group of their own, so they can be shown or hidden apart from
                // the tile layers.
                ReplaceLayerGroup(rootFilters, "BIM SOLID - HIDE", tileHideLayers);
                ReplaceLayerGroup(rootFilters, "BIM SOLID - SURFACES", surfaceTileLayers);
                db.LayerFilters = root;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Purges every TILE_ layer, case-insensitive, that nothing in the database references, and
        /// keeps the ones still in use. All errors are swallowed.
        /// </summary>
        private static void CleanupEmptyTileHelperLayers(Database db)
        {
            if (db == null)
            {
                return;
            }

            try
            {
                // This runs before layer groups are built, so a purged layer is never placed in a
                // group.
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    var ids = new ObjectIdCollection();
                    foreach (ObjectId id in lt)
                    {
                        string name = (tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord)?.Name ?? string.Empty;
                        // TILE_nnn_HIDE_ALL layers also start with TILE_, so empty hide layers are
                        // purged along with empty tile layers.
                        if (name.StartsWith("TILE_", StringComparison.OrdinalIgnoreCase))
                        {
                            ids.Add(id);
                        }
                    }
                    // Purge leaves only unreferenced ids in the collection, so a tile layer whose
                    // outline or geometry survived is kept.
                    db.Purge(ids);
                    foreach (ObjectId id in ids)
                    {
                        try
                        {
                            LayerTableRecord ltr = tr.GetObject(id, OpenMode.ForWrite, false, true) as LayerTableRecord;
                            if (ltr != null && !ltr.IsErased)
                            {
                                ltr.Erase();
                            }
                        }
                        catch
                        {
                        }
                    }
                    tr.Commit();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes any existing root-level filter named groupName and adds a new LayerGroup holding
        /// layerIds. It does nothing when the collection or the name is empty.
        /// </summary>
        private static void ReplaceLayerGroup(LayerFilterCollection rootFilters, string groupName, List<ObjectId> layerIds)
        {
            if (rootFilters == null || string.IsNullOrWhiteSpace(groupName))
            {
                return;
            }

            // Only the first filter whose name matches, ignoring case, is considered.
            LayerFilter existing = null;
            foreach (LayerFilter filter in rootFilters)
            {
                if (filter == null)
                {
                    continue;
                }

                if (string.Equals(filter.Name, groupName, StringComparison.OrdinalIgnoreCase))
                {
                    existing = filter;
                    break;
                }
            }

            // A matching filter that does not allow deletion is left as it is, and no new group is
            // added for that name in this run.
            if (existing != null && existing.AllowDelete)
            {
                rootFilters.Remove(existing);
            }
            else if (existing != null)
            {
                // Avoid stale Autodesk handles from previous exports that cannot be removed.
                return;
            }

            // The old group is removed before this check, so an empty list leaves the drawing with
            // no group of that name at all.
            if (layerIds == null || layerIds.Count == 0)
            {
                return;
            }

            var group = new LayerGroup();
            group.Name = groupName;

            foreach (ObjectId id in layerIds)
            {
                if (id.IsNull)
                {
                    continue;
                }

                // Duplicate ids are skipped, so each layer appears only once in the group.
                if (!group.LayerIds.Contains(id))
                {
                    group.LayerIds.Add(id);
                }
            }

            rootFilters.Add(group);
        }

        /// <summary>
        /// Draws the two closed hide polygons for one review cell on layerName, using ACI colors 3
        /// and 6, and returns their two ids in order.
        /// </summary>
        private static ObjectIdCollection CreateReviewHidePolygons(
            Transaction tr,
            BlockTableRecord modelSpace,
            double outerMinX,
            double outerMinY,
            double outerMaxX,
            double outerMaxY,
            double tileMinX,
            double tileMinY,
            double tileMaxX,
            double tileMaxY,
            double gridSize,
            string layerName)
        {
            var reviewIds = new ObjectIdCollection();
            // The polyline width is 1.5% of the grid size with a floor of 0.01; with size 400 it
            // is 6 units.
            double cornerWidth = Math.Max(gridSize * 0.015, 0.01);

            double tileWidth = tileMaxX - tileMinX;
            double tileHeight = tileMaxY - tileMinY;
            // The notch depth is capped at half the cell's shorter side.
            double maxLShapeOffset = Math.Min(tileWidth, tileHeight) * 0.5;

            // The edge clearances, each less 0.1, keep the notch inside the outer box. The right
            // and bottom values are measured from tileMinX and tileMaxY, not from the nearest
            // edge.
            double offsetLeft = tileMinX - outerMinX - 0.1;
            double offsetRight = outerMaxX - tileMinX - 0.1;
            double offsetBottom = tileMaxY - outerMinY - 0.1;
            double offsetTop = outerMaxY - tileMaxY - 0.1;

            // Example with outer box 800 to 2100 on both axes and cell 1000 to 1400: the cap is
            // 200 and the clearances are 199.9, 1099.9, 599.9 and 699.9, so the notch depth is
            // 199.9. It is never negative.
            double sharedOffset = Math.Max(0.0, Math.Min(maxLShapeOffset, Math.Min(Math.Min(offsetLeft, offsetRight), Math.Min(offsetBottom, offsetTop))));

            // The ten vertices run around the outer box and cut in along the cell's left and top
            // edges, with steps at the notch depth.
            Polyline red = new Polyline(10);
            red.AddVertexAt(0, new Point2d(outerMinX, outerMinY), 0, 0, 0);
            red.AddVertexAt(1, new Point2d(tileMinX + sharedOffset, outerMinY), 0, 0, 0);
            red.AddVertexAt(2, new Point2d(tileMinX + sharedOffset, tileMinY), 0, 0, 0);
            red.AddVertexAt(3, new Point2d(tileMinX, tileMinY), 0, 0, 0);
            red.AddVertexAt(4, new Point2d(tileMinX, tileMaxY), 0, 0, 0);
            red.AddVertexAt(5, new Point2d(tileMaxX, tileMaxY), 0, 0, 0);
            red.AddVertexAt(6, new Point2d(tileMaxX, tileMaxY - sharedOffset), 0, 0, 0);
            red.AddVertexAt(7, new Point2d(outerMaxX, tileMaxY - sharedOffset), 0, 0, 0);
            red.AddVertexAt(8, new Point2d(outerMaxX, outerMaxY), 0, 0, 0);
            red.AddVertexAt(9, new Point2d(outerMinX, outerMaxY), 0, 0, 0);
            // Closing the polyline adds its last edge, from the top-left outer corner back to the
            // bottom-left corner.
            red.Closed = true;
            red.Layer = layerName;
            // Color index 3 is set directly on the entity, so the polygon does not take its color
            // from the layer.
            red.ColorIndex = 3;
            red.ConstantWidth = cornerWidth;
            reviewIds.Add(modelSpace.AppendEntity(red));
            tr.AddNewlyCreatedDBObject(red, true);

            // The seven vertices go from a point left of the cell on the outer bottom edge to the
            // outer right side, then back in along the cell's top and right edges.
            Polyline yellow = new Polyline(7);
            yellow.AddVertexAt(0, new Point2d(tileMinX - sharedOffset, outerMinY), 0, 0, 0);
            yellow.AddVertexAt(1, new Point2d(outerMaxX, outerMinY), 0, 0, 0);
            yellow.AddVertexAt(2, new Point2d(outerMaxX, tileMaxY + sharedOffset), 0, 0, 0);
            yellow.AddVertexAt(3, new Point2d(tileMaxX, tileMaxY + sharedOffset), 0, 0, 0);
            yellow.AddVertexAt(4, new Point2d(tileMaxX, tileMaxY), 0, 0, 0);
            yellow.AddVertexAt(5, new Point2d(tileMaxX, tileMinY), 0, 0, 0);
            yellow.AddVertexAt(6, new Point2d(tileMinX - sharedOffset, tileMinY), 0, 0, 0);
            yellow.Closed = true;
            yellow.Layer = layerName;
            // Color index 6 is set directly, which keeps the second polygon apart from the first
            // one on the same layer.
            yellow.ColorIndex = 6;
            yellow.ConstantWidth = cornerWidth;
            reviewIds.Add(modelSpace.AppendEntity(yellow));
            tr.AddNewlyCreatedDBObject(yellow, true);

            // The caller checks for exactly two ids; both appends happen without any checks, so
            // any failure appears as an exception instead.
            return reviewIds;
        }

        /// <summary>
        /// Draws a thin closed outline for one review cell in ACI 8, without the size checks that
        /// CreateReviewRectangle makes.
        /// </summary>
        private static ObjectId CreateReviewTileRectangle(
            Transaction tr,
            BlockTableRecord modelSpace,
            double minX,
            double minY,
            double maxX,
            double maxY,
            string layerName)
        {
            // Degenerate coordinates are not rejected here, and the caller only checks for a Null
            // id.
            Polyline rectangle = new Polyline(4);
            rectangle.AddVertexAt(0, new Point2d(minX, minY), 0, 0, 0);
            rectangle.AddVertexAt(1, new Point2d(maxX, minY), 0, 0, 0);
            rectangle.AddVertexAt(2, new Point2d(maxX, maxY), 0, 0, 0);
            rectangle.AddVertexAt(3, new Point2d(minX, maxY), 0, 0, 0);
            rectangle.Closed = true;
            rectangle.Layer = layerName;
            rectangle.ColorIndex = 8;

            ObjectId id = modelSpace.AppendEntity(rectangle);
            tr.AddNewlyCreatedDBObject(rectangle, true);
            return id;
        }

        /// <summary>
        /// Runs the same export with NaN as the depth argument; what that depth means is up to
        /// TileSubdivisionService.ProcessTile.
        /// </summary>
        internal static void RunAsSurface(Database srcDb, ObjectId surfaceId, string outPath, string surfaceName, double gridSize = DefaultGridSize, ExportProgressWindow progressWindow = null)
        {
            Run(srcDb, surfaceId, outPath, double.NaN, surfaceName, gridSize, progressWindow);
        }

        /// <summary>
        /// Describes one tile as it moves through Run, and the whole list is handed to ProcessTile
        /// for every tile.
        /// </summary>
        internal sealed class TileInfo
        {
            /// <summary>
            /// The TILE_nnn layer that Run gives the tile's outline in the output drawing.
            /// </summary>
            public string LayerName;
            /// <summary>
            /// Not set by Run; it is left for other code that reads or fills TileInfo.
            /// </summary>
            public string ParentLayerName;
            /// <summary>
            /// The grid rectangle in the source drawing, which is erased at the end of Run.
            /// </summary>
            public ObjectId SrcTileId;
            /// <summary>
            /// The cloned outline in the output drawing; it is Null when cloning failed, and it is
            /// matched against the success set to decide whether the outline is erased.
            /// </summary>
            public ObjectId OutTileId;
        }
    }
}
