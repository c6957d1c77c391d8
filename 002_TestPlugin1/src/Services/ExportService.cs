using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;

using ExportSolidPlugin.Models;
using ExportSolidPlugin.Utils;
using ExportSolidPlugin.Palette;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ExportSolidPlugin.Services
{
    public class ExportService
    {
        private readonly StateStore _state;
        private readonly CivilDataService _data;
        private Form _ownerPalette;
        private readonly SurfaceExportService _surfaceService;
        private readonly CorridorExportService _corridorService;
        // ─── Shared progress window tracking ──────────────────────────────────
        private ExportProgressWindow _currentProgressWindow;

        public ExportService(StateStore state, CivilDataService data, Form ownerPalette = null)
        {
            _state = state;
            _data = data;
            _ownerPalette = ownerPalette;
            _surfaceService = new SurfaceExportService(state);
            _corridorService = new CorridorExportService(state, data);
        }

        public void SetOwner(Form owner)
        {
            _ownerPalette = owner;
        }

        public string PromptFolder()
        {
            using (var fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Select export folder";
#if NETCOREAPP
                fbd.UseDescriptionForTitle = true;
#endif
                return fbd.ShowDialog() == DialogResult.OK ? fbd.SelectedPath : null;
            }
        }

        /// <summary>Returns the currently open shared progress window (or null).</summary>
        public ExportSolidPlugin.Palette.ExportProgressWindow CurrentProgressWindow
            => _currentProgressWindow;

        /// <summary>
        /// Opens the shared ExportProgressWindow without an export running yet.
        /// Used when one window must be shared across two sequential export calls
        /// (e.g. Corridors followed by Surfaces in the same Export All).
        /// The caller must call win.MarkDone() after both exports finish.
        /// </summary>
        public ExportSolidPlugin.Palette.ExportProgressWindow OpenSharedProgressWindow(
            string title, int totalSurfaces)
        {
            var win = OpenProgressWindow(title);
            win.SetTotalTiles(totalSurfaces);
            return win;
        }

        /// <summary>
        /// Creates and shows an ExportProgressWindow as an independent tool window
        /// positioned to the left of the plugin palette.
        /// </summary>
        private ExportSolidPlugin.Palette.ExportProgressWindow OpenProgressWindow(string title)
        {
            // Close any existing shared window before opening a new one
            try
            {
                if (_currentProgressWindow != null && !_currentProgressWindow.IsDisposed)
                    _currentProgressWindow.ForceClose();
            }
            catch { }

            var win = new ExportProgressWindow(title);

            // Track as the current shared window
            _currentProgressWindow = win;

            if (_ownerPalette != null)
            {
                // Force the Win32 window handle to be created now so PositionLeftOf
                // has a valid Width/Height (both reads depend on Handle non-zero).
                win.CreateControl();
                win.PositionLeftOf(_ownerPalette);

                // Keep it locked to the left side when the palette moves or resizes
                EventHandler followMove = (s, e) =>
                {
                    try { if (!win.IsDisposed) win.PositionLeftOf(_ownerPalette); } catch { }
                };
                EventHandler followResize = (s, e) =>
                {
                    try { if (!win.IsDisposed) win.PositionLeftOf(_ownerPalette); } catch { }
                };

                _ownerPalette.Move += followMove;
                _ownerPalette.Resize += followResize;
                _ownerPalette.SizeChanged += followResize;
                _ownerPalette.LocationChanged += followMove;

                // Release the palette event handlers when the progress window closes
                // so they don't hold a reference to the disposed window object.
                win.FormClosed += (s, e) =>
                {
                    try { _ownerPalette.Move -= followMove; } catch { }
                    try { _ownerPalette.Resize -= followResize; } catch { }
                    try { _ownerPalette.SizeChanged -= followResize; } catch { }
                    try { _ownerPalette.LocationChanged -= followMove; } catch { }
                    if (_currentProgressWindow == win) _currentProgressWindow = null;
                };
            }

            // Set invisible BEFORE Show().
            win.Opacity = 0;

            // Show with the palette as owner.
            win.Show(_ownerPalette);
            win.Refresh();

            // Set visible AFTER Show().
            win.Opacity = 1;

            return win;
        }

        public void ExportCorridors(string baseFolder, ExportMode mode, CorridorSolidMode corridorSolidMode)
        {
            ExportCorridors(baseFolder, mode, corridorSolidMode, BlockMode.NoBlock, MergerMode.NoMerge, ExportOutputMode.Dwg);
        }

        public void ExportCorridors(string baseFolder, ExportMode mode, CorridorSolidMode corridorSolidMode, BlockMode blockMode, MergerMode mergerMode)
        {
            ExportCorridors(baseFolder, mode, corridorSolidMode, blockMode, mergerMode, ExportOutputMode.Dwg);
        }

        public void ExportCorridors(string baseFolder, ExportMode mode, CorridorSolidMode corridorSolidMode, BlockMode blockMode, MergerMode mergerMode, ExportOutputMode outputMode, ExportProgressWindow existingWin = null)
        {
            var chosen = _state.Corridors.Where(x => x.Selected).ToList();
            if (chosen.Count == 0) return;

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            var win = existingWin ?? OpenProgressWindow("Exporting Corridors...");
            if (existingWin == null) win.SetTotalTiles(chosen.Count);

            using (doc.LockDocument())
            {
                try
                {
                    if (mode == ExportMode.CurrentDrawing)
                    {
                        _corridorService.BuildCorridorSolidsIntoDatabase(doc.Database, chosen, corridorSolidMode,
                            blockMode, mergerMode, win);

                        if (existingWin == null) win.MarkDone(success: true);
                    }
                    else if (mode == ExportMode.NewDrawing)
                    {
                        string outDwg = Path.Combine(baseFolder,
                            NameSanitizer.CleanFileName(("Corridor_" + GetActiveDrawingNameNoExt()) + ".dwg", "Corridor_Export.dwg"));

                        using (Database db = new Database(true, true))
                        {
                            _corridorService.BuildCorridorSolidsIntoDatabase(db, chosen, corridorSolidMode,
                                blockMode, mergerMode, win);

                            SurfaceExportService.SaveDatabase(db, outDwg);
                        }

                        if (existingWin == null) win.MarkDone(success: true);
                    }
                    else if (mode == ExportMode.SeparateFiles)
                    {
                        string root = Path.Combine(baseFolder,
                            NameSanitizer.CleanFileName("Corridor_" + GetActiveDrawingNameNoExt(), "Corridor_Export"));
                        Directory.CreateDirectory(root);

                        foreach (var item in chosen)
                        {
                            string outDwg = Path.Combine(root,
                                NameSanitizer.CleanFileName(item.DisplayName, "Corridor") + ".dwg");

                            using (Database db = new Database(true, true))
                            {
                                _corridorService.BuildCorridorSolidsIntoDatabase(db, new[] { item },
                                    corridorSolidMode, blockMode, mergerMode, win);
                                SurfaceExportService.SaveDatabase(db, outDwg);
                            }
                        }

                        if (existingWin == null) win.MarkDone(success: true);
                    }
                }
                catch (Exception ex)
                {
                    try { win?.SetFailureReason("Corridors Export", ex.Message); } catch { }
                    try { win?.MarkDone(false); } catch { }
                }
            }
        }

        public List<FailedSurfaceInfo> ExportSurfaces(string baseFolder, ExportMode mode, ExportProgressWindow existingWin = null)
        {
            var failedRoute = new List<FailedSurfaceInfo>();

            var surfaces = _state.Surfaces.Where(x => x.Selected).ToList();
            if (surfaces.Count == 0) return failedRoute;

            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return failedRoute;

            var win = existingWin ?? OpenProgressWindow("Exporting Surfaces...");
            if (existingWin == null) win.SetTotalTiles(surfaces.Count);

            using (doc.LockDocument())
            {
                try
                {
                    // ── CurrentDrawing: write directly to open document ─────────────
                    if (mode == ExportMode.CurrentDrawing)
                    {
                        var failed = new List<Tuple<ObjectId, string, double>>();
                        _surfaceService.BuildSurfaceSolidsIntoDatabase(doc.Database, surfaces, mode, baseFolder,
                            null, failed, null, win);

                        foreach (var failure in failed)
                        {
                            try { win?.SetFailureReason(failure.Item2, "Too Many Triangles"); } catch { }
                            failedRoute.Add(new FailedSurfaceInfo
                            {
                                SurfaceId = failure.Item1, DisplayName = failure.Item2, DepthSigned = failure.Item3,
                                Reason = "Too Many Triangles", SuggestedOutPath = null
                            });
                        }
                        if (failedRoute.Count == 0 && existingWin == null) win.MarkDone(success: true);
                        return failedRoute;
                    }

                    // ── NewDrawing: build ONE DWG with all surfaces ──────────────────
                    // Surfaces that cannot be converted are collected as surface-only
                    // jobs and reported for the route-selection panel.
                    if (mode == ExportMode.NewDrawing)
                    {
                        string outDwg = Path.Combine(baseFolder,
                            NameSanitizer.CleanFileName(
                                "Surface_" + GetActiveDrawingNameNoExt() + ".dwg", "Surface_Export.dwg"));

                        var surfaceOnlyJobs = new List<SurfaceOnlyJob>();
                        using (Database tmpDb = new Database(true, true))
                        {
                            _surfaceService.BuildSurfaceSolidsIntoDatabase(tmpDb, surfaces, mode, baseFolder,
                                null, null, surfaceOnlyJobs, win);

                            if (SurfaceExportService.HasAnyEntitiesInModelSpace(tmpDb))
                                SurfaceExportService.SaveDatabase(tmpDb, outDwg);
                        }

                        // Collect any failures for the route-selection panel.
                        foreach (var sj in surfaceOnlyJobs)
                        {
                            try { win?.SetFailureReason(sj.DisplayName, "Too Many Triangles"); } catch { }
                            failedRoute.Add(new FailedSurfaceInfo
                            {
                                SurfaceId = sj.SurfaceId, DisplayName = sj.DisplayName, DepthSigned = sj.DepthSigned,
                                Reason = "Too Many Triangles", SuggestedOutPath = null
                            });
                        }
                        if (failedRoute.Count == 0 && existingWin == null) win.MarkDone(success: true);
                        return failedRoute;
                    }

                    // ── SeparateFiles ───────────────────────────────────────────────
                    if (mode == ExportMode.SeparateFiles)
                    {
                        string root = Path.Combine(baseFolder,
                            NameSanitizer.CleanFileName("Surface_" + GetActiveDrawingNameNoExt(), "Surface_Export"));
                        Directory.CreateDirectory(root);

                        var surfaceOnlyJobs = new List<SurfaceOnlyJob>();
                        if (existingWin == null) win.SetTotalTiles(surfaces.Count);
                        foreach (var s in surfaces)
                        {
                            string outDwg = Path.Combine(root,
                                NameSanitizer.CleanFileName(s.DisplayName, "Surface") + ".dwg");
                            using (Database db = new Database(true, true))
                            {
                                _surfaceService.BuildSurfaceSolidsIntoDatabase(db, new[] { s },
                                    mode, baseFolder, outDwg, null, surfaceOnlyJobs, win);
                                if (SurfaceExportService.HasAnyEntitiesInModelSpace(db))
                                    SurfaceExportService.SaveDatabase(db, outDwg);
                            }
                        }

                        foreach (var sj in surfaceOnlyJobs)
                        {
                            try { win?.SetFailureReason(sj.DisplayName, "Too Many Triangles"); } catch { }
                            failedRoute.Add(new FailedSurfaceInfo
                            {
                                SurfaceId = sj.SurfaceId, DisplayName = sj.DisplayName, DepthSigned = sj.DepthSigned,
                                Reason = "Too Many Triangles", SuggestedOutPath = sj.OutPath
                            });
                        }
                        if (failedRoute.Count == 0 && existingWin == null) win.MarkDone(success: true);
                        return failedRoute;
                    }
                }
                catch (Exception ex)
                {
                    try { win?.SetFailureReason("Export", ex.Message); } catch { }
                    try { win?.MarkDone(false); } catch { }
                }
            }
            return failedRoute;
        }

        public void ExportSurfaceAsSolid(Database srcDb, FailedSurfaceInfo info,
                                          string outPath, double gridSize = ExportSolidPlugin.Services.Surface.TileGridBuilder.DefaultGridSize,
                                          ExportProgressWindow existingWin = null)
        {
            var win = existingWin ?? _currentProgressWindow;

            // Ensure the surface exists as a node BEFORE building starts.
            try { win?.AddSurfaceNodeIfNotExists(info.DisplayName); } catch { }

            // Mark the tree node as Splitting.
            try { win?.MarkSurfaceSplitting(info.DisplayName); } catch { }

            ExportSolidPlugin.Services.Surface.TileGridBuilder.Run(
                srcDb, info.SurfaceId, outPath, info.DepthSigned, info.DisplayName, gridSize, win);
        }

        /// <summary>
        /// Same tile-grid pipeline as ExportSurfaceAsSolid, but the
        /// per-tile output is a surface rather than a solid.
        /// </summary>
        public void ExportSurfaceAsSurface(Database srcDb, FailedSurfaceInfo info,
                                            string outPath, double gridSize = ExportSolidPlugin.Services.Surface.TileGridBuilder.DefaultGridSize,
                                            ExportProgressWindow existingWin = null)
        {
            var win = existingWin ?? _currentProgressWindow;

            try { win?.AddSurfaceNodeIfNotExists(info.DisplayName); } catch { }
            try { win?.MarkSurfaceSplitting(info.DisplayName); } catch { }

            ExportSolidPlugin.Services.Surface.TileGridBuilder.RunAsSurface(
                srcDb, info.SurfaceId, outPath, info.DisplayName, gridSize, win);
        }

        private static string GetActiveDrawingNameNoExt()
        {
            string name = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Name ?? "Drawing";
            try { name = System.IO.Path.GetFileNameWithoutExtension(name); } catch { }
            return NameSanitizer.CleanFileName(name, "Drawing");
        }
    }
}
