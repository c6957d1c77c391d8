namespace ExportSolidPlugin.Models
{
    public enum ExportMode
    {
        None = 0,
        CurrentDrawing = 1,  // write into the active drawing
        NewDrawing     = 2,  // create a new drawing
        SeparateFiles  = 3,  // write separate files
    }

    public enum CorridorSolidMode
    {
        /// <summary>
        /// Numbering starts at 1, so default value 0 matches no mode.
        /// </summary>
        MergePerCorridor = 1,
        PerCode          = 2,
    }
}
