/*
 * Copies the four required corridor property set definitions into a drawing when any of them is
 * missing. The target drawing's definition names are read first, and nothing else happens if all
 * four are already there. Otherwise a template DWG embedded in the assembly is written to a
 * temporary file and loaded into a side database. Only the required definitions the target lacks
 * are cloned into its definition dictionary, which is created if it does not exist. The temporary
 * file is deleted afterwards, and a missing resource or dictionary ends the work quietly.
 */
using Autodesk.Aec.DatabaseServices;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ExportSolidPlugin.Services;

internal static class CorridorPropertySetBootstrapService
{
    /// <summary>
    /// Matched against the end of the manifest resource names, so the namespace prefix the build
    /// puts on the resource does not matter.
    /// </summary>
    private const string TemplateFileName = "BIMSolid_PropertySets.dwg";

    public static void EnsureBuiltInDefinitions(Database targetDb)
    {
        if (targetDb == null)
            return;

        var existingNames = ReadDefinitionNames(targetDb);
        if (HasAllRequiredDefinitions(existingNames))
            return;

        // Reached only when at least one required name is missing, so an up-to-date drawing never
        // touches the file system.
        var templatePath = ExtractEmbeddedTemplate();
        if (string.IsNullOrWhiteSpace(templatePath))
            return;

        try
        {
            // The side database is created without default objects (first argument false) because
            // its contents come entirely from the template file.
            using var sourceDb = new Database(false, true);
            sourceDb.ReadDwgFile(templatePath, FileOpenMode.OpenForReadAndAllShare, true, null);
            // Closing the input loads the whole file into memory, so the template file can be
            // deleted in the finally block while sourceDb is still in use.
            sourceDb.CloseInput(true);

            CloneMissingDefinitions(sourceDb, targetDb, existingNames);
        }
        finally
        {
            // Runs even when reading or cloning throws, and any failure of the delete itself is
            // swallowed so it cannot hide the original exception.
            try { File.Delete(templatePath); } catch { }
        }
    }

    private static string? ExtractEmbeddedTemplate()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // Takes the first resource whose name ends with ".BIMSolid_PropertySets.dwg", ignoring
            // case.
            var resourceName = asm.GetManifestResourceNames()
                .FirstOrDefault(name =>
                    name.EndsWith("." + TemplateFileName, StringComparison.OrdinalIgnoreCase));

            if (string.IsNullOrWhiteSpace(resourceName))
                return null;

            // A new GUID in "N" format (32 hex digits, no dashes) keeps concurrent calls from
            // sharing a file, and CreateNew throws rather than overwrite, which the catch turns
            // into null.
            var tempPath = Path.Combine(Path.GetTempPath(), $"BIMSolid_PropertySets_{Guid.NewGuid():N}.dwg");
            using var input = asm.GetManifestResourceStream(resourceName);
            if (input == null)
                return null;

