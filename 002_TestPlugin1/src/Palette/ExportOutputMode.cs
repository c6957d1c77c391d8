/*
 * Bit flags: None is zero, and Dwg is bit 0 with value 1.
 */
using System;

namespace ExportSolidPlugin.Palette
{
    [Flags]
    public enum ExportOutputMode
    {
        None = 0,

        Dwg = 1 << 0,
    }
}
