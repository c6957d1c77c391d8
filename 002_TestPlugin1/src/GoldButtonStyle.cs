namespace ExportSolidPlugin
{
    /// <summary>
    /// Visual style of a gold action button.
    /// </summary>
    public enum GoldButtonStyle
    {
        /// <summary>High-emphasis primary action with a filled background.</summary>
        Filled,

        /// <summary>Medium-emphasis action with gold text and border.</summary>
        Outline,

        /// <summary>Low-emphasis action shown as a link.</summary>
        Link,
    }
}
