namespace ExportSolidPlugin.Palette.Alerts
{
    /// <summary>What the user picked in the update dialog.</summary>
    public enum UpdateDialogChoice
    {
        /// <summary>Dialog closed without an actionable choice.</summary>
        None,

        /// <summary>Download the new version.</summary>
        Download,

        /// <summary>Dismiss for now.</summary>
        Later,
    }
}
