/*
 * Runs the corridor export pipeline against a target drawing database by coordinating separate
 * services. It records the existing layer names, exports the solids, merges them if a merge mode
 * is set, assigns layers, and groups them into blocks if a block mode is set. The map of exported
 * solids returned by the export step is passed along to each later step. Corridor selections in
 * the shared state are cleared afterward even if a step throws.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using ExportSolidPlugin.Models;
using ExportSolidPlugin.Palette;
using ExportSolidPlugin.Services.Corridor;

namespace ExportSolidPlugin.Services
{
    public class CorridorExportService
    {
        private readonly StateStore _state;
        private readonly CivilDataService _data;

        private readonly CorridorSolidExportService _solidExportService;
        private readonly CorridorMergeService _mergeService;
        private readonly CorridorBlockService _blockService;
        private readonly CorridorLayerService _layerService;
        private readonly CorridorPropertyDataService _propertyDataService;

        /// <summary>
        /// The same property-data service instance is handed to the solid exporter. The other
        /// services are created independently.
        /// </summary>
        public CorridorExportService(StateStore state, CivilDataService data = null)
        {
            _state = state;
            _data = data;
            _propertyDataService = new CorridorPropertyDataService();
            _solidExportService = new CorridorSolidExportService(_state, _data, _propertyDataService);
            _mergeService = new CorridorMergeService();
            _blockService = new CorridorBlockService();
            _layerService = new CorridorLayerService();
        }

        public void BuildCorridorSolidsIntoDatabase(
            Database targetDb,
            IEnumerable<CorridorItem> corridors,
            CorridorSolidMode solidMode,
            ExportProgressWindow progressWindow = null)
        {
            // This shorter overload exports without merging or blocking.
            BuildCorridorSolidsIntoDatabase(targetDb, corridors, solidMode, BlockMode.NoBlock, MergerMode.NoMerge, progressWindow);
        }

        public void BuildCorridorSolidsIntoDatabase(
            Database targetDb,
            IEnumerable<CorridorItem> corridors,
            CorridorSolidMode solidMode,
            BlockMode blockMode,
            MergerMode mergerMode,
            ExportProgressWindow progressWindow = null)
        {
            // The input is materialized once so the same list feeds export, blocking and the final
            // clearing of selections.
            var list = corridors?.ToList() ?? new List<CorridorItem>();
            if (targetDb == null || list.Count == 0)
                return;

            try
            {
                // Layer names are captured before export adds anything, so the layer step can tell
                // existing layers from new ones.
                var originalLayers = _layerService.CaptureLayerNames(targetDb);

                var exportedSolids = _solidExportService.ExportAllSolids(targetDb, list, progressWindow);

                if (mergerMode != MergerMode.NoMerge)
                {
                    // The merge step runs before layers and blocks, which then see the merged
                    // result.
                    _mergeService.ApplyMerger(targetDb, exportedSolids, mergerMode, progressWindow);
                }

                _layerService.ApplyLayers(
                    targetDb,
                    exportedSolids,
                    _state?.CorridorLayerMode ?? 0,
                    originalLayers);

                if (blockMode != BlockMode.NoBlock)
                {
                    // Blocking runs last, after layers are assigned.
                    _blockService.ApplyBlock(
                        targetDb,
                        list,
                        exportedSolids,
                        blockMode,
                        _solidExportService.GetActiveDrawingNameNoExt());
                }
            }
            finally
            {
                // Selections are cleared even when an exception propagates.
                _state?.ClearCorridorSelections(list);
            }
        }
    }
}
