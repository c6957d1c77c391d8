namespace ExportSolidPlugin.Models
{
    public class CorridorItem
    {
        public string ObjectIdHandle;
        public string DisplayName;
        public bool   Selected;

        // Codes available on the corridor.
        public string[] AvailableCodes;

        // Cached pre-resolved codes for the UI: computed once in ReplaceCorridors
        // (LocalCodes, else first 5 of GlobalCodes, padded with empty strings).
        public string[] CachedDisplayCodes;

        /// <summary>Returns the cached display code for slot index (0-4),
        /// or "codes" if not available.</summary>
        public string GetCodeCellText(int index)
        {
            // A missing cache, or a slot past its end, shows the "codes" placeholder instead of
            // throwing.
            if (CachedDisplayCodes == null) return "codes";
            // Only the upper bound is checked, so the index must be non-negative.
            return index < CachedDisplayCodes.Length ? CachedDisplayCodes[index] : "codes";
        }

        // User-edited per-corridor codes (5 entries once restored from the state store).
        public string[] LocalCodes = new string[0];
    }
}
