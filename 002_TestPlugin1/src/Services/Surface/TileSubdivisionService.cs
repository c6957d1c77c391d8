using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;

namespace ExportSolidPlugin.Services.Surface
{
    /// <summary>
    /// Makes the solid (or surface) of one tile of a surface. A tile whose solid
    /// cannot be made is split into four sub-tiles, down to <see cref="MaxSplitDepth"/>.
    /// </summary>
    internal static class TileSubdivisionService
    {
        internal const int MaxSplitDepth = 3;

        // Numbers the tile surfaces of one surface run; the cached triangles belong to the run's cloned surface.
        private static int _surfaceCounter;
        private static ObjectId _cachedSurfaceId = ObjectId.Null;
        private static IList<Point3d[]> _cachedTriangles;

        /// <summary>
        /// This clears numbering and the triangle cache so a new run starts at _001 and rereads
        /// triangles.
        /// </summary>
        internal static void ResetSurfaceCounter()
        {
            _surfaceCounter = 0;
            _cachedSurfaceId = ObjectId.Null;
            _cachedTriangles = null;
        }

        internal static int ProcessTile(Database outDb, Transaction trOut, BlockTableRecord ms, ObjectId clonedSurfaceId,
            TileGridBuilder.TileInfo tile, List<TileGridBuilder.TileInfo> allTiles, double depthSigned,
            HashSet<ObjectId> succeededTileIds, int depth, SurfaceProgressLog log,
            double surfMinX, double surfMinY, double surfMaxX, double surfMaxY,
            SurfaceExportService.SurfaceTriangleIndex triangleIndex, double gridSize)
        {
            if (tile == null) return 0;
            string tileName = string.IsNullOrWhiteSpace(tile.LayerName) ? "Tile" : tile.LayerName;

            double minX, minY, maxX, maxY;
            if (!TryGetTileRectangle(trOut, tile.OutTileId, out minX, out minY, out maxX, out maxY))
            {
                ReportFailure(log, tile, tileName, depth, "Tile boundary not found");
                return 0;
            }

            string reason;
            TinSurface tileSurface = null;
            try
            {
                tileSurface = ClipSurfaceToTile(trOut, clonedSurfaceId, triangleIndex, minX, minY, maxX, maxY);
                if (tileSurface == null)
                {
                    ReportFailure(log, tile, tileName, depth, "No surface triangles in tile");
                    return 0;
                }

                // The counter advances only after a successful append, so failed tiles leave no
                // gaps in the suffixes (_001, _002, ...).
                tileSurface.Name = SurfaceName(trOut, clonedSurfaceId) + "_" + (_surfaceCounter + 1).ToString("000");
                // A NaN depth means the clipped surface itself is output instead of a solid.
                Entity output = double.IsNaN(depthSigned) ? (Entity)tileSurface : tileSurface.CreateSolidAtDepth(depthSigned);

                output.Layer = tileName;
                ms.AppendEntity(output);
                trOut.AddNewlyCreatedDBObject(output, true);
                // When a solid was made, the transient surface is no longer needed. When the
                // surface itself was appended, the database owns it and it must not be disposed.
                if (output != tileSurface) tileSurface.Dispose();
                _surfaceCounter++;
                succeededTileIds?.Add(tile.OutTileId);
                if (depth > 0) log?.SubTileOk(tile.ParentLayerName, tileName);
                return 1;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                // Only a surface that never reached the database (null ObjectId) is disposed here.
                // Once appended, the transaction owns it.
                if (tileSurface != null && tileSurface.ObjectId.IsNull) tileSurface.Dispose();
            }

            // A failure is only final at the deepest level. With MaxSplitDepth 3, a tile can end
            // as up to 4^3 = 64 pieces, each 1/8 of its side.
            if (depth >= MaxSplitDepth)
            {
                ReportFailure(log, tile, tileName, depth, reason);
                return 0;
            }

            // Split into four sub-tiles, each on its own layer under the parent tile.
            log?.TileSplitting(tileName);
            // Adjacent quarters use the same snapped midpoint, so their shared edges coincide
            // exactly. For example, 0..10 splits at 5 into 0..5 and 5..10.
            double midX = SurfaceExportService.SnapToTolerance((minX + maxX) / 2.0, 0.001);
            double midY = SurfaceExportService.SnapToTolerance((minY + maxY) / 2.0, 0.001);
            var quarters = new[]
            {
                new[] { minX, minY, midX, midY },
                new[] { midX, minY, maxX, midY },
                new[] { minX, midY, midX, maxY },
                new[] { midX, midY, maxX, maxY },
            };

            int made = 0;
            for (int q = 0; q < quarters.Length; q++)
            {
                double[] r = quarters[q];
                // Quarters that touch no surface triangles get no layer, polyline or attempt.
                if (!SurfaceExportService.TileIntersectsSurface(triangleIndex, r[0], r[1], r[2], r[3])) continue;

                string subName = tileName + "_" + (q + 1);
                SurfaceExportService.EnsureLayer(outDb, trOut, subName);
                Polyline pl = new Polyline(4);
                pl.AddVertexAt(0, new Point2d(r[0], r[1]), 0, 0, 0);
                pl.AddVertexAt(1, new Point2d(r[2], r[1]), 0, 0, 0);
                pl.AddVertexAt(2, new Point2d(r[2], r[3]), 0, 0, 0);
                pl.AddVertexAt(3, new Point2d(r[0], r[3]), 0, 0, 0);
                pl.Closed = true;
                pl.Layer = subName;
                pl.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 8);
                // This polyline becomes the sub-tile boundary that TryGetTileRectangle reads back
                // at the next depth.
                ObjectId plId = ms.AppendEntity(pl);
                trOut.AddNewlyCreatedDBObject(pl, true);

                var subTile = new TileGridBuilder.TileInfo
                {
                    LayerName = subName,
                    ParentLayerName = tileName,
                    SrcTileId = tile.SrcTileId,
                    OutTileId = plId
                };
                // The sub-tile is recorded before it is processed, so failed sub-tiles are listed
                // too.
                allTiles?.Add(subTile);

                log?.SubTileStart(tileName, subName);
                made += ProcessTile(outDb, trOut, ms, clonedSurfaceId, subTile, allTiles, depthSigned, succeededTileIds,
                    depth + 1, log, surfMinX, surfMinY, surfMaxX, surfMaxY, triangleIndex, gridSize);
            }

