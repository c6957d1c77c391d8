/*
 * Moves exported corridor solids onto layers named by a chosen scheme, then tidies the layer table
 * and rebuilds a layer group from the layers used. ApplyLayers walks the nested corridor, code and
 * solid-id map inside one transaction: EnsureLayer creates each needed layer, and each solid is
 * then moved onto it. Before committing, it purges layers that are missing from a name snapshot,
 * which CaptureLayerNames is expected to take before the export. Without that snapshot, every
 * layer that is not dependent, resolved or current becomes a purge candidate. After the commit,
 * the root layer group is replaced with one that holds only this run's layers.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.LayerManager;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Application;
using ExportSolidPlugin.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExportSolidPlugin.Services.Corridor
{
    public class CorridorLayerService
    {
        public void ApplyLayers(
            Database db,
            Dictionary<string, Dictionary<string, List<ObjectId>>> exportedSolids,
            CorridorLayerMode layerMode,
            HashSet<string>? preExportLayerNames = null)
        {
            // Null or empty input returns before any transaction starts, so no purge and no group
            // update happen either.
            if (db == null || exportedSolids == null || exportedSolids.Count == 0)
                return;

            // The set is case-insensitive, so names that differ only by case are collected once
            // for the group.
            HashSet<string> createdOrUsedLayerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (KeyValuePair<string, Dictionary<string, List<ObjectId>>> corridorItem in exportedSolids)
                {
                    string corridorName = corridorItem.Key;
                    Dictionary<string, List<ObjectId>> codeItems = corridorItem.Value;

                    // Null or empty inner entries are skipped instead of failing, and they create
                    // no layer.
                    if (codeItems == null)
                        continue;

                    foreach (KeyValuePair<string, List<ObjectId>> codeItem in codeItems)
                    {
                        string codeName = codeItem.Key;
                        List<ObjectId> solidIds = codeItem.Value;

                        if (solidIds == null || solidIds.Count == 0)
                            continue;

                        // Several corridor and code pairs can map to the same name, for example
                        // under SingleLayer. EnsureLayer then creates the layer on first use only,
                        // and later calls find it already present.
                        string layerName = GetLayerName(layerMode, corridorName, codeName);

                        EnsureLayer(db, tr, layerName);
                        createdOrUsedLayerNames.Add(layerName);

                        foreach (ObjectId id in solidIds)
                        {
                            // Each solid has its own try, so an id that fails to open for write is
                            // skipped silently and the remaining solids are still moved.
                            try
                            {
                                if (id.IsNull)
                                    continue;

                                // With openErased set to false, an erased id throws here, and the
                                // catch below absorbs it.
                                Entity entity = tr.GetObject(id, OpenMode.ForWrite, false) as Entity;

                                if (entity == null || entity.IsErased)
                                    continue;

                                entity.Layer = layerName;
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                // The purge has to run after the solids are reassigned: layers that now hold
                // solids are referenced and survive, while only layers that are new since the
                // snapshot and still empty get erased.
                RemoveUnusedGeneratedLayers(db, tr, preExportLayerNames);

                tr.Commit();
            }

            // This runs after the commit because it looks up layers in a separate open-close
            // transaction, which can only see layers created here once they are committed.
            UpdateBimSolidLayerGroup(db, createdOrUsedLayerNames);
        }

        /// <summary>
        /// Swaps the root-level layer group for a new group that lists exactly the given layers.
        /// Any exception is swallowed, so grouping problems never reach ApplyLayers.
        /// </summary>
        private static void UpdateBimSolidLayerGroup(
            Database db,
            HashSet<string> layerNames)
        {
            if (db == null || layerNames == null || layerNames.Count == 0)
                return;

            try
            {
                var layerIds = new List<ObjectId>();

                using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
                {
                    LayerTable layerTable = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;

                    if (layerTable == null)
                        return;

                    foreach (string layerName in layerNames)
                    {
                        if (string.IsNullOrWhiteSpace(layerName))
                            continue;

                        // Names that are no longer in the layer table are skipped, so only
                        // existing layer ids go into the group.
                        if (layerTable.Has(layerName))
                            layerIds.Add(layerTable[layerName]);
                    }
                }

                if (layerIds.Count == 0)
                    return;

                LayerFilterTree tree = db.LayerFilters;
                LayerFilterCollection rootFilters = tree.Root.NestedFilters;

                LayerFilter existingGroup = null;

                // Only root-level filters are searched, and the name match ignores case.
                foreach (LayerFilter filter in rootFilters)
                {
                    if (filter == null)
                        continue;

                    if (string.Equals(filter.Name, "BIM SOLID", StringComparison.OrdinalIgnoreCase))
                    {
                        existingGroup = filter;
                        break;
                    }
                }

                // A deletable group with the same name is removed and replaced, so the group never
                // keeps layers from earlier runs.
                if (existingGroup != null && existingGroup.AllowDelete)
                    rootFilters.Remove(existingGroup);

                // Naming works in three cases: no existing group gives the base name; a deletable
                // one was removed above, so the base name is reused; an undeletable one stays, and
                // the new group takes the alternate name so the two don't collide.
                LayerGroup group = new LayerGroup
                {
                    Name = existingGroup == null || existingGroup.AllowDelete
                        ? "BIM SOLID"
                        : "BIM SOLID Export"
                };

                foreach (ObjectId layerId in layerIds.Distinct())
                    group.LayerIds.Add(layerId);

                rootFilters.Add(group);

                // Assigning the tree back to the database is what stores the changed filters;
                // editing NestedFilters alone does not save them.
                db.LayerFilters = tree;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Takes a case-insensitive snapshot of every layer name, meant to be passed to ApplyLayers
        /// as the pre-export set. A null database or an unreadable layer table gives an empty set,
        /// and unreadable or blank-named records are left out.
        /// </summary>
        public HashSet<string> CaptureLayerNames(Database db)
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (db == null)
                return names;

            using (OpenCloseTransaction tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                LayerTable layerTable = tr.GetObject(db.LayerTableId, OpenMode.ForRead) as LayerTable;

                if (layerTable == null)
                    return names;

                foreach (ObjectId id in layerTable)
                {
                    try
                    {
                        LayerTableRecord layer = tr.GetObject(id, OpenMode.ForRead) as LayerTableRecord;

                        if (layer != null && !string.IsNullOrWhiteSpace(layer.Name))
                            names.Add(layer.Name);
                    }
                    catch
                    {
                    }
                }
            }

            return names;
        }

        /// <summary>
        /// Erases layers that are new since the snapshot and hold no references. Candidates are
        /// layers outside the snapshot that are not xref-dependent or resolved and are not the
        /// current layer. Database.Purge then narrows that list to unreferenced ids.
        /// </summary>
        private static void RemoveUnusedGeneratedLayers(
            Database db,
            Transaction tr,
            HashSet<string>? preExportLayerNames)
        {
            if (db == null || tr == null)
                return;

            // A null snapshot becomes an empty set, which makes every eligible layer a candidate.
            if (preExportLayerNames == null)
                preExportLayerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            LayerTable layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

            ObjectIdCollection candidates = new ObjectIdCollection();

            foreach (ObjectId layerId in layerTable)
            {
                try
                {
                    LayerTableRecord layer = tr.GetObject(layerId, OpenMode.ForRead) as LayerTableRecord;

                    if (layer == null)
                        continue;

                    string name = layer.Name ?? "";

                    if (preExportLayerNames.Contains(name))
                        continue;

                    if (layer.IsDependent || layer.IsResolved)
                        continue;

                    // The current layer is excluded because it cannot be erased.
                    if (layerId == db.Clayer)
                        continue;

                    candidates.Add(layerId);
                }
                catch
                {
                }
            }

            if (candidates.Count == 0)
                return;

            try
            {
                // Purge removes still-referenced ids from the collection in place, leaving only
                // ids that can be erased. If it throws, nothing is erased.
                db.Purge(candidates);
            }
            catch
            {
                return;
            }

            foreach (ObjectId layerId in candidates)
            {
                try
                {
                    LayerTableRecord layer = tr.GetObject(layerId, OpenMode.ForWrite, false) as LayerTableRecord;

                    if (layer == null)
                        continue;

                    // State is checked again at write time, so a layer that is already erased or
                    // has become dependent is left alone.
                    if (layer.IsErased || layer.IsDependent || layer.IsResolved)
                        continue;

                    if (layerId == db.Clayer)
                        continue;

                    layer.Erase();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds a layer name from the mode. Both parts first go through NameSanitizer.Clean with
        /// a default string. For example, if Clean leaves "A" and "B" unchanged, ByCorridorAndCode
        /// gives "A_B", ByCode gives "B", and an unknown mode falls back to "A".
        /// </summary>
        private static string GetLayerName(
            CorridorLayerMode mode,
            string corridorName,
            string codeName)
        {
            corridorName = NameSanitizer.Clean(corridorName, "Corridor");
            codeName = NameSanitizer.Clean(codeName, "Code");

            switch (mode)
            {
                case CorridorLayerMode.ByCorridor:
                    return corridorName;

                case CorridorLayerMode.ByCode:
                    return codeName;

                case CorridorLayerMode.ByCorridorAndCode:
                    return corridorName + "_" + codeName;

                case CorridorLayerMode.SingleLayer:
                    return "CORRIDOR_SOLIDS";

                default:
                    return corridorName;
            }
        }

        /// <summary>
        /// Adds the layer with ACI colour 7 only when the name is missing. A blank name becomes
        /// "0", which every drawing already has, so nothing is created in that case.
        /// </summary>
        private static void EnsureLayer(
            Database db,
            Transaction tr,
            string layerName)
        {
            if (db == null || tr == null)
                return;

            if (string.IsNullOrWhiteSpace(layerName))
                layerName = "0";

            LayerTable layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);

            if (layerTable.Has(layerName))
                return;

            // The table is upgraded to write only when a record is actually added; the early
            // return above keeps it read-only otherwise.
            layerTable.UpgradeOpen();

            LayerTableRecord newLayer = new LayerTableRecord
            {
                Name = layerName,
                Color = Color.FromColorIndex(ColorMethod.ByAci, 7)
            };

            layerTable.Add(newLayer);
            // Registering the new record with the transaction lets it commit or roll back together
            // with the solid reassignments.
            tr.AddNewlyCreatedDBObject(newLayer, true);
        }
    }
}
