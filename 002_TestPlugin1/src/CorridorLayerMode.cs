using ExportSolidPlugin.Models;

/// <summary>
/// Defines how corridor solids should be organized into layers during export.
/// </summary>
public enum CorridorLayerMode
{
    /// <summary>
    /// Each corridor solid is placed on a different layer.
    /// Multi-code corridors share the same layer (one layer per corridor).
    /// </summary>
    ByCorridor = 0,

    /// <summary>
    /// Each corridor solid is placed on a layer based on its code.
    /// All solids with the same code share the same layer,
    /// regardless of which corridor they belong to.
    /// </summary>
    ByCode = 1,

    /// <summary>
    /// Each corridor solid is placed on a layer based on both corridor and code.
    /// </summary>
    ByCorridorAndCode = 2,

    /// <summary>
    /// All exported corridor solids are placed on one single layer.
    /// </summary>
    SingleLayer = 3
}
