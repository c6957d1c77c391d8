/*
 * Keeps the current scan's corridor and surface lists together with per-handle dictionaries of
 * selection, local codes and depth text, so user edits survive a re-scan. ReplaceCorridors and
 * ReplaceSurfaces copy the remembered state onto the fresh items, then drop dictionary entries
 * whose handle is no longer listed. The setters and bulk selection methods write to the
 * dictionaries, and ClearDrawingData wipes lists and dictionaries together. ReplaceCorridors reads
 * GlobalCodes at call time, so a later change to GlobalCodes does not reach CachedDisplayCodes
 * until the next replace.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExportSolidPlugin.Models
{
    /// <summary>
    /// Per-drawing state holder. Keyed by ObjectIdHandle so we
    /// can hand fresh CorridorItem / SurfaceItem lists back to the palette
    /// (after a re-scan) without losing checkbox / Local Codes / depth state.
    /// </summary>
    public class StateStore
    {
        // ---------------- Public collections (current scan output) ----------------
        public List<CorridorItem> Corridors { get; private set; } = new List<CorridorItem>();
        public List<SurfaceItem>  Surfaces  { get; private set; } = new List<SurfaceItem>();
        public string[]           GlobalCodes = Array.Empty<string>();

        /// <summary>
        /// ClearDrawingData leaves this text unchanged, so it carries over to the next drawing.
        /// </summary>
        public string GlobalSurfaceDepthText = "0";

        // Property Data state: selected definitions list + "been confirmed" flag.
        public List<ExportSolidPlugin.Palette.PropertySetDefinitionItem>
            SelectedPropertySetDefinitions { get; set; } =
            new List<ExportSolidPlugin.Palette.PropertySetDefinitionItem>();

        /// <summary>
        /// Like SelectedPropertySetDefinitions and CorridorLayerMode, these flags are not reset by
        /// ClearDrawingData.
        /// </summary>
        public bool IsPropertyDataEnabled { get; set; } = false;
        public bool IsPropertyDataConfirmed { get; set; } = false;

        // Corridor Export Layer selection.
        public CorridorLayerMode CorridorLayerMode = CorridorLayerMode.ByCorridor;

        // ---------------- Per-item state, keyed by ObjectIdHandle ----------------
        private readonly Dictionary<string, bool>     _corridorSelected      = new Dictionary<string, bool>();
        /// <summary>
        /// Entries always hold five slots, because SetCorridorLocalCodes pads before storing.
        /// </summary>
        private readonly Dictionary<string, string[]> _corridorLocalCodes    = new Dictionary<string, string[]>();
        private readonly Dictionary<string, bool>     _surfaceSelected       = new Dictionary<string, bool>();
        private readonly Dictionary<string, string>   _surfaceLocalDepthText = new Dictionary<string, string>();

        // Raised after an export clears the selections made on
        // the corridor / surface lists.
        public event Action SelectionCleared;

        /// <summary>Clears Selected on every corridor that was just
        /// exported and raises <see cref="SelectionCleared"/>.</summary>
        public void ClearCorridorSelections(IEnumerable<CorridorItem> exportedCorridors)
        {
            // Items that are not in Corridors still get a dictionary entry.
            foreach (var c in exportedCorridors)
            {
                c.Selected = false;
                _corridorSelected[c.ObjectIdHandle] = false;
            }
            // Fires even when the sequence was empty.
            SelectionCleared?.Invoke();
        }

        /// <summary>Symmetric for surfaces — same rationale as
        /// <see cref="ClearCorridorSelections"/>.</summary>
        public void ClearSurfaceSelections(IEnumerable<SurfaceItem> exportedSurfaces)
        {
            foreach (var s in exportedSurfaces)
            {
                s.Selected = false;
                _surfaceSelected[s.ObjectIdHandle] = false;
            }
            SelectionCleared?.Invoke();
        }

        /// <summary>Called when the user clears data / starts a new drawing.</summary>
        public void ClearDrawingData()
        {
            // New lists are assigned instead of clearing the old ones, so a caller still holding
            // the previous list keeps its items.
            Corridors   = new List<CorridorItem>();
            GlobalCodes = Array.Empty<string>();
            Surfaces    = new List<SurfaceItem>();

            // Forget per-corridor / per-surface state from the previous drawing
            _corridorSelected.Clear();
            _corridorLocalCodes.Clear();
            _surfaceSelected.Clear();
            _surfaceLocalDepthText.Clear();
        }

        /// <summary>
        /// Returns the same array when it already has five entries, nulls included. Otherwise it
        /// builds a new five-slot copy, turns nulls into "" and drops entries past five. For
        /// example, {"A", null} becomes {"A","","","",""}, and null becomes five "".
        /// </summary>
        private static string[] PadToFiveCodeSlots(string[] codes)
        {
            var source = codes ?? new string[0];
            if (source.Length == 5) return source;
            var padded = new string[5];
            for (int i = 0; i < 5; i++) padded[i] = i < source.Length ? (source[i] ?? "") : "";
            return padded;
        }

        /// <summary>
        /// True only when an entry has non-blank text other than the "codes" placeholder, checked
        /// after trimming and ignoring case, so {"", " Codes "} gives false.
        /// </summary>
        public bool HasAnyLocalCode(string[] arr)
        {
            if (arr == null) return false;
            foreach (var v in arr)
            {
                var t = (v ?? "").Trim();
                if (string.IsNullOrWhiteSpace(t)) continue;
                if (t.Equals("codes", StringComparison.OrdinalIgnoreCase)) continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The field argument wins over the stored entry even when it is empty, in which case it
        /// pads to five "". With neither a field nor a stored entry, the result is five nulls
        /// rather than "".
        /// </summary>
        public string[] GetCorridorLocalCodes5OrEmpty(string handle, string[] corridorLocalCodesField)
        {
            if (corridorLocalCodesField != null) return PadToFiveCodeSlots(corridorLocalCodesField);

            if (!string.IsNullOrWhiteSpace(handle) &&
                _corridorLocalCodes.TryGetValue(handle, out var old))
            {
                return PadToFiveCodeSlots(old);
            }
            return new string[5];
        }

        // ---------------- Bulk replacement ----------------
        public void ReplaceCorridors(IEnumerable<CorridorItem> items)
        {
            // Items with no remembered selection keep the Selected value they came with.
            Corridors = items.ToList();
            foreach (var c in Corridors)
            {
                if (_corridorSelected.TryGetValue(c.ObjectIdHandle, out var sel))  c.Selected = sel;

                // Stored arrays already have five slots, so padding returns them unchanged and the
                // item shares the array with the dictionary. An in-place edit of c.LocalCodes
                // therefore also changes the stored entry.
                if (_corridorLocalCodes.TryGetValue(c.ObjectIdHandle, out var lc))
                    c.LocalCodes = PadToFiveCodeSlots(lc);
                else
                    c.LocalCodes = new string[5];

                // Compute the cached display codes once here: local codes if any,
                // otherwise the first 5 global codes.
                string[] chosen = HasAnyLocalCode(c.LocalCodes)
                    ? PadToFiveCodeSlots(c.LocalCodes)
                    : PadToFiveCodeSlots((GlobalCodes ?? new string[0]).Take(5).ToArray());
                // chosen always has five entries, so this is a plain copy. For example,
                // GlobalCodes {"A","B"} with no local codes gives {"A","B","","",""}.
                c.CachedDisplayCodes = chosen.Take(5).ToArray();
            }
            // Runs after restoring, so only handles in the new list keep their state.
            CleanupRemovedCorridors();
        }

        public void ReplaceSurfaces(IEnumerable<SurfaceItem> items)
        {
            Surfaces = items.ToList();
            foreach (var s in Surfaces)
            {
                if (_surfaceSelected.TryGetValue(s.ObjectIdHandle, out var sel))   s.Selected = sel;
                // Surfaces without stored text keep their incoming LocalDepthText.
                if (_surfaceLocalDepthText.TryGetValue(s.ObjectIdHandle, out var t)) s.LocalDepthText = t;
            }
            CleanupRemovedSurfaces();
        }

        // ---------------- Per-item setters ----------------
        public void SetCorridorSelected(string handle, bool selected)   => _corridorSelected[handle] = selected;
        /// <summary>
        /// Only the dictionary changes, and a listed item's Selected field picks it up at the next
        /// ReplaceSurfaces.
        /// </summary>
        public void SetSurfaceSelected (string handle, bool selected)   => _surfaceSelected[handle]  = selected;
        /// <summary>
        /// Padding here is what keeps every stored array at five slots.
        /// </summary>
        public void SetCorridorLocalCodes(string handle, string[] codes) => _corridorLocalCodes[handle] = PadToFiveCodeSlots(codes);
        public void SetSurfaceLocalDepthText(string handle, string text)  => _surfaceLocalDepthText[handle] = text;

        // ---------------- Bulk selection ops ----------------
        public void SetAllCorridorsChecked(bool value)
        {
            // Writing both the item and the dictionary lets a later ReplaceCorridors restore the
            // bulk choice.
            foreach (var c in Corridors) { c.Selected = value; _corridorSelected[c.ObjectIdHandle] = value; }
        }

        public void SetAllSurfacesChecked(bool value)
        {
            foreach (var s in Surfaces) { s.Selected = value; _surfaceSelected[s.ObjectIdHandle] = value; }
        }

        /// <summary>
        /// An empty list counts as not all selected.
        /// </summary>
        public bool AreAllCorridorsSelected() => Corridors.Count > 0 && Corridors.All(x => x.Selected);
        public bool AreAllSurfacesSelected()  => Surfaces.Count  > 0 && Surfaces.All(x  => x.Selected);

        // ---------------- Cleanup ----------------
        private void CleanupRemovedCorridors()
        {
            var handles = new HashSet<string>(Corridors.Select(x => x.ObjectIdHandle));
            // Keys are copied with ToList because removing entries while enumerating a
            // Dictionary's Keys throws.
            foreach (var k in _corridorSelected.Keys.ToList())   if (!handles.Contains(k)) _corridorSelected.Remove(k);
            foreach (var k in _corridorLocalCodes.Keys.ToList()) if (!handles.Contains(k)) _corridorLocalCodes.Remove(k);
        }

        private void CleanupRemovedSurfaces()
        {
            var handles = new HashSet<string>(Surfaces.Select(x => x.ObjectIdHandle));
            foreach (var k in _surfaceSelected.Keys.ToList())      if (!handles.Contains(k)) _surfaceSelected.Remove(k);
            foreach (var k in _surfaceLocalDepthText.Keys.ToList()) if (!handles.Contains(k)) _surfaceLocalDepthText.Remove(k);
        }
    }
}
