/*
 * Reads the corridors and surfaces of the Civil 3D drawing into the shared state store, and caches
 * each corridor's shape codes plus any reason to skip it. RefreshFromDrawing runs under a document
 * lock and a transaction, rebuilds both lists, then recomputes each corridor's display codes. The
 * query methods then answer only from the caches, keyed by object handle string. Shape codes come
 * from a chain of fallbacks: the corridor's own GetShapeCodes, a reflection walk over region
 * sections and shapes, then named members found by reflection. Refreshes add or overwrite cache
 * entries, and only ClearCache removes them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using ExportSolidPlugin.Models;

namespace ExportSolidPlugin.Services
{
    /// <summary>
    /// Result of checking one corridor: either valid with its codes, or invalid with a reason text.
    /// </summary>
    public class CorridorValidationResult
    {
        public bool IsValid { get; set; }
        public string? SkipReason { get; set; }
        public string[] Codes { get; set; } = Array.Empty<string>();
    }

    public class CivilDataService
    {
        private readonly StateStore _state;
        /// <summary>
        /// Holds the codes found for each corridor handle at the last refresh that saw it.
        /// </summary>
        private readonly Dictionary<string, string[]> _corridorShapeCodesCache = new Dictionary<string, string[]>();
        /// <summary>
        /// Holds only corridors whose lookup produced a reason; GetCorridorValidation treats any
        /// entry here as invalid.
        /// </summary>
        private readonly Dictionary<string, string> _corridorSkipReasonCache = new Dictionary<string, string>();

        public CivilDataService(StateStore state)
        {
            _state = state;
        }

        public void ClearCache()
        {
            _corridorShapeCodesCache.Clear();
            _corridorSkipReasonCache.Clear();
        }

        public void RefreshFromDrawing(Document doc)
        {
            if (doc == null) return;
            var db = doc.Database;

            using (doc.LockDocument())
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Civil objects are enumerated from CivilApplication.ActiveDocument, while the
                    // transaction belongs to the database of the doc argument.
                    var civilDoc = Autodesk.Civil.ApplicationServices.CivilApplication.ActiveDocument;

                    // Corridors
                    var corridors = new List<CorridorItem>();
                    // An exception ends the loop early, but corridors gathered so far are still
                    // stored, because ReplaceCorridors runs after the catch.
                    try
                    {
                        foreach (ObjectId id in civilDoc.CorridorCollection)
                        {
                            var corridor = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Corridor;
                            if (corridor == null) continue;

                            var handle = id.Handle.ToString();
                            // A null result is replaced by an empty array, so AvailableCodes and
                            // the cache never hold null.
                            var shapeCodes = SafeGetCorridorShapeCodes(corridor, tr, out var skipReason) ?? Array.Empty<string>();
                            
                            var item = new CorridorItem
                            {
                                ObjectIdHandle = handle,
                                DisplayName = corridor.Name,
                                Selected = false,
                                AvailableCodes = shapeCodes
                            };
                            
                            corridors.Add(item);
                            _corridorShapeCodesCache[handle] = shapeCodes;
                            if (skipReason != null)
                            {
                                // Entries are only added here, so a corridor that had a reason on
                                // an earlier refresh keeps it until ClearCache.
                                _corridorSkipReasonCache[handle] = skipReason;
                            }
                        }
                    }
                    catch { /* API might differ or empty */ }

                    _state.ReplaceCorridors(corridors);

                    // Surfaces
                    var surfaces = new List<SurfaceItem>();
                    try
                    {
                        foreach (ObjectId id in GetSurfaceIdsSafe(civilDoc))
                        {
                            var surface = tr.GetObject(id, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.Surface;
                            if (surface == null) continue;

                            var handle = id.Handle.ToString();
                            surfaces.Add(new SurfaceItem
                            {
                                ObjectIdHandle = handle,
                                DisplayName = surface.Name,
                                Selected = false,
                                LocalDepthText = null
                            });
                        }
                    }
                    catch { /* API might differ or empty */ }

                    _state.ReplaceSurfaces(surfaces);

                    // Update display codes
                    foreach (var corridor in _state.Corridors)
                    {
                        // Local codes are used when the state reports any, otherwise the global
                        // codes, otherwise an empty list; only the first five are kept, so seven
                        // local codes display as their first five.
                        var codes = _state.HasAnyLocalCode(corridor.LocalCodes)
                            ? corridor.LocalCodes 
                            : (_state.GlobalCodes ?? new string[0]);
                        corridor.CachedDisplayCodes = codes.Take(5).ToArray();
                    }

                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Returns the codes every corridor with cached codes has in common, compared without case;
        /// corridors with no codes are skipped instead of emptying the result. For example, {C1,
        /// Top} and {top, Datum} give {Top}.
        /// </summary>
        public string[] GetCommonShapeCodesAcrossAllCorridors()
        {
            if (_state.Corridors.Count == 0)
                return Array.Empty<string>();

            // Null means no corridor with codes has been seen yet, so the first such corridor
            // seeds the set.
            HashSet<string>? intersection = null;
            foreach (var corridor in _state.Corridors)
            {
                _corridorShapeCodesCache.TryGetValue(corridor.ObjectIdHandle, out var codes);
                var cleaned = (codes ?? Array.Empty<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .ToArray();
                    
                if (cleaned.Length == 0) continue;

                // IntersectWith keeps elements of the existing set, so the spelling that survives
                // comes from the first corridor.
                var set = new HashSet<string>(cleaned, StringComparer.OrdinalIgnoreCase);
                if (intersection == null)
                    intersection = set;
                else
                    intersection.IntersectWith(set);
            }

            return intersection == null
                ? Array.Empty<string>()
                : intersection.Where(x => !string.IsNullOrWhiteSpace(x)).OrderBy(x => x).ToArray();
        }

        /// <summary>
        /// Returns a cleaned copy of the cached codes: blanks are removed, entries trimmed,
        /// case-insensitive duplicates dropped and the rest sorted. An unknown handle gives an
        /// empty array.
        /// </summary>
        public string[] GetShapeCodesForCorridor(string corridorHandle)
        {
            if (string.IsNullOrWhiteSpace(corridorHandle)) return Array.Empty<string>();
            
            if (_corridorShapeCodesCache.TryGetValue(corridorHandle, out var codes))
            {
                return (codes ?? Array.Empty<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x)
                    .ToArray();
            }
            return Array.Empty<string>();
        }

        /// <summary>
        /// Checks run in this order: blank handle, cached skip reason, then empty codes. Only a
        /// corridor with at least one code and no cached reason is valid.
        /// </summary>
        public CorridorValidationResult GetCorridorValidation(string corridorHandle)
        {
            if (string.IsNullOrWhiteSpace(corridorHandle))
                return new CorridorValidationResult { IsValid = false, SkipReason = "Invalid handle" };
            
            if (_corridorSkipReasonCache.TryGetValue(corridorHandle, out var reason))
                return new CorridorValidationResult { IsValid = false, SkipReason = reason };
            
            var codes = GetShapeCodesForCorridor(corridorHandle);
            // Any corridor without codes gets this reason, whatever the cause was.
            if (codes.Length == 0)
                return new CorridorValidationResult { IsValid = false, SkipReason = "No enabled baseline region" };
            
            return new CorridorValidationResult { IsValid = true, Codes = codes };
        }

        /// <summary>
        /// A structural check on baselines and regions may set skipReason and return early. Three
        /// extraction attempts follow in order, and the first that yields a non-empty list wins.
        /// </summary>
        private static string[] SafeGetCorridorShapeCodes(Autodesk.Civil.DatabaseServices.Corridor c, Transaction tr, out string skipReason)
        {
            // Looks up a public parameterless method or a property by name and flattens its value
            // into trimmed, non-blank strings. String sequences are taken directly and other
            // sequences through ToString; a missing member, a value that is not enumerable, or an
            // empty result gives null.
            string[] TryReflect(object obj, string memberName, bool isMethod)
            {
                if (obj == null) return null;
                var t = obj.GetType();
                object val = null;

                if (isMethod)
                {
                    // Passing Type.EmptyTypes matches only the parameterless overload of the
                    // method.
                    var m = t.GetMethod(memberName, Type.EmptyTypes);
                    if (m != null) val = m.Invoke(obj, null);
                }
                else
                {
                    var p = t.GetProperty(memberName);
                    if (p != null) val = p.GetValue(obj, null);
                }

                if (val == null) return null;

                var list = new List<string>();
                if (val is IEnumerable<string> strs)
                {
                    list.AddRange(strs.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()));
                }
                else if (val is IEnumerable enumerable)
                {
                    foreach (var item in enumerable)
                    {
                        var s = item?.ToString();
                        if (!string.IsNullOrWhiteSpace(s)) list.Add(s.Trim());
                    }
                }

                return list.Count > 0 ? list.ToArray() : null;
            }

            skipReason = null;
            if (c == null) { skipReason = "Null corridor"; return Array.Empty<string>(); }

            try
            {
                bool hasEnabledBaseline = false;
                bool hasRegion = false;
                // The loop stops at the first enabled baseline that has regions; later baselines
                // are not examined.
                foreach (Baseline baseline in c.Baselines)
                {
                    bool enabled = true;
                    try
                    {
                        // The first of IsEnabled, Enabled or Active that exists is read. A missing
                        // property, or a failed read or cast, leaves the baseline counted as
                        // enabled.
                        var prop = baseline.GetType().GetProperty("IsEnabled") ?? baseline.GetType().GetProperty("Enabled") ?? baseline.GetType().GetProperty("Active");
                        if (prop != null) enabled = (bool)(prop.GetValue(baseline, null) ?? true);
                    }
                    catch { }

                    if (!enabled) continue;
                    hasEnabledBaseline = true;

                    if (baseline.BaselineRegions.Count > 0) { hasRegion = true; break; }
                }

                // A corridor with no baselines at all also lands here, because hasEnabledBaseline
                // stays false.
                if (!hasEnabledBaseline) { skipReason = "Baseline not enabled"; return Array.Empty<string>(); }
                if (!hasRegion) { skipReason = "No baseline regions"; return Array.Empty<string>(); }
            }
            catch { /* ignore, fallbacks will try to get codes anyway */ }

            // Reached when the checks pass or throw; after a throw skipReason stays null.
            try
            {
                // An empty or throwing result falls through to the reflection walk.
                var direct = c.GetShapeCodes();
                if (direct != null && direct.Length > 0) return Dedupe(direct);
            }
            catch {}

            try
            {
                // Codes are taken from each shape's CorridorCodes and Code properties, compared
                // without case. Nested try blocks skip a failing region, section or shape without
                // losing codes already collected.
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Baseline baseline in c.Baselines)
                {
                    foreach (BaselineRegion region in baseline.BaselineRegions)
                    {
                        try
                        {
                            var sections = region.GetType().GetProperty("Sections")?.GetValue(region, null) as IEnumerable;
                            if (sections == null) continue;
                            
                            foreach (var section in sections)
                            {
                                try
                                {
                                    var shapes = section.GetType().GetProperty("Shapes")?.GetValue(section, null) as IEnumerable;
                                    if (shapes == null) continue;
                                    
                                    foreach (var shape in shapes)
                                    {
                                        try
                                        {
                                            var corridorCodes = shape.GetType().GetProperty("CorridorCodes")?.GetValue(shape, null) as IEnumerable;
                                            if (corridorCodes != null)
                                                foreach (var code in corridorCodes)
                                                {
                                                    var text = code?.ToString();
                                                    if (!string.IsNullOrWhiteSpace(text)) set.Add(text.Trim());
                                                }
                                            
                                            var fallbackCode = shape.GetType().GetProperty("Code")?.GetValue(shape, null)?.ToString();
                                            if (!string.IsNullOrWhiteSpace(fallbackCode)) set.Add(fallbackCode.Trim());
                                        }
                                        catch {}
                                    }
                                }
                                catch {}
                            }
                        }
                        catch {}
                    }
                }
                // An empty set falls through to the named-member search.
                if (set.Count > 0) return set.OrderBy(x => x).ToArray();
            }
            catch {}

            try
            {
                // Each member is tried in this order, and the first that yields a non-empty list
                // is returned.
                var reflectionPaths = new (string path, bool isMethod)[] {
                    ("ShapeCodes", false), ("Codes", false), ("GetShapeCodes", true), ("GetCodes", true)
                };
                foreach (var path in reflectionPaths)
                {
                    var rawResult = TryReflect(c, path.path, path.isMethod);
                    if (rawResult != null && rawResult.Length > 0) return Dedupe(rawResult);
                }
            }
            catch {}

            // Empty codes with a null skipReason are later reported by GetCorridorValidation as
            // having no enabled baseline region.
            return Array.Empty<string>();
        }

        /// <summary>
        /// Removes blanks, trims, drops case-insensitive duplicates keeping the first, and sorts.
        /// For example, [" Top", "top", "", "Datum"] becomes ["Datum", "Top"].
        /// </summary>
        private static string[] Dedupe(IEnumerable<string> src)
        {
            return src
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x)
                .ToArray();
        }

        /// <summary>
        /// An iterator, so the reflection runs only when the caller enumerates, and any exception
        /// surfaces inside the caller's foreach. A parameterless GetSurfaceIds method returning
        /// ObjectIdCollection is preferred, then a SurfaceIds property; if neither is found,
        /// nothing is yielded.
        /// </summary>
        private static IEnumerable<ObjectId> GetSurfaceIdsSafe(CivilDocument civilDoc)
        {
            var t = civilDoc.GetType();
            
            var m = t.GetMethod("GetSurfaceIds", Type.EmptyTypes);
            if (m != null)
            {
                var raw = m.Invoke(civilDoc, null) as ObjectIdCollection;
                if (raw != null)
                {
                    foreach (ObjectId id in raw) yield return id;
                    // Stopping here keeps the property from also being read once the method has
                    // produced ids.
                    yield break;
                }
            }

            var p = t.GetProperty("SurfaceIds");
            if (p != null)
            {
                var raw = p.GetValue(civilDoc);
                if (raw is ObjectIdCollection oidList)
                {
                    foreach (ObjectId id in oidList) yield return id;
                }
            }
        }
    }
}
