/*
 * Merges exported 3D solids with a Boolean union after an export, grouping them by corridor and
 * code according to a merger mode. It writes the surviving ids back into the same nested
 * corridor-to-code dictionary the caller passed in. ApplyMerger snapshots that dictionary, builds
 * the groups, and unites each group's solids into its first solid inside one transaction, erasing
 * each solid it absorbs. The first failed union asks the user whether to go on; declining aborts
 * the transaction and restores the dictionary from the snapshot, so the drawing and the id map
 * stay in step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using ExportSolidPlugin.Palette;
using ExportSolidPlugin.Palette.Alerts;

namespace ExportSolidPlugin.Services
{
    /// <summary>
    /// Handles post-export union merging of 3D Solid3d objects according to the Merger option.
    /// Uses BooleanOperation (Union) via a real AutoCAD transaction and preserves exportedIds sync.
    /// </summary>
    public class CorridorMergeService
    {
        /// <summary>
        /// Mutates exportedSolids in place. After a committed run, each group's ids collapse to the
        /// single united solid, or to the survivors of a group that had failures, placed by the
        /// mode's rules in ApplyGroupResult. progressWindow is optional and only receives failure
        /// nodes.
        /// </summary>
        public void ApplyMerger(
            Database db,
            Dictionary<string, Dictionary<string, List<ObjectId>>> exportedSolids,
            MergerMode mode,
            ExportProgressWindow progressWindow = null)
        {
            if (db == null || exportedSolids == null || exportedSolids.Count == 0)
                return;

            // Taken before any union so a declined merge can put the caller's dictionary back. The
            // snapshot holds cleaned lists, so a restore also drops null and duplicate ids; for
            // example, [a, a, null] comes back as [a].
            var mergeSnapshot = DeepCloneExportedSolids(exportedSolids);

            // Build merge groups using HashSet anti-duplication and preserve lineage.
            var mergeGroups = BuildMergeGroups(exportedSolids, mode);
            // There are no groups when every corridor map is null or empty, or when the mode
            // matches none of the switch arms; no transaction is started then.
            if (mergeGroups.Count == 0)
                return;

            // These flags span all groups. The warning dialog appears at most once per call, and
            // its answer decides how every later union failure is handled.
            bool mergeWarningShown = false;
            bool showMergeErrors = false;
            bool abortRequestedByUser = false;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (var group in mergeGroups)
                {
                    var ids = group.Value;
                    // Groups of zero or one id have nothing to unite, but they still go through
                    // ApplyGroupResult so the mode's placement rule, such as emptying the other
                    // codes, is applied to them.
                    if (ids.Count <= 1)
                    {
                        ApplyGroupResult(exportedSolids, mode, group.Key, ids);
                        continue;
                    }

                    if (abortRequestedByUser)
                    {
                        ApplyGroupResult(exportedSolids, mode, group.Key, ids);
                        continue;
                    }

                    bool hadGroupFailure = false;
                    var unionIds = ids;

                    // Keep base solid and merge the rest
                    Solid3d baseSolid = tr.GetObject(ids[0], OpenMode.ForWrite, false) as Solid3d;
                    // When the first solid cannot be opened as a live solid, the whole group is
                    // written back through ApplyGroupResult without any union.
                    if (baseSolid == null || baseSolid.IsErased)
                    {
                        ApplyGroupResult(exportedSolids, mode, group.Key, ids);
                        continue;
                    }

                    // Each remaining solid is united into the base and then erased, so a pass with
                    // no failure leaves only ids[0] alive. Ids that are not solids or are already
                    // erased are skipped without counting as a failure.
                    for (int i = 1; i < ids.Count; i++)
                    {
                        try
                        {
                            Solid3d other = tr.GetObject(ids[i], OpenMode.ForWrite, false) as Solid3d;
                            if (other == null || other.IsErased)
                                continue;

                            baseSolid.BooleanOperation(BooleanOperationType.BoolUnite, other);
                            other.Erase();

                            unionIds = GetAliveIds(tr, ids);
                        }
                        catch (Exception ex)
                        {
                            hadGroupFailure = true;
                            // The group key is split back into corridor and code only for the
                            // progress message; in the combined modes one side is the literal ALL.
                            var (corridorName, codeName) = SplitGroupKey(group.Key);

                            // Capture and show error code
                            var match = Regex.Match(ex.Message ?? "", @"\d{4,}");

                            // Only the first failure in the whole call opens the dialog. Yes turns
                            // on per-failure reporting for the rest of the run, and any other
                            // answer cancels the merge entirely.
                            if (!mergeWarningShown)
                            {
                                mergeWarningShown = true;
                                var dlgResult = MergeWarningDialog.ShowDialogCentered(null);
                                if (dlgResult == DialogResult.Yes)
                                {
                                    showMergeErrors = true;
                                }
                                else
                                {
                                    abortRequestedByUser = true;
                                    progressWindow?.AddMergeFailNode(corridorName, codeName, "Merge cancelled by user. Export will continue without merge.");
                                    // Aborting rolls back every union and erase made so far,
                                    // including those in groups already processed, so the
                                    // dictionary is restored to its pre-merge state to keep its
                                    // ids matching the drawing.
                                    tr.Abort();
                                    RestoreSnapshot(exportedSolids, mergeSnapshot);
                                    return;
                                }
                            }

                            if (showMergeErrors)
                            {
                                // The message carries the first run of four or more digits in the
                                // exception text; a message containing 12345 gives "Union failed
                                // (Error 12345)", and one without such digits gives just "Union
                                // failed".
                                progressWindow?.AddMergeFailNode(
                                    corridorName,
                                    codeName,
                                    $"Union failed{(match.Success ? $" (Error {match.Value})" : "")}");

                                unionIds = GetAliveIds(tr, ids);
                                // The loop goes on with the next solid. The base keeps whatever
                                // was already united into it, and the failing solid stays alive.
                                continue;
                            }

                            abortRequestedByUser = true;
                            tr.Abort();
                            RestoreSnapshot(exportedSolids, mergeSnapshot);
                            return;
                        }
                    }

                    // With no failure every other solid was erased, so the base alone represents
                    // the group. After a failure, the base and each solid not erased are kept; for
                    // example, ids [a, b, c] with b failing yield [a, b].
                    if (!hadGroupFailure)
                    {
                        unionIds = new List<ObjectId> { ids[0] };
                    }
                    else
                    {
                        // Fallback lineage preservation if the union sequence left only survivors.
                        unionIds = GetAliveIds(tr, ids);
                    }

                    ApplyGroupResult(exportedSolids, mode, group.Key, unionIds);
                }

                // Commit happens once, after every group, and is reached only if no failure was
                // declined.
                tr.Commit();
            }
        }

        /// <summary>
        /// Builds a dictionary where key = merge group identifier, value = list of ObjectIds in that group.
        /// This is key-preserving and anti-duplicate conscious.
        /// </summary>
        private static Dictionary<string, List<ObjectId>> BuildMergeGroups(
            Dictionary<string, Dictionary<string, List<ObjectId>>> exportedSolids,
            MergerMode mode)
        {
            // Keys compare case-insensitively, so corridors or codes that differ only by case fall
            // into one group. The HashSet stops an id listed under several codes or corridors from
            // being united with itself.
            var groupSets = new Dictionary<string, HashSet<ObjectId>>(StringComparer.OrdinalIgnoreCase);

            foreach (var corridorEntry in exportedSolids)
            {
                string corridorName = corridorEntry.Key;
                var codeDict = corridorEntry.Value;
                if (codeDict == null || codeDict.Count == 0)
                    continue;

                foreach (var codeEntry in codeDict)
                {
                    string codeName = codeEntry.Key;
                    // For example, corridor C1 with code Top gives C1|Top, C1|ALL, ALL|Top or
                    // ALL|ALL for the four modes. An unknown mode skips every code and yields no
                    // groups.
                    string groupKey = mode switch
                    {
                        MergerMode.PerCodePerCorridor => corridorName + "|" + codeName,
                        MergerMode.AllCodesPerCorridor => corridorName + "|ALL",
                        MergerMode.PerCodeAllCorridors => "ALL|" + codeName,
                        MergerMode.AllCodesAllCorridors => "ALL|ALL",
                        _ => null
                    };

                    if (groupKey == null)
                        continue;

                    // The set is created before the id list is checked, so a code with a null or
                    // empty list still produces a group, which later gets an empty result written
                    // back.
                    if (!groupSets.TryGetValue(groupKey, out var set))
                    {
                        set = new HashSet<ObjectId>();
                        groupSets[groupKey] = set;
                    }

                    var ids = codeEntry.Value;
                    if (ids == null || ids.Count == 0)
                        continue;

                    for (int i = 0; i < ids.Count; i++)
                    {
                        ObjectId id = ids[i];
                        // Null ids are left out so the union loop never tries to open them.
                        if (!id.IsNull)
                            set.Add(id);
                    }
                }
            }

            var mergeGroups = new Dictionary<string, List<ObjectId>>(groupSets.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var pair in groupSets)
            {
                mergeGroups[pair.Key] = pair.Value.ToList();
            }

            return mergeGroups;
        }

        /// <summary>
        /// Returns, in list order, the ids that can still be opened and are not erased. An id whose
        /// open throws is dropped rather than failing the merge.
        /// </summary>
        private static List<ObjectId> GetAliveIds(Transaction tr, List<ObjectId> ids)
        {
            var alive = new List<ObjectId>(ids.Count);
            for (int i = 0; i < ids.Count; i++)
            {
                ObjectId oid = ids[i];
                if (oid.IsNull)
                    continue;

                try
                {
                    // Use ForRead to avoid promoting objects to write mode.
                    // We are only checking erase status, not modifying.
                    DBObject ent = tr.GetObject(oid, OpenMode.ForRead, false);
                    if (ent != null && !ent.IsErased)
                        alive.Add(oid);
                }
                catch
                {
                    // Ignore stale references.
                }
            }
            return alive;
        }

        /// <summary>
        /// Overwrites only existing corridor and code entries and never adds keys. Each write gets
        /// a list that no other entry shares, because CleanIds and the copies below build new
        /// lists.
        /// </summary>
        private static void ApplyGroupResult(
            Dictionary<string, Dictionary<string, List<ObjectId>>> exportedSolids,
            MergerMode mode,
            string groupKey,
            List<ObjectId> resultIds)
        {
            // Defensive cleanup: always drop null/zero ObjectIds before sync
            resultIds = CleanIds(resultIds);

            var (corridorName, codeName) = SplitGroupKey(groupKey);

            switch (mode)
            {
                case MergerMode.PerCodePerCorridor:
                    // A corridor or code missing from the dictionary leaves it untouched for this
                    // group.
                    if (exportedSolids.TryGetValue(corridorName, out var perCodeMap) && perCodeMap != null)
                    {
                        if (perCodeMap.ContainsKey(codeName))
                            perCodeMap[codeName] = resultIds;
                    }
                    break;

                case MergerMode.AllCodesPerCorridor:
                    if (exportedSolids.TryGetValue(corridorName, out var allCodesMap) && allCodesMap != null)
                    {
                        // Business rule: keep survivor in first code of the corridor; all other codes must be empty.
                        bool firstApplied = false;
                        // Keys are copied to a list before the loop so overwriting values cannot
                        // disturb the enumeration. For example, codes Top, Base and Side, in
                        // enumeration order, receive [result], [] and [].
                        foreach (var key in allCodesMap.Keys.ToList())
                        {
                            allCodesMap[key] = !firstApplied
                                ? new List<ObjectId>(resultIds)
                                : new List<ObjectId>();
                            firstApplied = true;
                        }
                    }
                    break;

                case MergerMode.PerCodeAllCorridors:
                    {
                        // Only the first corridor in enumeration order that has this code receives
                        // the result. The same code in every other corridor is emptied, since
                        // those solids were united into one.
                        string firstCorridorWithCode = GetFirstCorridorContainingCode(exportedSolids, codeName);
                        foreach (var corridor in exportedSolids)
                        {
                            var map = corridor.Value;
                            if (map == null || !map.ContainsKey(codeName))
                                continue;

                            map[codeName] = corridor.Key.Equals(firstCorridorWithCode, StringComparison.OrdinalIgnoreCase)
                                ? new List<ObjectId>(resultIds)
                                : new List<ObjectId>();
                        }
                    }
                    break;

                case MergerMode.AllCodesAllCorridors:
                    {
                        // Business rule: keep survivor in first code of first corridor; all other corridors/codes must be empty.
                        bool firstApplied = false;
                        // firstApplied flips only after a key is written, so when the first
                        // corridor's map is null or empty, the result goes to the first code of
                        // the next corridor that has any codes.
                        foreach (var corridor in exportedSolids)
                        {
                            var map = corridor.Value;
                            if (map == null)
                                continue;

                            foreach (var key in map.Keys.ToList())
                            {
                                map[key] = !firstApplied
                                    ? new List<ObjectId>(resultIds)
                                    : new List<ObjectId>();
                                firstApplied = true;
                            }
                        }
                    }
                    break;
            }
        }

        private static string GetFirstCorridorContainingCode(
            Dictionary<string, Dictionary<string, List<ObjectId>>> exportedSolids,
            string codeKey)
        {
            foreach (var corridor in exportedSolids)
            {
                var map = corridor.Value;
                if (map != null && map.ContainsKey(codeKey))
                    return corridor.Key;
            }

            // When no corridor has the code, the caller's loop finds no map containing it and
            // writes nothing.
            return "";
        }

        /// <summary>
        /// Splits at the first '|': "C1|Top" gives (C1, Top), a key without '|' gives (key, empty),
        /// and a trailing '|' gives an empty code.
        /// </summary>
        private static (string CorridorName, string CodeName) SplitGroupKey(string groupKey)
        {
            if (string.IsNullOrWhiteSpace(groupKey))
                return ("", "");

            int idx = groupKey.IndexOf('|');
            if (idx < 0)
                return (groupKey, "");

            string left = groupKey.Substring(0, idx);
            string right = idx < groupKey.Length - 1 ? groupKey.Substring(idx + 1) : "";
            return (left, right);
        }

        private static List<ObjectId> CleanIds(IEnumerable<ObjectId> ids)
        {
            if (ids == null)
                return new List<ObjectId>();

            // The HashSet drops duplicates, and ToList returns a fresh list, so callers never
            // share the input list.
            var clean = new HashSet<ObjectId>();
            foreach (var id in ids)
            {
                if (!id.IsNull)
                    clean.Add(id);
            }

            return clean.ToList();
        }

        private static Dictionary<string, Dictionary<string, List<ObjectId>>> DeepCloneExportedSolids(
            Dictionary<string, Dictionary<string, List<ObjectId>>> source)
        {
            // Inner dictionaries use case-insensitive keys, and a null corridor map becomes an
            // empty one. A null id list becomes an empty list through CleanIds.
            var snapshot = new Dictionary<string, Dictionary<string, List<ObjectId>>>(source?.Count ?? 0, StringComparer.OrdinalIgnoreCase);
            if (source == null)
                return snapshot;

            foreach (var corridor in source)
            {
                var clonedCorridor = new Dictionary<string, List<ObjectId>>(StringComparer.OrdinalIgnoreCase);
                var map = corridor.Value;
                if (map != null)
                {
                    foreach (var entry in map)
                        clonedCorridor[entry.Key] = CleanIds(entry.Value);
                }

                snapshot[corridor.Key] = clonedCorridor;
            }

            return snapshot;
        }

        private static void RestoreSnapshot(
            Dictionary<string, Dictionary<string, List<ObjectId>>> target,
            Dictionary<string, Dictionary<string, List<ObjectId>>> snapshot)
        {
            // The target is cleared and refilled in place so the caller's own reference sees the
            // restored data. Lists are copied again so later edits to the target cannot reach the
            // snapshot, and restored inner dictionaries compare keys case-insensitively whatever
            // the originals used.
            target.Clear();
            foreach (var corridor in snapshot)
            {
                var clonedCorridor = new Dictionary<string, List<ObjectId>>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in corridor.Value)
                    clonedCorridor[entry.Key] = new List<ObjectId>(entry.Value);

                target[corridor.Key] = clonedCorridor;
            }
        }
    }
}
