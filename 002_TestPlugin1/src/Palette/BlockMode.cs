/*
 * Values start at 1, so default(BlockMode), zero, names no member.
 */
namespace ExportSolidPlugin.Palette
{
    public enum BlockMode
    {
        PerCorridor           = 1,
        PerCorridorWithCodes  = 2,
        AllCorridors          = 3,
        AllCorridorsWithCodes = 4,
        NoBlock               = 5,
    }
}
