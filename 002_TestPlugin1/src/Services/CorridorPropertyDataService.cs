/*
 * Copies selected property sets from a Civil 3D corridor onto exported solids in another database,
 * then trims the property sets on those solids down to the selected definitions and their visible
 * properties. AttachMissingSelectedPropertySetsFromCorridor clones the selected definitions into
 * the target, reads the corridor's values in the source database, and then attaches and fills
 * matching sets on each solid. ProcessExportedPropertySets removes sets that are unselected or
 * cannot be resolved, and strips hidden properties from the target definitions. The property-data
 * API is reached through reflection over PropertyDataServices and over members found by name on
 * set instances, and each lookup tries several candidate names in a fixed order. Most failures are
 * caught and appended to a diagnostic text file in the temp folder rather than thrown.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using ExportSolidPlugin.Palette;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ExportSolidPlugin.Services
{
    /// <summary>
    /// Holds no instance state. The only shared state is the static log path, so separate instances
    /// of this class behave identically.
    /// </summary>
    public class CorridorPropertyDataService
    {
        /// <summary>
        /// Path of the diagnostic log in the current user's temp folder. Every Log call appends to
        /// this one file, and nothing in this class truncates it.
        /// </summary>
        private static readonly string _diag = Path.Combine(Path.GetTempPath(), "PS_Diag.txt");

        /// <summary>
        /// Makes sure each solid carries every selected property set and copies the corridor's
        /// values into it. The steps run in a fixed order: clone the definitions into targetDb,
        /// read the values from the corridor in srcDb, then attach and write inside a single target
        /// transaction. sourceCorridor must belong to srcDb, and solidIds must belong to targetDb.
        /// </summary>
        public void AttachMissingSelectedPropertySetsFromCorridor(
            Database srcDb,
            Database targetDb,
            Autodesk.Civil.DatabaseServices.Corridor sourceCorridor,
            ObjectIdCollection solidIds,
            List<PropertySetDefinitionItem> selectedDefs)
        {
            // With no corridor, no databases or no solids there is nothing to copy from or to, so
            // the method returns silently without logging.
            if (srcDb == null || targetDb == null || sourceCorridor == null || solidIds == null || solidIds.Count == 0)
            {
                return;
            }

            // Treating a null selection as an empty list lets the logging below run. The empty
            // list then leaves effectiveDefs empty, and the method returns at the effectiveDefs
            // check.
            if (selectedDefs == null)
            {
                selectedDefs = new List<PropertySetDefinitionItem>();
            }

            try
            {
                // Read names attached directly from corridor object
                HashSet<string> corridorAttachedNames = ReadAttachedPropertySetNamesFromObject(sourceCorridor);
                Log("[AttachMissing] corridorAttachedNames=" + string.Join(", ", corridorAttachedNames));

                // Log selected defs before filtering out invalid ones
                Log($"[AttachMissing] selectedDefs count={selectedDefs.Count}");
                foreach (var d in selectedDefs)
                    Log($"  DEF name=[{d?.Name}] ObjectIdNull={d == null || d.ObjectId.IsNull}");

                // Keeps one item per trimmed name, compared case-insensitively, so items named
                // "Pipe" and " pipe " collapse to the first one. Items whose ObjectId is null are
                // dropped because cloning needs a source id.
                List<PropertySetDefinitionItem> effectiveDefs = selectedDefs
                    .Where(d => d != null && !string.IsNullOrWhiteSpace(d.Name) && !d.ObjectId.IsNull)
                    .GroupBy(d => d.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();

                Log($"[AttachMissing] effectiveDefs={effectiveDefs.Count}");
                if (effectiveDefs.Count == 0) return;

                // All three reflection lookups must succeed. Without GetPropertySets,
                // AddPropertySet and the type itself, no set can be attached or found.
                Type psServType = GetPsServType();
                MethodInfo getPropertySetsMethod = GetGetPropertySetsMethod(psServType);
                MethodInfo addMethod = GetAddPropertySetMethod(psServType);
                if (psServType == null || getPropertySetsMethod == null || addMethod == null)
                {
                    Log("[AttachMissing] PropertyDataServices methods not found");
                    return;
                }

                // Clone def objects into target
                Dictionary<string, ObjectId> neededDefIds =
                    CloneSelectedPsDefsToTarget(srcDb, targetDb, effectiveDefs);

                // Read source property values
                Dictionary<string, Dictionary<string, object>> sourceValues =
                    ReadPropertySetValuesFromObject(sourceCorridor, effectiveDefs);

                // Cloning and the value read each run their own transactions, so they finish
                // before this target transaction opens. The values are already in memory when the
                // writes start.
                using (Transaction targetTr = targetDb.TransactionManager.StartTransaction())
                {
                    // A map from definition handle to name, handed to the resolver as a fallback
                    // when an instance's definition id cannot be opened directly.
                    Dictionary<long, string> targetDefNames =
                        ReadPropertySetDefinitionNamesInTransaction(targetTr, targetDb);

                    foreach (ObjectId solidId in solidIds)
                    {
                        try
                        {
                            // Opened for write because AddPropertySet changes the entity's list of
                            // attached sets.
                            Entity solid = targetTr.GetObject(solidId, OpenMode.ForWrite) as Entity;
                            if (solid == null || solid.IsErased) continue;

                            // Maps each definition name already present on the solid to its
                            // instance id. A name in this map is not attached a second time.
                            Dictionary<string, ObjectId> attachedByName =
                                ReadAttachedPropertySetInstanceIdsByName(targetTr, solid, getPropertySetsMethod, targetDefNames);

                            foreach (PropertySetDefinitionItem def in effectiveDefs)
                            {
                                // Names are trimmed here to match the trimmed keys used by
                                // neededDefIds, attachedByName and sourceValues, which all compare
                                // case-insensitively.
                                string psName = (def.Name ?? "").Trim();
                                if (string.IsNullOrWhiteSpace(psName)) continue;

                                // Attach missing PS
                                if (!attachedByName.ContainsKey(psName) &&
                                    neededDefIds.TryGetValue(psName, out ObjectId defId) && !defId.IsNull)
                                {
                                    try
                                    {
                                        // A static call with arguments (entity, definition id).
                                        // Reflection wraps failures in a
                                        // TargetInvocationException, which is why the log prefers
                                        // InnerException's message.
                                        addMethod.Invoke(null, new object[] { solid, defId });
                                        Log($"  Attached [{psName}] to solid {solidId.Handle}");
                                    }
                                    catch (Exception exAdd)
                                    {
                                        Log($"  Attach FAIL [{psName}] -> {exAdd.InnerException?.Message ?? exAdd.Message}");
                                    }
                                }

                                // Re-read ids after attach attempt
                                attachedByName = ReadAttachedPropertySetInstanceIdsByName(targetTr, solid, getPropertySetsMethod, targetDefNames);

                                // No instance is found when the attach failed, when the definition
                                // was never cloned into the target, or when its name could not be
                                // resolved. Without an instance there is nothing to write into.
                                if (!attachedByName.TryGetValue(psName, out ObjectId psInstId) || psInstId.IsNull)
                                {
                                    Log($"  PS instance not found for [{psName}] on solid {solidId.Handle}");
                                    continue;
                                }

                                // Opened for write because the property values are set on it
                                // below. The false argument refuses to open an erased instance.
                                DBObject psInst = targetTr.GetObject(psInstId, OpenMode.ForWrite, false);
                                if (psInst == null) continue;

                                // No values exist when the corridor does not carry this set, or
                                // when its instance could not be resolved in the source.
                                if (!sourceValues.TryGetValue(psName, out Dictionary<string, object> values) || values == null)
                                {
                                    Log($"  No source values for [{psName}]");
                                    continue;
                                }

                                // Write visible properties
                                IEnumerable<PropertyDefinitionItem> visibleProps =
                                    (def.Properties != null && def.Properties.Count > 0)
                                        ? def.Properties.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name))
                                        : values.Keys.Select(k => new PropertyDefinitionItem { Name = k, Visible = true });

                                // Every named property on the selected item is written, whatever
                                // its Visible flag. If the item lists no properties, the names
                                // come from the keys of the source value map.
                                foreach (PropertyDefinitionItem prop in visibleProps)
                                {
                                    string propName = (prop?.Name ?? "").Trim();
                                    if (string.IsNullOrWhiteSpace(propName)) continue;
                                    // A property is written only if its value was read from the
                                    // corridor. Properties that could not be read keep the solid's
                                    // default.
                                    if (!values.TryGetValue(propName, out object sourceValue)) continue;

                                    // Each write reports its own success, and one failed property
                                    // does not stop the others.
                                    bool ok = TryWritePropertyValue(psInst, propName, sourceValue);
                                    Log($"    Write [{psName}] / [{propName}] = [{sourceValue}] -> {(ok ? "OK" : "FAIL")}");
                                }
                            }
                        }
                        catch (Exception exSolid)
                        {
                            // Catching per solid lets the remaining solids continue. Changes
                            // already made inside this transaction for the failing solid are not
                            // rolled back here.
                            Log("  attach solid ex: " + exSolid);
                        }
                    }

                    // The single commit covers every solid processed in the loop, including
                    // partial work on solids that threw.
                    targetTr.Commit();
                }
            }
            catch (Exception ex)
            {
                // Any failure outside the per-solid loop, such as in cloning or in the reflection
                // lookups, ends the whole call. It is logged rather than thrown.
                Log("[AttachMissing ERROR] " + ex);
            }
        }

        /// <summary>
        /// Trims the property sets on each exported solid. It removes instances whose definition is
        /// unresolved or not selected, or has no visible properties. It also deletes hidden
        /// properties from each kept definition in targetDb. Passing no selected definitions strips
        /// every property set from every solid.
        /// </summary>
        public void ProcessExportedPropertySets(
            Database targetDb,
            ObjectIdCollection solidIds,
            List<PropertySetDefinitionItem> selectedDefs)
        {
            if (targetDb == null || solidIds == null || solidIds.Count == 0)
            {
                return;
            }

            if (selectedDefs == null)
            {
                selectedDefs = new List<PropertySetDefinitionItem>();
            }

            try
            {
                // Keys are the selected definition names, and each value is the set of property
                // names marked Visible. For example, a "Pipe" item with A visible and B hidden
                // gives {"Pipe": {"A"}}.
                Dictionary<string, HashSet<string>> keepDefs =
                    BuildVisiblePropertyMap(selectedDefs);

                Log("[ProcessExportedPropertySets] keepDefs=" + keepDefs.Count);
                // Type infos
                Type psServType = GetPsServType();
                // Only GetPropertySets and RemovePropertySet are needed here. The fallback erase
                // in RemovePropertySetRobust still depends on removeMethod having been found.
                MethodInfo getPropertySetsMethod = GetGetPropertySetsMethod(psServType);
                MethodInfo removeMethod = GetRemovePropertySetMethod(psServType);

                // If either method is missing, no instance can be listed or detached, so the whole
                // pass is skipped.
                if (psServType == null || getPropertySetsMethod == null || removeMethod == null)
                {
                    Log("  PropertyDataServices methods not found");
                    return;
                }

                // DefId -> Name cache
                Dictionary<long, string> targetDefNames = ReadTargetPropertySetDefinitionNames(targetDb);

                // One transaction covers every solid, and definitions cleaned for one solid stay
                // cleaned for later solids in this same call.
                using (Transaction tr = targetDb.TransactionManager.StartTransaction())
                {
                    // Track already-cleaned definitions to avoid processing the same def multiple times
                    HashSet<long> cleanedDefIds = new HashSet<long>();

                    // Each solid is handled in its own try, so a failure on one solid is logged
                    // and the loop moves on.
                    foreach (ObjectId solidId in solidIds)
                    {
                        try
                        {
                            Entity solid = tr.GetObject(solidId, OpenMode.ForWrite) as Entity;
                            if (solid == null || solid.IsErased) continue;

                            // Returns the ids of the set instances attached to the solid. A null
                            // or empty result means there is nothing to trim.
                            ObjectIdCollection? psInstIds = getPropertySetsMethod.Invoke(null, new object[] { solid }) as ObjectIdCollection;
                            if (psInstIds == null || psInstIds.Count == 0) continue;

                            // Removals are gathered first and carried out after the walk, so the
                            // instance list is not changed while it is being enumerated.
                            List<ObjectId> toRemove = new List<ObjectId>();

                            foreach (ObjectId psInstId in psInstIds)
                            {
                                try
                                {
                                    DBObject? psInst = tr.GetObject(psInstId, OpenMode.ForRead);
                                    if (psInst == null) continue;

                                    // An instance whose definition name cannot be determined
                                    // cannot be matched against the selection, so it is removed.
                                    bool resolved = TryResolvePropertySetDefinition(tr, psInst, targetDefNames, out ObjectId defId, out string defName);
                                    Log($"  Solid={solidId.Handle} PSInst={psInstId.Handle} Resolved={resolved} DefName=[{defName}]");

                                    if (!resolved || string.IsNullOrWhiteSpace(defName))
                                    {
                                        toRemove.Add(psInstId);
                                        Log("    => REMOVE (unresolved)");
                                        continue;
                                    }

                                    if (keepDefs.Count == 0)
                                    {
                                        // User did not select any PS definitions at all —
                                        // every PS attached to the solid is unwanted.
                                        toRemove.Add(psInstId);
                                        Log("    => REMOVE (no selected defs)");
                                        continue;
                                    }

                                    // The lookup ignores case because keepDefs was built with
                                    // OrdinalIgnoreCase, so "pipe" on the solid matches a selected
                                    // "Pipe".
                                    if (!keepDefs.ContainsKey(defName))
                                    {
                                        toRemove.Add(psInstId);
                                        Log("    => REMOVE (not selected)");
                                        continue;
                                    }

                                    // An empty set means the definition was selected but none of
                                    // its properties are visible. The whole instance is removed
                                    // rather than leaving an empty set attached.
                                    var visibleSet = keepDefs[defName];
                                    if (visibleSet == null || visibleSet.Count == 0)
                                    {
                                        toRemove.Add(psInstId);
                                        Log("    => REMOVE (no visible props)");
                                        continue;
                                    }

                                    // HashSet.Add returns false once a handle has been seen, so
                                    // each definition is cleaned at most once per call. For
                                    // example, with three solids sharing definition handle 0x2A,
                                    // only the first solid triggers the clean.
                                    if (!defId.IsNull && cleanedDefIds.Add(defId.Handle.Value))
                                    {
                                        // The definition is shared by every instance of it in
                                        // targetDb. Stripping its properties changes the set on
                                        // all objects that use it, not only on this solid.
                                        PropertySetDefinition? psd = tr.GetObject(defId, OpenMode.ForWrite) as PropertySetDefinition;
                                        if (psd != null)
                                        {
                                            // The counts before and after the clean are logged so
                                            // the number of deleted property definitions can be
                                            // seen in the diagnostic file.
                                            int before = SafeDefinitionCount(psd);
                                            // Every property is passed with Visible set to true,
                                            // so the allowed set inside
                                            // ApplyVisibleFlagsToDefinition equals
                                            // keepDefs[defName]. Any property not in it is deleted
                                            // from the definition.
                                            ApplyVisibleFlagsToDefinition(psd, new PropertySetDefinitionItem
                                            {
                                                Name = defName,
                                                Properties = keepDefs[defName]
                                                    .Select(n => new PropertyDefinitionItem { Name = n, Visible = true })
                                                    .ToList()
                                            });
                                            Log($"    => CLEAN DEF [{defName}] props {before} -> {SafeDefinitionCount(psd)}");
                                            // If every property was stripped, the instance would
                                            // carry an empty set, so it is queued for removal.
                                            if (!DefinitionHasAnyProperties(psd))
                                            {
                                                toRemove.Add(psInstId);
                                                Log("    => REMOVE (def empty)");
                                            }
                                        }
                                        else
                                        {
                                            toRemove.Add(psInstId); Log("    => REMOVE (psd null)");
                                        }
                                    }
                                    else if (!defId.IsNull && tr.GetObject(defId, OpenMode.ForRead) is PropertySetDefinition cleanedPsd && !DefinitionHasAnyProperties(cleanedPsd))
                                    {
                                        // Reached for later instances of a definition already
                                        // cleaned earlier in this call. They only need checking
                                        // for whether that definition ended up empty.
                                        toRemove.Add(psInstId); Log("    => REMOVE (def empty)");
                                    }
                                }
                                catch (Exception exInst)
                                {
                                    Log("    inst ex: " + exInst);
                                }
                            }

                            // Remove unwanted PS instances
                            foreach (ObjectId badId in toRemove.Distinct())
                            {
                                // Distinct keeps an instance queued by two branches from being
                                // removed twice.
                                RemovePropertySetRobust(tr, solid, badId, getPropertySetsMethod, removeMethod);
                            }

                            // Final safety pass
                            ObjectIdCollection? remainingPsInstIds = getPropertySetsMethod.Invoke(null, new object[] { solid }) as ObjectIdCollection;
                            // This pass checks the sets left after removal. It runs only when
                            // something was selected, because with no selection every resolvable
                            // instance was already queued above.
                            if (remainingPsInstIds != null && remainingPsInstIds.Count > 0 && keepDefs.Count > 0)
                            {
                                foreach (ObjectId psInstId in remainingPsInstIds)
                                {
                                    try
                                    {
                                        DBObject? psInst = tr.GetObject(psInstId, OpenMode.ForRead);
                                        if (psInst == null) continue;

                                        // Only instances that resolve are rechecked here. One that
                                        // resolves to an unselected or blank name is removed on
                                        // the spot.
                                        if (TryResolvePropertySetDefinition(tr, psInst, targetDefNames, out _, out string defName))
                                        {
                                            if (string.IsNullOrWhiteSpace(defName) || !keepDefs.ContainsKey(defName))
                                            {
                                                Log($"    => FINAL REMOVE [{psInstId.Handle}]");
                                                RemovePropertySetRobust(tr, solid, psInstId, getPropertySetsMethod, removeMethod);
                                            }
                                        }
                                    }
                                    catch (Exception exFinal)
                                    {
                                        Log("    final remove ex: " + exFinal);
                                    }
                                }
                            }
                        }
                        catch (Exception exSolid)
                        {
                            Log("  solid ex: " + exSolid);
                        }
                    }

                    // Commits the removals and the definition edits of all solids together.
                    tr.Commit();
                }
            }
            catch (Exception ex)
            {
                Log("[ProcessExportedPropertySets ERROR] " + ex);
            }
        }

        /// <summary>
        /// Returns the trimmed, case-insensitive names of the property sets attached to sourceObj.
        /// It returns an empty set if the API is not loaded or any step fails.
        /// </summary>
        private static HashSet<string> ReadAttachedPropertySetNamesFromObject(DBObject sourceObj)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (sourceObj == null)
            {
                return result;
            }

            try
            {
                Type psServType = GetPsServType();
                MethodInfo getPropertySetsMethod = GetGetPropertySetsMethod(psServType);

                if (psServType == null || getPropertySetsMethod == null)
                {
                    return result;
                }

                // Reuses the caller's active transaction when there is one, so no second top-level
                // transaction is started. A transaction is started and owned here only when none
                // is open.
                Transaction tr = sourceObj.Database?.TransactionManager?.TopTransaction;
                bool ownTrans = false;

                if (tr == null && sourceObj.Database != null)
                {
                    tr = sourceObj.Database.TransactionManager.StartTransaction();
                    ownTrans = true;
                }

                try
                {
                    ObjectIdCollection? ids = getPropertySetsMethod.Invoke(null, new object[] { sourceObj }) as ObjectIdCollection;

                    if (ids != null && ids.Count > 0)
                    {
                        // The handle-to-name cache is built only when there are instances to
                        // resolve.
                        Dictionary<long, string> defNames = ReadPropertySetDefinitionNamesInTransaction(tr, sourceObj.Database);

                        foreach (ObjectId psInstId in ids)
                        {
                            try
                            {
                                DBObject psInst = tr.GetObject(psInstId, OpenMode.ForRead);
                                if (psInst == null) continue;

                                if (TryResolvePropertySetDefinition(tr, psInst, defNames, out _, out string defName))
                                {
                                    if (!string.IsNullOrWhiteSpace(defName))
                                    {
                                        // Names are trimmed before being added, so they match the
                                        // trimmed keys used elsewhere in this class.
                                        result.Add(defName.Trim());
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Only a transaction started here is committed or aborted. A borrowed
                    // transaction is left for its owner to end.
                    if (ownTrans) tr.Commit();
                }
                catch
                {
                    if (ownTrans) tr.Abort();
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Copies the selected definitions from srcDb into targetDb's property-set dictionary. It
        /// returns a map from trimmed name to the target definition id; a name that cannot be found
        /// in the target afterwards is absent from the result.
        /// </summary>
        private static Dictionary<string, ObjectId> CloneSelectedPsDefsToTarget(
            Database srcDb,
            Database targetDb,
            List<PropertySetDefinitionItem> defs)
        {
            var result = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // Repeats the caller's filter so this method gives the same result when handed an
                // unfiltered list.
                var validDefs = defs
                    .Where(d => d != null && !string.IsNullOrWhiteSpace(d.Name) && !d.ObjectId.IsNull)
                    .GroupBy(d => d.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();

                if (validDefs.Count == 0)
                {
                    Log("  CloneSelectedPsDefsToTarget: no valid source defs (ObjectId likely null)");
                    return result;
                }
                ObjectId dictId = FindPropertySetDictionaryId(targetDb);
                // The first property-set dictionary found in the target is the clone owner. If the
                // target has none, the named objects dictionary is used instead.
                ObjectId dstDict = dictId.IsNull ? targetDb.NamedObjectsDictionaryId : dictId;

                // These are srcDb ids. WblockCloneObjects copies them across databases into
                // dstDict.
                ObjectIdCollection ids = new ObjectIdCollection(validDefs.Select(d => d.ObjectId).ToArray());

                try
                {
                    // With DuplicateRecordCloning.Ignore, a definition whose name already exists
                    // in the target is kept as it is rather than overwritten. The IdMapping is not
                    // read back.
                    srcDb.WblockCloneObjects(ids, dstDict, new IdMapping(),
                        DuplicateRecordCloning.Ignore, false);
                }
                catch (Exception exClone)
                {
                    Log("  WblockCloneObjects FAIL: " + exClone.Message);
                }

                // The target ids are found by name rather than through the clone mapping. This way
                // both freshly cloned and already-present definitions are returned, even when the
                // clone call failed.
                using (Transaction tr = targetDb.TransactionManager.StartTransaction())
                {
                    Dictionary<string, ObjectId> byName = ReadPropertySetDefinitionIdsByNameInTransaction(tr, targetDb);

                    foreach (PropertySetDefinitionItem d in validDefs)
                    {
                        // A selected name with no definition of that name in the target is left
                        // out of the result, and the caller then skips attaching it.
                        if (byName.TryGetValue(d.Name.Trim(), out ObjectId clonedId) && !clonedId.IsNull)
                        {
                            result[d.Name.Trim()] = clonedId;
                        }
                    }

                    tr.Commit();
                }

                Log($"  CloneSelectedPsDefsToTarget result={result.Count}");
            }
            catch (Exception ex)
            {
                Log("  CloneSelectedPsDefsToTarget ERROR: " + ex);
            }

            return result;
        }

        /// <summary>
        /// Reads the values of the selected properties from each selected property set attached to
        /// sourceObj. It returns a map of set name to a map of property name to value, with both
        /// levels keyed case-insensitively.
        /// </summary>
        private static Dictionary<string, Dictionary<string, object>> ReadPropertySetValuesFromObject(
            DBObject sourceObj,
            List<PropertySetDefinitionItem> selectedDefs)
        {
            var result = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);

            if (sourceObj == null || selectedDefs == null)
            {
                return result;
            }

            try
            {
                Type psServType = GetPsServType();
                MethodInfo getPropertySetsMethod = GetGetPropertySetsMethod(psServType);

                if (psServType == null || getPropertySetsMethod == null)
                {
                    return result;
                }

                // Uses the same transaction rule as ReadAttachedPropertySetNamesFromObject: borrow
                // the top transaction if one is active, otherwise own one.
                Transaction tr = sourceObj.Database?.TransactionManager?.TopTransaction;
                bool ownTrans = false;

                if (tr == null && sourceObj.Database != null)
                {
                    tr = sourceObj.Database.TransactionManager.StartTransaction();
                    ownTrans = true;
                }

                try
                {
                    ObjectIdCollection? ids = getPropertySetsMethod.Invoke(null, new object[] { sourceObj }) as ObjectIdCollection;
                    if (ids == null || ids.Count == 0)
                    {
                        // An owned transaction must be ended on this early return as well, or it
                        // would stay open.
                        if (ownTrans) tr.Commit();
                        return result;
                    }

                    // Grouping before ToDictionary keeps duplicate names, such as "Pipe" and
                    // "pipe", from throwing a duplicate-key error.
                    Dictionary<string, PropertySetDefinitionItem> selectedByName = selectedDefs
                        .Where(d => d != null && !string.IsNullOrWhiteSpace(d.Name))
                        .GroupBy(d => d.Name.Trim(), StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.First())
                        .ToDictionary(d => d.Name.Trim(), d => d, StringComparer.OrdinalIgnoreCase);

                    Dictionary<long, string> defNames = ReadPropertySetDefinitionNamesInTransaction(tr, sourceObj.Database);

                    foreach (ObjectId psInstId in ids)
                    {
                        try
                        {
                            DBObject psInst = tr.GetObject(psInstId, OpenMode.ForRead);
                            if (psInst == null) continue;

                            if (!TryResolvePropertySetDefinition(tr, psInst, defNames, out _, out string defName))
                            {
                                continue;
                            }

                            // Sets attached to the corridor but not selected are skipped, so the
                            // result only holds selected sets.
                            if (string.IsNullOrWhiteSpace(defName) || !selectedByName.TryGetValue(defName.Trim(), out PropertySetDefinitionItem? selectedDef))
                            {
                                continue;
                            }

                            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                            // Reads only the properties listed on the selected item, whatever
                            // their Visible flag. An item with no listed properties produces an
                            // empty value map.
                            foreach (PropertyDefinitionItem prop in (selectedDef.Properties ?? new List<PropertyDefinitionItem>()).Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name)))
                            {
                                if (TryReadPropertyValue(psInst, prop.Name.Trim(), out object value))
                                {
                                    values[prop.Name.Trim()] = value;
                                }
                            }

                            // An entry is stored even when no property could be read, so the
                            // caller can tell "set present but empty" apart from "set absent".
                            result[defName.Trim()] = values;
                        }
                        catch (Exception exPs)
                        {
                            Log("  ReadPSValues ps ex: " + exPs.Message);
                        }
                    }

                    if (ownTrans) tr.Commit();
                }
                catch
                {
                    // Any failure discards an owned transaction. Values already gathered in result
                    // are still returned.
                    if (ownTrans) tr.Abort();
                }
            }
            catch (Exception ex)
            {
                Log("  ReadPSValues ERROR: " + ex);
            }

            return result;
        }

        /// <summary>
        /// Maps each resolved definition name on the entity to its instance id. If two instances
        /// resolve to the same name, the later one wins. Errors leave the map partial or empty
        /// rather than throwing.
        /// </summary>
        private static Dictionary<string, ObjectId> ReadAttachedPropertySetInstanceIdsByName(
            Transaction tr,
            Entity entity,
            MethodInfo getIdsMethod,
            Dictionary<long, string> defIdToName)
        {
            var result = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

            try
            {
                ObjectIdCollection? ids = getIdsMethod?.Invoke(null, new object[] { entity }) as ObjectIdCollection;
                if (ids == null) return result;

                foreach (ObjectId psInstId in ids)
                {
                    try
                    {
                        DBObject psInst = tr.GetObject(psInstId, OpenMode.ForRead);
                        if (psInst == null) continue;

                        if (TryResolvePropertySetDefinition(tr, psInst, defIdToName, out _, out string defName))
                        {
                            if (!string.IsNullOrWhiteSpace(defName))
                            {
                                result[defName.Trim()] = psInstId;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Reads one property value from a set instance by reflection. It first turns the name into
        /// a numeric id, then tries the one-argument getters GetAt, GetData and GetValue in that
        /// order. The first non-null result wins.
        /// </summary>
        private static bool TryReadPropertyValue(DBObject psInst, string propName, out object value)
        {
            value = null;

            if (psInst == null || string.IsNullOrWhiteSpace(propName))
            {
                return false;
            }

            try
            {
                Type t = psInst.GetType();
                // A negative id means the name could not be resolved. The read is abandoned even
                // though a string-keyed getter might exist.
                int propId = ResolvePropertyId(psInst, propName);
                if (propId < 0) return false;

                foreach (string mn in new[] { "GetAt", "GetData", "GetValue" })
                {
                    // Method names are matched ignoring case, and every overload with that name is
                    // tried in turn.
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(m => m.Name.Equals(mn, StringComparison.OrdinalIgnoreCase)))
                    {
                        try
                        {
                            ParameterInfo[] p = m.GetParameters();
                            if (p.Length != 1) continue;

                            // The argument depends on the parameter type: the numeric id for an
                            // int parameter, the name for a string parameter. Overloads taking any
                            // other type are skipped.
                            object? key =
                                (p[0].ParameterType == typeof(int)) ? propId :
                                (p[0].ParameterType == typeof(string)) ? propName : null;

                            if (key == null) continue;

                            object? got = m.Invoke(psInst, new object[] { key });
                            // A null result counts as not found, so the next overload or method
                            // name is tried.
                            if (got != null)
                            {
                                value = got;
                                return true;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Writes one property value into a set instance, which the caller must have opened for
        /// write. It resolves the numeric id, then tries the two-argument setters SetAt, SetData
        /// and SetValue with the value converted to each setter's second parameter type.
        /// </summary>
        private static bool TryWritePropertyValue(DBObject psInst, string propName, object value)
        {
            if (psInst == null || string.IsNullOrWhiteSpace(propName))
            {
                return false;
            }

            try
            {
                Type t = psInst.GetType();
                int propId = ResolvePropertyId(psInst, propName);

                if (propId < 0)
                {
                    Log($"    TryWrite no propId [{propName}]");
                    return false;
                }

                foreach (string mn in new[] { "SetAt", "SetData", "SetValue" })
                {
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(m => m.Name.Equals(mn, StringComparison.OrdinalIgnoreCase)))
                    {
                        try
                        {
                            ParameterInfo[] p = m.GetParameters();
                            if (p.Length != 2) continue;

                            object? key =
                                (p[0].ParameterType == typeof(int)) ? propId :
                                (p[0].ParameterType == typeof(string)) ? propName : null;

                            if (key == null) continue;

                            // The value is converted per overload, so a setter taking a double and
                            // one taking an object each receive a suitable form.
                            m.Invoke(psInst, new object[]
                            {
                                key,
                                ConvertValueForParameter(value, p[1].ParameterType)
                            });

                            Log($"    Set [{propName}] = [{value}]");
                            // Success means the first setter call that did not throw. The stored
                            // value itself is not read back to confirm it.
                            return true;
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log("    TryWrite EX [" + propName + "] -> " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Converts a property name to its numeric id by calling the first of PropertyNameToId,
        /// NameToId or GetPropertyId that exists with a single string parameter and returns an int.
        /// It returns -1 when none succeeds.
        /// </summary>
        private static int ResolvePropertyId(DBObject psInst, string propName)
        {
            if (psInst == null || string.IsNullOrWhiteSpace(propName))
            {
                return -1;
            }

            try
            {
                Type t = psInst.GetType();

                foreach (string mn in new[] { "PropertyNameToId", "NameToId", "GetPropertyId" })
                {
                    try
                    {
                        // Asks for the exact (string) overload, so a method with the same name but
                        // a different signature is ignored.
                        var m = t.GetMethod(mn, BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(string) }, null);
                        if (m == null) continue;

                        object? val = m.Invoke(psInst, new object[] { propName });
                        // A result that is not an int, for example null, falls through to the next
                        // candidate method name.
                        if (val is int id) return id;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// Adapts a value to a setter's parameter type. For example, int 5 for a double parameter
        /// gives 5.0 through Convert.ChangeType, null for an int gives 0, and the string "red" for
        /// an enum is parsed ignoring case.
        /// </summary>
        private static object ConvertValueForParameter(object value, Type parameterType)
        {
            // An object parameter accepts anything, so the value is passed through unchanged,
            // including null.
            if (parameterType == typeof(object))
            {
                return value;
            }

            // Null becomes "" for strings and the default value for value types, such as 0 or
            // false, so reference parameters are the only ones that receive null.
            if (value == null)
            {
                if (parameterType == typeof(string)) return "";
                if (parameterType.IsValueType) return Activator.CreateInstance(parameterType);
                return null;
            }

            // A value already of a compatible type is passed as it is, with no conversion.
            if (parameterType.IsAssignableFrom(value.GetType()))
            {
                return value;
            }

            try
            {
                if (parameterType.IsEnum)
                {
                    if (value is string s) return Enum.Parse(parameterType, s, true);
                    // A value that is not a string is taken as the enum's underlying numeric
                    // value.
                    return Enum.ToObject(parameterType, value);
                }

                if (parameterType == typeof(string))
                {
                    return value.ToString();
                }

                // Covers numeric and other IConvertible conversions. A failure falls back to the
                // value's string form below.
                return Convert.ChangeType(value, parameterType);
            }
            catch
            {
                // If even ToString throws, the raw value is returned, and the setter call may then
                // reject it.
                try { return value.ToString(); } catch { return value; }
            }
        }

        /// <summary>
        /// Detaches a property set instance from the solid. If the instance is still listed
        /// afterwards, it erases the instance object directly. Failures at each step are logged,
        /// not thrown.
        /// </summary>
        private static void RemovePropertySetRobust(
            Transaction tr,
            Entity solid,
            ObjectId psInstId,
            MethodInfo getIdsMethod,
            MethodInfo removeMethod)
        {
            if (solid == null || psInstId.IsNull)
            {
                return;
            }

            try
            {
                try
                {
                    // The static call takes (entity, instance id). Its failure is only logged,
                    // because the check below decides whether the erase fallback is needed.
                    removeMethod?.Invoke(null, new object[] { solid, psInstId });
                    Log($"      removeMethod OK: {psInstId.Handle}");
                }
                catch (Exception exRemove)
                {
                    Log($"      removeMethod FAIL: {psInstId.Handle} -> {exRemove.InnerException?.Message ?? exRemove.Message}");
                }

                bool stillAttached = false;

                // The instance list is re-read to see whether the removal took effect. If this
                // check itself throws, stillAttached stays false and no erase is attempted.
                try
                {
                    ObjectIdCollection? ids = getIdsMethod?.Invoke(null, new object[] { solid }) as ObjectIdCollection;
                    if (ids != null)
                    {
                        foreach (ObjectId id in ids)
                        {
                            if (id == psInstId)
                            {
                                stillAttached = true;
                                break;
                            }
                        }
                    }
                }
                catch
                {
                }

                if (stillAttached)
                {
                    try
                    {
                        // The false argument skips an already-erased instance. Erase(true) marks
                        // the object erased inside the caller's transaction, so the caller's
                        // commit makes it final.
                        DBObject psInst = tr.GetObject(psInstId, OpenMode.ForWrite, false);
                        if (psInst != null && !psInst.IsErased)
                        {
                            psInst.Erase(true);
                            Log($"      fallback erase OK: {psInstId.Handle}");
                        }
                    }
                    catch (Exception exErase)
                    {
                        Log($"      fallback erase FAIL: {psInstId.Handle} -> {exErase.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log("      RemovePropertySetRobust EX: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the keep map used by ProcessExportedPropertySets, from trimmed definition name to
        /// trimmed visible property names, both compared case-insensitively.
        /// </summary>
        private static Dictionary<string, HashSet<string>> BuildVisiblePropertyMap(List<PropertySetDefinitionItem>? selectedDefs)
        {
            var result = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (PropertySetDefinitionItem? def in selectedDefs ?? Enumerable.Empty<PropertySetDefinitionItem>())
            {
                if (def != null && !string.IsNullOrWhiteSpace(def.Name))
                {
                    var props = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    foreach (PropertyDefinitionItem? prop in def.Properties ?? Enumerable.Empty<PropertyDefinitionItem>())
                    {
                        // Hidden and unnamed properties are left out, so a definition whose
                        // properties are all hidden maps to an empty set.
                        if (prop != null && prop.Visible && !string.IsNullOrWhiteSpace(prop.Name))
                        {
                            props.Add(prop.Name.Trim());
                        }
                    }

                    // A later item with the same name replaces an earlier one. A definition with
                    // no visible properties is still added, with an empty set.
                    result[def.Name.Trim()] = props;
                }
            }

            return result;
        }

        /// <summary>
        /// Wraps the in-transaction lookup in a short transaction of its own. Any failure returns
        /// an empty map, which only disables the resolver's cached-name fallback.
        /// </summary>
        private static Dictionary<long, string> ReadTargetPropertySetDefinitionNames(Database targetDb)
        {
            var result = new Dictionary<long, string>();
            try
            {
                using (Transaction tr = targetDb.TransactionManager.StartTransaction())
                {
                    result = ReadPropertySetDefinitionNamesInTransaction(tr, targetDb);
                    tr.Commit();
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Builds a map from definition handle value to definition name. It covers every entry in
        /// each property-set dictionary found under the named objects dictionary.
        /// </summary>
        private static Dictionary<long, string> ReadPropertySetDefinitionNamesInTransaction(Transaction tr, Database db)
        {
            var result = new Dictionary<long, string>();

            try
            {
                DBDictionary? namedObjects = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                if (namedObjects == null) return result;

                foreach (DBDictionaryEntry entry in namedObjects)
                {
                    // Both of these named-object keys are treated as property-set definition
                    // dictionaries, and if both exist, both are scanned.
                    if (entry.Key.Equals("AEC_PROPERTY_SET_DEFS", StringComparison.OrdinalIgnoreCase) ||
                        entry.Key.Equals("ACAD_PSDICTIONARY", StringComparison.OrdinalIgnoreCase))
                    {
                        DBDictionary? psDict = tr.GetObject(entry.Value, OpenMode.ForRead) as DBDictionary;
                        if (psDict == null) continue;

                        foreach (DBDictionaryEntry defEntry in psDict)
                        {
                            try
                            {
                                PropertySetDefinition? psd = tr.GetObject(defEntry.Value, OpenMode.ForRead) as PropertySetDefinition;
                                if (psd != null)
                                {
                                    // Keyed by Handle.Value, the same key
                                    // TryResolvePropertySetDefinition uses for its cache lookup. A
                                    // null name is stored as "".
                                    result[defEntry.Value.Handle.Value] = psd.Name ?? "";
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Builds a case-insensitive map from trimmed definition name to definition id. If two
        /// dictionaries hold the same name, the one scanned last wins.
        /// </summary>
        internal static Dictionary<string, ObjectId> ReadPropertySetDefinitionIdsByNameInTransaction(Transaction tr, Database db)
        {
            var result = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);

            try
            {
                DBDictionary? namedObjects = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                if (namedObjects == null) return result;

                foreach (DBDictionaryEntry entry in namedObjects)
                {
                    if (entry.Key.Equals("AEC_PROPERTY_SET_DEFS", StringComparison.OrdinalIgnoreCase) ||
                        entry.Key.Equals("ACAD_PSDICTIONARY", StringComparison.OrdinalIgnoreCase))
                    {
                        DBDictionary? psDict = tr.GetObject(entry.Value, OpenMode.ForRead) as DBDictionary;
                        if (psDict == null) continue;

                        foreach (DBDictionaryEntry defEntry in psDict)
                        {
                            try
                            {
                                PropertySetDefinition? psd = tr.GetObject(defEntry.Value, OpenMode.ForRead) as PropertySetDefinition;
                                if (psd != null && !string.IsNullOrWhiteSpace(psd.Name))
                                {
                                    result[psd.Name.Trim()] = defEntry.Value;
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Returns the id of the first property-set definition dictionary found in the named
        /// objects dictionary, or ObjectId.Null when there is none or the lookup fails.
        /// </summary>
        private static ObjectId FindPropertySetDictionaryId(Database db)
        {
            if (db == null) return ObjectId.Null;

            try
            {
                using (Transaction tr = db.TransactionManager.StartTransaction())
                {
                    DBDictionary? namedObjects = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;

                    if (namedObjects != null)
                    {
                        foreach (DBDictionaryEntry entry in namedObjects)
                        {
                            if (entry.Key.Equals("AEC_PROPERTY_SET_DEFS", StringComparison.OrdinalIgnoreCase) ||
                                entry.Key.Equals("ACAD_PSDICTIONARY", StringComparison.OrdinalIgnoreCase))
                            {
                                // The commit comes before the early return so the read-only
                                // transaction is ended before it is disposed.
                                tr.Commit();
                                return entry.Value;
                            }
                        }
                    }

                    tr.Commit();
                }
            }
            catch { }

            return ObjectId.Null;
        }

        /// <summary>
        /// Finds the definition behind a set instance by trying strategies in order: definition
        /// properties, then opening the id or using the cached name, then name-like properties,
        /// then getter methods. It returns true when an id or a name was found, so callers must
        /// still check that the name is not blank.
        /// </summary>
        private static bool TryResolvePropertySetDefinition(
            Transaction tr,
            DBObject psInst,
            Dictionary<long, string> defIdToName,
            out ObjectId defId,
            out string defName)
        {
            defId = ObjectId.Null;
            defName = "";

            if (psInst == null)
            {
                return false;
            }

            try
            {
                Type t = psInst.GetType();

                // The first candidate property that yields a non-null id ends this loop. A null
                // ObjectId matches none of the checks below, so the next candidate property is
                // tried.
                foreach (string pn in new[] { "PropertySetDefinitionId", "DefinitionId", "PropertySetDefinition", "Definition" })
                {
                    try
                    {
                        PropertyInfo? pi = t.GetProperty(pn, BindingFlags.Instance | BindingFlags.Public);
                        if (pi == null) continue;

                        object? val = pi.GetValue(psInst, null);
                        if (val == null) continue;

                        if (val is ObjectId id)
                        {
                            if (!id.IsNull)
                            {
                                defId = id;
                                break;
                            }
                        }

                        // A definition object gives both the id and the name at once, so no
                        // further lookup is needed.
                        if (val is PropertySetDefinition psd)
                        {
                            defId = psd.ObjectId;
                            defName = psd.Name ?? "";
                            return !defId.IsNull || !string.IsNullOrWhiteSpace(defName);
                        }

                        // Any other database object is used for its ObjectId only. Its name is
                        // looked up below.
                        if (val is DBObject dbo)
                        {
                            if (!dbo.ObjectId.IsNull)
                            {
                                defId = dbo.ObjectId;
                                break;
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // Opening the id in the transaction gives the current name. The handle cache is
                // used only when the id cannot be opened as a PropertySetDefinition.
                if (!defId.IsNull)
                {
                    try
                    {
                        PropertySetDefinition? psd = tr.GetObject(defId, OpenMode.ForRead) as PropertySetDefinition;
                        if (psd != null)
                        {
                            defName = psd.Name ?? "";
                            return true;
                        }
                    }
                    catch { }

                    if (defIdToName != null)
                    {
                        if (defIdToName.TryGetValue(defId.Handle.Value, out string cachedName))
                        {
                            defName = cachedName ?? "";
                            return true;
                        }
                    }
                }

                // When no id led to a name, a name-like property on the instance itself is used as
                // the definition name, and it is trimmed.
                foreach (string pn in new[] { "Name", "StyleName", "DefinitionName", "PropertySetDefinitionName" })
                {
                    try
                    {
                        PropertyInfo? pi = t.GetProperty(pn, BindingFlags.Instance | BindingFlags.Public);
                        if (pi == null) continue;

                        object? val = pi.GetValue(psInst, null);
                        string s = val?.ToString() ?? "";

                        if (!string.IsNullOrWhiteSpace(s))
                        {
                            defName = s.Trim();
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }

                // The last resort is a parameterless getter method that returns an id, resolved
                // the same way as above: by opening it, then through the cache.
                foreach (string mn in new[] { "GetPropertySetDefinitionId", "GetDefinitionId" })
                {
                    try
                    {
                        MethodInfo? mi = t.GetMethod(mn, BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);
                        if (mi == null) continue;

                        object? val = mi.Invoke(psInst, null);

                        if (val is ObjectId id)
                        {
                            if (!id.IsNull)
                            {
                                defId = id;
                                try
                                {
                                    PropertySetDefinition? psd = tr.GetObject(defId, OpenMode.ForRead) as PropertySetDefinition;
                                    if (psd != null)
                                    {
                                        defName = psd.Name ?? "";
                                        return true;
                                    }
                                }
                                catch { }

                                if (defIdToName != null)
                                {
                                    if (defIdToName.TryGetValue(defId.Handle.Value, out string cachedName))
                                    {
                                        defName = cachedName ?? "";
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            // Reached when no strategy produced a name. A non-null id alone still counts as
            // resolved, with defName left as "".
            return !defId.IsNull || !string.IsNullOrWhiteSpace(defName);
        }

        /// <summary>
        /// Counts the property definitions by enumerating them. It returns 0 for a null definition
        /// or when enumeration throws, and is used only for logging.
        /// </summary>
        private static int SafeDefinitionCount(PropertySetDefinition psd)
        {
            if (psd == null)
            {
                return 0;
            }

            try
            {
                int c = 0;
                foreach (object _ in psd.Definitions)
                {
                    c++;
                }
                return c;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns true as soon as one property definition is enumerated. It returns false for a
        /// null definition, an empty definition, or an enumeration that throws.
        /// </summary>
        private static bool DefinitionHasAnyProperties(PropertySetDefinition psd)
        {
            if (psd == null)
            {
                return false;
            }

            try
            {
                foreach (object _ in psd.Definitions)
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Deletes from targetPsd every property definition whose name is not among selectedDef's
        /// visible property names. Names are compared case-insensitively and trimmed on the
        /// selected side.
        /// </summary>
        private static void ApplyVisibleFlagsToDefinition(PropertySetDefinition targetPsd, PropertySetDefinitionItem selectedDef)
        {
            if (targetPsd == null || selectedDef == null)
            {
                return;
            }

            try
            {
                var allowed = new HashSet<string>(
                    (selectedDef.Properties ?? new List<PropertyDefinitionItem>())
                        .Where(x => x != null && x.Visible && !string.IsNullOrWhiteSpace(x.Name))
                        .Select(x => x.Name.Trim()),
                    StringComparer.OrdinalIgnoreCase);

                PropertyDefinitionCollection defs = targetPsd.Definitions;
                if (defs == null) return;

                // Takes a snapshot of the entries so the collection is not enumerated while
                // entries are removed from it.
                var toRemove = new List<object>();

                foreach (object defObj in defs)
                {
                    toRemove.Add(defObj);
                }

                // Walking backwards keeps each lower index valid after a removal. For example,
                // with three entries, removing index 2 leaves indexes 0 and 1 unchanged.
                for (int i = toRemove.Count - 1; i >= 0; i--)
                {
                    object? defObj = toRemove[i];
                    if (defObj == null) continue;

                    string name = "";
                    try
                    {
                        PropertyInfo? pi = defObj.GetType().GetProperty("Name", BindingFlags.Instance | BindingFlags.Public);
                        name = pi?.GetValue(defObj)?.ToString() ?? "";
                    }
                    catch
                    {
                    }

                    // If the name cannot be read, it stays "". That never matches, because allowed
                    // holds no blank names, so the entry is removed.
                    if (allowed.Contains(name))
                    {
                        continue;
                    }

                    // Removal by index is tried first, and removal by object is the fallback when
                    // no RemoveAt(int) exists or it throws.
                    if (!TryRemoveAt(defs, i))
                    {
                        TryRemove(defs, defObj);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Calls a public RemoveAt(int) on the collection if one exists. It returns false when
        /// there is none or the call throws.
        /// </summary>
        private static bool TryRemoveAt(object defsObj, int index)
        {
            try
            {
                MethodInfo? m = defsObj.GetType().GetMethod("RemoveAt", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(int) }, null);
                if (m != null)
                {
                    m.Invoke(defsObj, new object[] { index });
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Calls the first single-parameter Remove whose parameter type accepts the item. It
        /// returns false when no such overload exists or the call throws.
        /// </summary>
        private static bool TryRemove(object defsObj, object propObj)
        {
            try
            {
                foreach (MethodInfo m in defsObj.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (m.Name.Equals("Remove", StringComparison.OrdinalIgnoreCase))
                    {
                        ParameterInfo[] ps = m.GetParameters();

                        if (ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(propObj.GetType()))
                        {
                            m.Invoke(defsObj, new object[] { propObj });
                            return true;
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Looks up PropertyDataServices by full name in every loaded assembly. It returns null
        /// when the assembly holding it is not loaded, and callers then skip their work.
        /// </summary>
        private static Type GetPsServType()
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType("Autodesk.Aec.PropertyData.DatabaseServices.PropertyDataServices");
                if (t != null) return t;
            }
            return null;
        }

        /// <summary>
        /// Picks the static GetPropertySets overload that takes one parameter, where that parameter
        /// is DBObject or a type DBObject can be assigned to. That lets the same method accept
        /// corridors and solids.
        /// </summary>
        private static MethodInfo GetGetPropertySetsMethod(Type t)
        {
            if (t == null) return null;

            foreach (MethodInfo m in t.GetMethods(
                BindingFlags.Public | BindingFlags.Static))
            {
                if (m.Name != "GetPropertySets")
                    continue;

                ParameterInfo[] ps = m.GetParameters();

                if (ps.Length == 1 &&
                    (ps[0].ParameterType == typeof(DBObject) ||
                     ps[0].ParameterType.IsAssignableFrom(
                         typeof(DBObject))))
                {
                    return m;
                }
            }

            return null;
        }

        /// <summary>
        /// Picks the first static RemovePropertySet overload with two parameters whose second
        /// parameter is an ObjectId. The first parameter type is not checked.
        /// </summary>
        private static MethodInfo GetRemovePropertySetMethod(Type t)
        {
            if (t == null) return null;

            foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public))
            {
                if (m.Name != "RemovePropertySet")
                    continue;

                ParameterInfo[] ps = m.GetParameters();

                // RemovePropertySet(Entity entity, ObjectId psInstId)
                if (ps.Length == 2 && ps[1].ParameterType == typeof(ObjectId)) return m;
            }

            return null;
        }

        /// <summary>
        /// Picks the first static AddPropertySet overload with two parameters whose second
        /// parameter is an ObjectId, as used when attaching sets to solids.
        /// </summary>
        private static MethodInfo GetAddPropertySetMethod(Type t)
        {
            if (t == null) return null;

            foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public))
            {
                if (m.Name != "AddPropertySet")
                    continue;

                ParameterInfo[] ps = m.GetParameters();

                // AddPropertySet(Entity entity, ObjectId psDefId)
                if (ps.Length == 2 && ps[1].ParameterType == typeof(ObjectId)) return m;
            }

            return null;
        }

        /// <summary>
        /// Appends one line to the diagnostic file. Any I/O error is swallowed, so logging never
        /// interrupts the export.
        /// </summary>
        public static void Log(string m)
        {
            try { File.AppendAllText(_diag, m + Environment.NewLine); } catch { }
        }

    }
}