            using var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            input.CopyTo(output);
            return tempPath;
        }
        catch
        {
            return null;
        }
    }

    private static void CloneMissingDefinitions(
        Database sourceDb,
        Database targetDb,
        HashSet<string> existingNames)
    {
        // Both transactions stay open for the whole clone. An early return disposes them without
        // Commit, so nothing is written to either database.
        using var sourceTr = sourceDb.TransactionManager.StartTransaction();
        using var targetTr = targetDb.TransactionManager.StartTransaction();

        if (!TryFindDefinitionDictionary(sourceTr, sourceDb, out var sourceDictId, out var dictKey))
            return;

        var sourceDict = sourceTr.GetObject(sourceDictId, OpenMode.ForRead) as DBDictionary;
        if (sourceDict == null)
            return;

        // Passing the key found in the template lets the target reuse a dictionary with that same
        // key when it has one.
        var targetDictId = GetOrCreateDefinitionDictionary(targetTr, targetDb, dictKey);
        if (targetDictId.IsNull)
            return;

        var idsToClone = new ObjectIdCollection();
        foreach (DBDictionaryEntry entry in sourceDict)
        {
            try
            {
                var def = sourceTr.GetObject(entry.Value, OpenMode.ForRead, false) as PropertySetDefinition;
                // Falls back to the dictionary key when the entry is not a PropertySetDefinition,
                // and trims so that " Corridor Identity " still matches.
                var name = def?.Name ?? entry.Key ?? "";
                name = name.Trim();
                // existingNames ignores case, so "corridor identity" already in the target blocks
                // cloning "Corridor Identity".
                if (!IsRequiredDefinition(name) || existingNames.Contains(name))
                    continue;

                idsToClone.Add(entry.Value);
            }
            catch
            {
            }
        }

        if (idsToClone.Count == 0)
            return;

        var map = new IdMapping();
        // Clones into the target dictionary with Ignore, so a record already stored under the same
        // key is kept rather than replaced.
        sourceDb.WblockCloneObjects(
            idsToClone,
            targetDictId,
            map,
            DuplicateRecordCloning.Ignore,
            false);

        targetTr.Commit();
        sourceTr.Commit();
    }

    private static ObjectId GetOrCreateDefinitionDictionary(Transaction tr, Database db, string? dictionaryKey)
    {
        var nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
        if (nod == null)
            return ObjectId.Null;

        // Tries the template's key first, then the two standard keys. For example, a template key
        // of "ACAD_PSDICTIONARY" with only "AEC_PROPERTY_SET_DEFS" in the target returns the
        // latter.
        foreach (var key in CandidateDictionaryKeys(dictionaryKey))
        {
            if (!string.IsNullOrWhiteSpace(key) && nod.Contains(key))
                return nod.GetAt(key);
        }

        // The named objects dictionary was opened for read, so it must be upgraded before a new
        // entry can be added.
        nod.UpgradeOpen();
        var created = new DBDictionary();
        var newKey = string.IsNullOrWhiteSpace(dictionaryKey) ? "AEC_PROPERTY_SET_DEFS" : dictionaryKey!;
        var newId = nod.SetAt(newKey, created);
        tr.AddNewlyCreatedDBObject(created, true);
        return newId;
    }

    private static HashSet<string> ReadDefinitionNames(Database db)
    {
        // Case-insensitive, which is what lets HasAllRequiredDefinitions and
        // CloneMissingDefinitions compare names without regard to case.
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        if (!TryFindDefinitionDictionary(tr, db, out var dictId, out _))
            return existing;

        var dict = tr.GetObject(dictId, OpenMode.ForRead) as DBDictionary;
        if (dict == null)
            return existing;

        foreach (DBDictionaryEntry entry in dict)
        {
            // A failure on one entry is swallowed so that one unreadable entry does not hide the
            // names of the others.
            try
            {
                var def = tr.GetObject(entry.Value, OpenMode.ForRead, false) as PropertySetDefinition;
                var name = def?.Name ?? entry.Key ?? "";
                name = name.Trim();
                if (!string.IsNullOrWhiteSpace(name))
                    existing.Add(name);
            }
            catch
            {
            }
        }

        return existing;
    }

    private static bool TryFindDefinitionDictionary(Transaction tr, Database db, out ObjectId dictionaryId, out string dictionaryKey)
    {
        dictionaryId = ObjectId.Null;
        dictionaryKey = "";

        var nod = tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
        if (nod == null)
            return false;

        // The first matching key whose value really is a DBDictionary wins. Keys that match but
        // hold other objects are skipped.
        foreach (DBDictionaryEntry entry in nod)
        {
            if (!IsDefinitionDictionaryKey(entry.Key))
                continue;

            if (tr.GetObject(entry.Value, OpenMode.ForRead, false) is DBDictionary)
            {
                dictionaryId = entry.Value;
                dictionaryKey = entry.Key;
                return true;
            }
        }

        return false;
    }

    private static IEnumerable<string> CandidateDictionaryKeys(string? preferredKey)
    {
        if (!string.IsNullOrWhiteSpace(preferredKey))
            yield return preferredKey;

        yield return "AEC_PROPERTY_SET_DEFS";
        yield return "ACAD_PSDICTIONARY";
    }

    private static bool IsDefinitionDictionaryKey(string key)
    {
        return string.Equals(key, "AEC_PROPERTY_SET_DEFS", StringComparison.OrdinalIgnoreCase)
            || string.Equals(key, "ACAD_PSDICTIONARY", StringComparison.OrdinalIgnoreCase)
            || (key?.IndexOf("Property Set Definitions", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
    }

    private static bool IsRequiredDefinition(string name)
    {
        return string.Equals(name, "Corridor Identity", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Corridor Model Information", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "Corridor Shape Information", StringComparison.OrdinalIgnoreCase)
            || string.Equals(NormalizeDash(name), "Corridor Property Data - User Defined", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasAllRequiredDefinitions(HashSet<string> names)
    {
        if (!names.Contains("Corridor Identity"))
            return false;

        if (!names.Contains("Corridor Model Information"))
            return false;

        if (!names.Contains("Corridor Shape Information"))
            return false;

        // Needs a scan instead of Contains because the set's comparer ignores case but does not
        // treat different dash characters as equal.
        return names.Any(name =>
            string.Equals(NormalizeDash(name), "Corridor Property Data - User Defined", StringComparison.OrdinalIgnoreCase));
    }

    private static string NormalizeDash(string? value)
    {
        // Converts en dash and em dash to a hyphen and trims, and returns an empty string for
        // null.
        return (value ?? "")
            .Replace('–', '-')
            .Replace('—', '-')
            .Trim();
    }
}
