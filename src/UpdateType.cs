namespace AppScanUpdates
{
    /// <summary>
    /// Update type
    /// </summary>
    public enum UpdateType
    {
        /// <summary>
        /// Zero is the default value; following members number 1 through 3.
        /// </summary>
        None = 0,
        SecurityUpdate,
        ProductUpdate,
        MajorUpdate
    }
}
