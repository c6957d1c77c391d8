/*
 * Groups exported corridor solids into block definitions and places one reference to each new
 * outer block in the current space, all within a single transaction. The ApplyBlock mode picks one
 * of four layouts: one block per corridor, per corridor with nested per-code blocks, one block for
 * everything, or one block per code across all corridors. Every path gets its solids through
 * MoveIdsToBlock, which deep-clones each entity into the new block and erases the original. A
 * block whose solids all fail to move is erased instead of referenced. Block origins and reference
 * insertion points are both the world origin, so moved solids keep their drawing positions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using ExportSolidPlugin.Models;
using ExportSolidPlugin.Palette;
using ExportSolidPlugin.Utils;

namespace ExportSolidPlugin.Services
{
    public class CorridorBlockService
    {
        /// <summary>
        /// The input maps corridor display name to code to solid ids. Null inputs do nothing.
        /// </summary>
        public void ApplyBlock(
            Database db,
            List<CorridorItem> corridors,
            Dictionary<string, Dictionary<string, List<ObjectId>>> exportedSolids,
            BlockMode blockMode,
            string drawingName = "Drawing")
        {
            // Returning here means no transaction is ever started.
            if (db == null || corridors == null || exportedSolids == null)
                return;

            using Transaction tr = db.TransactionManager.StartTransaction();
            // Opened for write because every mode adds new block definitions to the table.
            var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite);
            // The current space may be model space or a layout, and the new references go there.
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

            // Mode values with no case here, such as NoBlock, add nothing, but the empty
            // transaction is still committed.
            switch (blockMode)
            {
                case BlockMode.PerCorridor:
                    ApplyPerCorridor(db, tr, bt, ms, corridors, exportedSolids);
                    break;

                case BlockMode.PerCorridorWithCodes:
                    ApplyPerCorridorWithCodes(db, tr, bt, ms, corridors, exportedSolids);
                    break;

                case BlockMode.AllCorridors:
                    ApplyAllCorridors(db, tr, bt, ms, exportedSolids);
                    break;

                case BlockMode.AllCorridorsWithCodes:
                    ApplyAllCorridorsWithCodes(db, tr, bt, ms, exportedSolids);
                    break;
            }

            tr.Commit();
        }

        private static void ApplyPerCorridor(
            Database db,
            Transaction tr,
            BlockTable bt,
            BlockTableRecord ms,
            List<CorridorItem> corridors,
            Dictionary<string, Dictionary<string, List<ObjectId>>> exportedSolids)
        {
            foreach (var corridor in corridors)
            {
                // Corridors are matched to exported solids only by exact DisplayName key. A
                // corridor with no entry or a null entry is skipped.
                if (!exportedSolids.TryGetValue(corridor.DisplayName, out var codeDict) || codeDict == null)
                    continue;

                // All codes of a corridor are flattened into one de-duplicated list, so a solid
                // listed under two codes is moved once.
                var ids = CollectAllIds(codeDict);
                if (ids.Count == 0)
                    continue;

                string blockName = NameSanitizer.Clean(corridor.DisplayName, "Block");
                CreateBlock(db, tr, bt, ms, blockName, ids);
            }
        }

        private static void ApplyPerCorridorWithCodes(
            Database db,
            Transaction tr,
            BlockTable bt,
            BlockTableRecord ms,
            List<CorridorItem> corridors,
            Dictionary<string, Dictionary<string, List<ObjectId>>> exportedSolids)
        {
            foreach (var corridor in corridors)
            {
                if (!exportedSolids.TryGetValue(corridor.DisplayName, out var codeDict) || codeDict == null)
                    continue;

                // The outer name is reserved against the table before any inner blocks are added.
                string mainBlockName = UniqueBlockName(
                    bt,
                    NameSanitizer.Clean(corridor.DisplayName, "Block"));

                var codeBlockIds = new List<ObjectId>();

                foreach (var kv in codeDict)
                {
                    string code = kv.Key;
                    var ids = CleanIds(kv.Value);
                    if (ids.Count == 0)
                        continue;

                    // Inner blocks are named from the corridor and code, for example corridor "C1"
                    // with code "Top" becomes a cleaned form of "C1(Top)", with a _1, _2 suffix if
                    // that name is taken.
                    string codeBlockName = UniqueBlockName(
                        bt,
                        NameSanitizer.Clean($"{corridor.DisplayName}({code})", "Code"));

                    var innerBtr = new BlockTableRecord
                    {
                        Name = codeBlockName,
                        Origin = Point3d.Origin
                    };

                    // The definition must be in the table before MoveIdsToBlock, because cloning
                    // needs its ObjectId as owner.
                    var innerBtrId = bt.Add(innerBtr);
                    tr.AddNewlyCreatedDBObject(innerBtr, true);

                    int moved = MoveIdsToBlock(db, tr, innerBtr, ids);
                    // If nothing moved, the empty definition is erased and no inner reference is
                    // made.
                    if (moved == 0)
                    {
                        innerBtr.Erase();
                        continue;
                    }

                    codeBlockIds.Add(innerBtrId);
                }

                // When no code produced a block, no outer block is created for this corridor.
                if (codeBlockIds.Count == 0)
                    continue;

                var outerBtr = new BlockTableRecord
                {
                    Name = mainBlockName,
                    Origin = Point3d.Origin
                };

                var outerBtrId = bt.Add(outerBtr);
                tr.AddNewlyCreatedDBObject(outerBtr, true);

                // Each inner block is referenced once inside the outer block at the origin, giving
                // a two-level nesting. Only the outer block gets a reference in the current space.
                for (int i = 0; i < codeBlockIds.Count; i++)
                {
                    var innerRef = new BlockReference(Point3d.Origin, codeBlockIds[i]);
                    outerBtr.AppendEntity(innerRef);
                    tr.AddNewlyCreatedDBObject(innerRef, true);
                }

                var outerRef = new BlockReference(Point3d.Origin, outerBtrId);
                ms.AppendEntity(outerRef);
                tr.AddNewlyCreatedDBObject(outerRef, true);
            }
        }

        private static void ApplyAllCorridorsWithCodes(
            Database db,
            Transaction tr,
            BlockTable bt,
            BlockTableRecord ms,
            Dictionary<string, Dictionary<string, List<ObjectId>>> exportedSolids)
        {
            // Codes are grouped without regard to case, so "Top" from one corridor and "top" from
            // another share one block.
            var grouped = new Dictionary<string, HashSet<ObjectId>>(StringComparer.OrdinalIgnoreCase);

            foreach (var corridorDict in exportedSolids.Values)
            {
                if (corridorDict == null)
                    continue;

                foreach (var kv in corridorDict)
                {
                    string codeKey = kv.Key;

                    // A set is created for every code, even one whose list is null. Such empty
                    // sets are skipped below.
                    if (!grouped.TryGetValue(codeKey, out var set))
                    {
                        set = new HashSet<ObjectId>();
                        grouped[codeKey] = set;
                    }

                    if (kv.Value == null)
                        continue;

                    for (int i = 0; i < kv.Value.Count; i++)
                    {
                        var id = kv.Value[i];
                        if (!id.IsNull)
                            set.Add(id);
                    }
                }
            }

            // One block per code is made, holding that code's solids from every corridor.
            foreach (var kv in grouped)
            {
                var ids = kv.Value.ToList();
                if (ids.Count == 0)
                    continue;

                string blockName = NameSanitizer.Clean(kv.Key, "Code");

                var newBtr = new BlockTableRecord
                {
                    Name = UniqueBlockName(bt, blockName),
                    Origin = Point3d.Origin
                };

                var btrId = bt.Add(newBtr);
                tr.AddNewlyCreatedDBObject(newBtr, true);

                int moved = MoveIdsToBlock(db, tr, newBtr, ids);
                if (moved == 0)
                {
                    newBtr.Erase();
                    continue;
                }

                var br = new BlockReference(Point3d.Origin, btrId);
                ms.AppendEntity(br);
                tr.AddNewlyCreatedDBObject(br, true);
            }
        }

        private static void ApplyAllCorridors(
            Database db,
            Transaction tr,
            BlockTable bt,
            BlockTableRecord ms,
            Dictionary<string, Dictionary<string, List<ObjectId>>> exportedSolids)
        {
            // Gathers every solid from every corridor and code into one de-duplicated list.
            var allIds = CollectAllIds(exportedSolids);
            if (allIds.Count == 0)
                return;

            // The block name starts from "Corridors" and gets a numeric suffix if that name
            // already exists.
            string blockName = UniqueBlockName(bt, NameSanitizer.Clean("Corridors", "Block"));

            var newBtr = new BlockTableRecord
            {
                Name = blockName,
                Origin = Point3d.Origin
            };

            var btrId = bt.Add(newBtr);
            tr.AddNewlyCreatedDBObject(newBtr, true);

            int moved = MoveIdsToBlock(db, tr, newBtr, allIds);
            if (moved == 0)
            {
                newBtr.Erase();
                return;
            }

            var br = new BlockReference(Point3d.Origin, btrId);
            ms.AppendEntity(br);
            tr.AddNewlyCreatedDBObject(br, true);
        }

        private static void CreateBlock(
            Database db,
            Transaction tr,
            BlockTable bt,
            BlockTableRecord ms,
            string blockName,
            List<ObjectId> solidIds)
        {
            // Nulls and duplicates are removed again here, so callers may pass raw lists.
            solidIds = CleanIds(solidIds);
            if (solidIds.Count == 0)
                return;

            var btr = new BlockTableRecord
            {
                Name = UniqueBlockName(bt, string.IsNullOrWhiteSpace(blockName) ? "Block" : blockName),
                Origin = Point3d.Origin
            };

            var btrId = bt.Add(btr);
            tr.AddNewlyCreatedDBObject(btr, true);

            int moved = MoveIdsToBlock(db, tr, btr, solidIds);
            if (moved == 0)
            {
                btr.Erase();
                return;
            }

            var br = new BlockReference(Point3d.Origin, btrId);
            ms.AppendEntity(br);
            tr.AddNewlyCreatedDBObject(br, true);
        }

        /// <summary>
        /// Returns how many entities were cloned into targetBtr and then erased, and callers use
        /// zero to discard the block.
        /// </summary>
        private static int MoveIdsToBlock(
            Database db,
            Transaction tr,
            BlockTableRecord targetBtr,
            List<ObjectId> ids)
        {
            int movedCount = 0;
            var cleanIds = CleanIds(ids);

            // Each id is handled alone, so one failing entity does not stop the rest.
            for (int i = 0; i < cleanIds.Count; i++)
            {
                ObjectId id = cleanIds[i];

                try
                {
                    // Ids that do not open as an Entity are skipped without counting.
                    if (tr.GetObject(id, OpenMode.ForWrite, false) is not Entity ent)
                        continue;

                    if (ent.IsErased)
                        continue;

                    var sourceIds = new ObjectIdCollection(new[] { id });
                    // Cloning with the block as owner creates the copy inside the block
                    // definition. A fresh IdMapping is used for each entity.
                    db.DeepCloneObjects(
                        sourceIds,
                        targetBtr.ObjectId,
                        new IdMapping(),
                        false);

                    // The original is erased only after the clone call returns, so a failed clone
                    // leaves it in place.
                    ent.Erase(true);
                    movedCount++;
                }
                catch
                {
                }
            }

            return movedCount;
        }

        /// <summary>
        /// Returns baseName if the table lacks it, otherwise the first free name of the form
        /// baseName_N starting at 1, for example "Block" taken and "Block_1" taken gives "Block_2".
        /// </summary>
        private static string UniqueBlockName(BlockTable bt, string baseName)
        {
            baseName = string.IsNullOrWhiteSpace(baseName) ? "Block" : baseName;

            if (!bt.Has(baseName))
                return baseName;

            int index = 1;
            string result;
            do
            {
                result = $"{baseName}_{index++}";
            } while (bt.Has(result));

            return result;
        }

        /// <summary>
        /// Flattens one corridor's code lists into distinct non-null ids. The order of the result
        /// is not defined, since it comes from a HashSet.
        /// </summary>
        private static List<ObjectId> CollectAllIds(Dictionary<string, List<ObjectId>> codeDict)
        {
            if (codeDict == null || codeDict.Count == 0)
                return new List<ObjectId>();

            var set = new HashSet<ObjectId>();

            foreach (var kv in codeDict)
            {
                var ids = kv.Value;
                if (ids == null)
                    continue;

                for (int i = 0; i < ids.Count; i++)
                {
                    var id = ids[i];
                    if (!id.IsNull)
                        set.Add(id);
                }
            }

            return set.ToList();
        }

        /// <summary>
        /// Same flattening as above, but across all corridors.
        /// </summary>
        private static List<ObjectId> CollectAllIds(Dictionary<string, Dictionary<string, List<ObjectId>>> exportedSolids)
        {
            if (exportedSolids == null || exportedSolids.Count == 0)
                return new List<ObjectId>();

            var set = new HashSet<ObjectId>();

            foreach (var corridorDict in exportedSolids.Values)
            {
                if (corridorDict == null)
                    continue;

                foreach (var codeIds in corridorDict.Values)
                {
                    if (codeIds == null)
                        continue;

                    for (int i = 0; i < codeIds.Count; i++)
                    {
                        var id = codeIds[i];
                        if (!id.IsNull)
                            set.Add(id);
                    }
                }
            }

            return set.ToList();
        }

        /// <summary>
        /// Removes null ids and duplicates. A null sequence gives an empty list.
        /// </summary>
        private static List<ObjectId> CleanIds(IEnumerable<ObjectId> ids)
        {
            if (ids == null)
                return new List<ObjectId>();

            var set = new HashSet<ObjectId>();

            foreach (var id in ids)
            {
                if (!id.IsNull)
                    set.Add(id);
            }

            return set.ToList();
        }
    }
}
