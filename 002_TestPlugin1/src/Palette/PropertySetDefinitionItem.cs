using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

namespace ExportSolidPlugin.Palette
{
    /// <summary>A property set definition chosen for export, with its properties.</summary>
    public class PropertySetDefinitionItem
    {
        public string Name { get; set; }
        public ObjectId ObjectId { get; set; }
        public List<PropertyDefinitionItem> Properties { get; set; } = new List<PropertyDefinitionItem>();
    }

    /// <summary>One property of a definition; Visible = kept on the exported solids.</summary>
    public class PropertyDefinitionItem
    {
        public string Name { get; set; }
        public bool Visible { get; set; } = true;
    }
}
