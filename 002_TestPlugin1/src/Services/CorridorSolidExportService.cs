/*
 * Turns the selected Civil 3D corridors in the active drawing into solids in a target database,
 * one shape code at a time. For each corridor, ExportAllSolids resolves the stored hex handle,
 * applies the validation from CivilDataService, and chooses the codes: local codes if any are left
 * after filtering, otherwise the global codes, then narrowed to the codes the validation reports.
 * ExportCodeSolids exports shapes only, drops null and duplicate ids, and then runs
 * CorridorPropertyDataService over the new solids. Selected property sets are attached only when
 * StateStore says property data is enabled, confirmed and non-empty. The result maps corridor
 * display name to code to the exported ObjectIds, and the progress window is updated as each step
 * runs.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using ExportSolidPlugin.Models;
using ExportSolidPlugin.Palette;
using ExportSolidPlugin.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ExportSolidPlugin.Services
{
    public class CorridorSolidExportService
    {
        private readonly StateStore _state;
        private readonly CivilDataService _data;
        private readonly CorridorPropertyDataService _propertyDataService;

        public CorridorSolidExportService(
            StateStore state,
            CivilDataService data,
            CorridorPropertyDataService propertyDataService)
        {
            _state = state;
            _data = data;
            _propertyDataService = propertyDataService;
        }

        /// <summary>
        /// Returns an empty map when there is no active document, no target or no corridors.
        /// Skipped corridors get no entry, and a corridor whose codes all yield nothing gets an
        /// empty inner map.
        /// </summary>
        public Dictionary<string, Dictionary<string, List<Autodesk.AutoCAD.DatabaseServices.ObjectId>>> ExportAllSolids(
            Database targetDb,
            List<CorridorItem> corridors,
            ExportProgressWindow? progressWindow)
        {
            var result = new Dictionary<string, Dictionary<string, List<Autodesk.AutoCAD.DatabaseServices.ObjectId>>>(StringComparer.OrdinalIgnoreCase);

            var doc = Application.DocumentManager.MdiActiveDocument;
            var db = doc?.Database;

            if (db == null || targetDb == null || corridors == null || corridors.Count == 0)
                return result;

            var shouldExportPropertyData = ShouldExportPropertyData();
            // Only filtered when property data is on, so whenever shouldExportPropertyData is true
            // this list holds at least one usable definition.
            var selectedDefs = shouldExportPropertyData ? SafeSelectedDefs() : new List<PropertySetDefinitionItem>();

            // A single transaction on the source drawing spans every corridor and is committed
            // only after the loop finishes.
            using var tr = db.TransactionManager.StartTransaction();

            foreach (var cItem in corridors)
            {
                Autodesk.AutoCAD.DatabaseServices.ObjectId corridorId = GetObjectIdFromHandle(db, cItem.ObjectIdHandle);
                if (corridorId.IsNull)
                    continue;

                if (tr.GetObject(corridorId, OpenMode.ForRead) is not Autodesk.Civil.DatabaseServices.Corridor corridor)
                    continue;

                progressWindow?.AddCorridorNode(cItem.DisplayName);

                // A null validation, whether from no data service or no record for the handle,
                // means the corridor is exported with its codes left unfiltered.
                var validation = _data?.GetCorridorValidation(cItem.ObjectIdHandle);
                if (validation != null && !validation.IsValid)
                {
                    progressWindow?.MarkCorridorSkipped(cItem.DisplayName, validation.SkipReason ?? "Skipped");
                    continue;
                }

                var codes = GetFinalCodes(cItem);
                var codesToExport = codes;
                if (validation != null)
                {
                    var availableCodes = new HashSet<string>(validation.Codes ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
                    // Narrows the chosen codes to those the validation lists, ignoring case. For
                    // example, chosen ["Top","Base"] with available ["TOP"] gives ["Top"].
                    codesToExport = codes.Where(availableCodes.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                }

                if (codesToExport.Length == 0)
                {
                    progressWindow?.MarkCorridorSkipped(
                        cItem.DisplayName,
                        codes.Length == 0 ? "No shape code selected" : "Selected shape codes are not available in this corridor");
                    continue;
                }

                var codeDict = new Dictionary<string, List<Autodesk.AutoCAD.DatabaseServices.ObjectId>>(StringComparer.OrdinalIgnoreCase);
                // Keyed case-insensitively by display name, so a later corridor with the same
                // name, in any case, replaces the earlier entry.
                result[cItem.DisplayName] = codeDict;

                bool corridorHasErrors = false;

                foreach (var code in codesToExport)
                {
                    bool ok = ExportCodeSolids(
                        corridor,
                        targetDb,
                        cItem.DisplayName,
                        code,
                        new[] { code },
                        codeDict,
                        shouldExportPropertyData,
                        selectedDefs);

                    if (!ok)
                        corridorHasErrors = true;

                    progressWindow?.AddCodeNode(cItem.DisplayName, code, ok);
                }

                progressWindow?.MarkCorridorDone(cItem.DisplayName, !corridorHasErrors);
            }

            tr.Commit();
            return result;
        }

        /// <summary>
        /// Returns false only when an exception is caught. An export that produces no solids still
        /// counts as success and leaves codeDict unchanged.
        /// </summary>
        public bool ExportCodeSolids(
            Autodesk.Civil.DatabaseServices.Corridor corridor,
            Database targetDb,
            string corridorName,
            string codeName,
            string[] includedCodes,
            Dictionary<string,
            List<Autodesk.AutoCAD.DatabaseServices.ObjectId>> codeDict,
            bool shouldExportPropertyData,
            List<PropertySetDefinitionItem> selectedDefs)
        {
            CorridorPropertyDataService.Log($"[{DateTime.Now:HH:mm:ss}] ExportCodeSolids: {corridorName}/{codeName}");

            try
            {
                var exportParams = new ExportCorridorSolidsParams
                {
                    ExportShapes = true,
                    ExportLinks = false,
                    IncludedCodes = includedCodes
                };

                var ids = corridor.ExportSolids(exportParams, targetDb);
                Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection cleanIds = CleanObjectIds(ids);
                if (cleanIds.Count == 0)
                    return true;

                if (shouldExportPropertyData)
                {
                    CorridorPropertyDataService.Log($"PropertyDataEnabled = True");
                    CorridorPropertyDataService.Log($"PropertyDataConfirmed = {_state?.IsPropertyDataConfirmed}");
                    CorridorPropertyDataService.Log($"Selected defs count = {selectedDefs?.Count ?? 0}");

                    // Attaching from the corridor has to come before processing, so that the sets
                    // attached here are in place when the exported sets are processed.
                    _propertyDataService.AttachMissingSelectedPropertySetsFromCorridor(
                        corridor.Database,
                        targetDb,
                        corridor,
                        cleanIds,
                        selectedDefs);

                    _propertyDataService.ProcessExportedPropertySets(
                        targetDb,
                        cleanIds,
                        selectedDefs);
                }
                else
                {
                    CorridorPropertyDataService.Log($"PropertyDataEnabled = False or not confirmed by Configuration + OK");
                    // Still processes the exported solids, passing an empty definition list when
                    // property data is not enabled.
                    _propertyDataService.ProcessExportedPropertySets(
                        targetDb,
                        cleanIds,
                        new List<PropertySetDefinitionItem>());
                }

                // Appends rather than replaces, so repeated calls for the same code add to one
                // list.
                if (!codeDict.ContainsKey(codeName))
                    codeDict[codeName] = new List<Autodesk.AutoCAD.DatabaseServices.ObjectId>();

                foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in cleanIds)
                    codeDict[codeName].Add(id);

                CorridorPropertyDataService.Log($"  Done");
                return true;
            }
            catch (System.Exception ex)
            {
                CorridorPropertyDataService.Log("  ERROR: " + ex);
                return false;
            }
        }

        public string GetActiveDrawingNameNoExt()
        {
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // A document named "Road.dwg" gives "Road". With no active document, "Drawing" is
                // used, and it is also the second argument to NameSanitizer.Clean.
                var fileName = Path.GetFileNameWithoutExtension(doc?.Name ?? "Drawing");
                return NameSanitizer.Clean(fileName, "Drawing");
            }
            catch
            {
                return "Drawing";
            }
        }

        /// <summary>
        /// Every gate must pass: state present, enabled, confirmed, and at least one definition
        /// with a name and at least one visible, named property.
        /// </summary>
        private bool ShouldExportPropertyData()
        {
            if (_state == null)
                return false;

            if (!_state.IsPropertyDataEnabled)
                return false;

            if (!_state.IsPropertyDataConfirmed)
                return false;

            var defs = _state.SelectedPropertySetDefinitions;
            if (defs == null || defs.Count == 0)
                return false;

            return defs.Any(d =>
                d != null &&
                !string.IsNullOrWhiteSpace(d.Name) &&
                d.Properties != null &&
                d.Properties.Any(p => p != null && p.Visible && !string.IsNullOrWhiteSpace(p.Name)));
        }

        private List<PropertySetDefinitionItem> SafeSelectedDefs()
        {
            var defs = _state?.SelectedPropertySetDefinitions;
            if (defs == null)
                return new List<PropertySetDefinitionItem>();

            // Applies the same per-definition test as ShouldExportPropertyData and keeps only the
            // definitions that pass.
            return defs
                .Where(d =>
                    d != null &&
                    !string.IsNullOrWhiteSpace(d.Name) &&
                    d.Properties != null &&
                    d.Properties.Any(p => p != null && p.Visible && !string.IsNullOrWhiteSpace(p.Name)))
                .ToList();
        }

        internal static Autodesk.AutoCAD.DatabaseServices.ObjectId GetObjectIdFromHandle(Database db, string handleStr)
        {
            if (db == null || string.IsNullOrWhiteSpace(handleStr))
                return Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;

            try
            {
                // The handle string is parsed as hexadecimal, so "1A3F" becomes 6719. Any failure
                // to parse the string or look up the handle returns ObjectId.Null.
                long handleValue = Convert.ToInt64(handleStr, 16);
                return db.GetObjectId(false, new Handle(handleValue), 0);
            }
            catch
            {
                return Autodesk.AutoCAD.DatabaseServices.ObjectId.Null;
            }
        }

        private string[] GetFinalCodes(CorridorItem cItem)
        {
            // Trims and drops blank entries and the literal words "code" and "codes", then removes
            // duplicates ignoring case. For example, [" Top","top","Codes",""] gives ["Top"].
            var localCodes = (cItem.LocalCodes ?? Array.Empty<string>())
                .Select(x => (x ?? "").Trim())
                .Where(x =>
                    !string.IsNullOrWhiteSpace(x) &&
                    !x.Equals("code", StringComparison.OrdinalIgnoreCase) &&
                    !x.Equals("codes", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Local codes take full precedence, and the global codes are used only when no local
            // code is left after filtering.
            if (localCodes.Length > 0)
                return localCodes;

            var globalCodes = (_state.GlobalCodes ?? Array.Empty<string>())
                .Select(x => (x ?? "").Trim())
                .Where(x =>
                    !string.IsNullOrWhiteSpace(x) &&
                    !x.Equals("code", StringComparison.OrdinalIgnoreCase) &&
                    !x.Equals("codes", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            return globalCodes;
        }

        private static Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection CleanObjectIds(Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection? ids)
        {
            var result = new Autodesk.AutoCAD.DatabaseServices.ObjectIdCollection();
            if (ids == null || ids.Count == 0)
                return result;

            // Removes null ids and exact duplicates, so later steps never receive the same solid
            // twice.
            foreach (var id in ids.Cast<Autodesk.AutoCAD.DatabaseServices.ObjectId>().Where(x => !x.IsNull).Distinct())
                result.Add(id);

            return result;
        }
    }
}