            log?.TileSplit(tileName, made > 0);
            // This is the count of leaf outputs made under this tile. It is 0 when every quarter
            // failed or none touched the surface.
            return made;
        }

        private static void ReportFailure(SurfaceProgressLog log, TileGridBuilder.TileInfo tile, string tileName, int depth, string reason)
        {
            log?.TileFailWithReason(tileName, reason);
            if (depth > 0) log?.SubTileFail(tile.ParentLayerName, tileName);
        }

        private static bool TryGetTileRectangle(Transaction tr, ObjectId tileId, out double minX, out double minY, out double maxX, out double maxY)
        {
            minX = minY = double.MaxValue;
            maxX = maxY = double.MinValue;
            if (tileId.IsNull) return false;
            Polyline pl = tr.GetObject(tileId, OpenMode.ForRead) as Polyline;
            if (pl == null || pl.NumberOfVertices == 0) return false;
            for (int i = 0; i < pl.NumberOfVertices; i++)
            {
                Point2d p = pl.GetPoint2dAt(i);
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
            }
            // A rectangle with zero width or height counts as not found.
            return maxX > minX && maxY > minY;
        }

        /// <summary>A new TIN surface holding the cloned surface's triangles cut to the rectangle; null when none fall in it.</summary>
        private static TinSurface ClipSurfaceToTile(Transaction tr, ObjectId clonedSurfaceId,
            SurfaceExportService.SurfaceTriangleIndex triangleIndex, double minX, double minY, double maxX, double maxY)
        {
            // The triangles are read once per cloned surface and reused for every tile and
            // sub-tile. A different surface id triggers a reload.
            if (_cachedTriangles == null || _cachedSurfaceId != clonedSurfaceId)
            {
                TinSurface cloned = tr.GetObject(clonedSurfaceId, OpenMode.ForRead) as TinSurface;
                _cachedTriangles = cloned?.GetTriangles() ?? new List<Point3d[]>();
                _cachedSurfaceId = clonedSurfaceId;
            }

            // The index was built on the source surface; its triangle numbers match the clone's when the counts agree.
            IEnumerable<int> candidates = triangleIndex != null && triangleIndex.Triangles.Count == _cachedTriangles.Count
                ? triangleIndex.Candidates(minX, minY, maxX, maxY)
                : AllIndexes(_cachedTriangles.Count);

            TinSurface tileSurface = null;
            foreach (int i in candidates)
            {
                foreach (Point3d[] t in SurfaceExportService.SurfaceTriangleIndex.ClipTriangle(_cachedTriangles[i], minX, minY, maxX, maxY))
                {
                    // The surface is created only on the first clipped piece, so an empty tile
                    // yields null.
                    if (tileSurface == null) tileSurface = new TinSurface();
                    tileSurface.AddTriangle(t[0], t[1], t[2]);
                }
            }
            return tileSurface;
        }

        private static IEnumerable<int> AllIndexes(int count)
        {
            for (int i = 0; i < count; i++) yield return i;
        }

        private static string SurfaceName(Transaction tr, ObjectId surfaceId)
        {
            try { return (tr.GetObject(surfaceId, OpenMode.ForRead) as TinSurface)?.Name ?? "Surface"; }
            catch { return "Surface"; }
        }
    }
}
