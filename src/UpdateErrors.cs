namespace AppScanUpdates
{
    /// <summary>
    /// Result codes of the update service's download and install
    /// </summary>
    public enum UpdateErrors
    {
        SUCCESS = 0
    }
}
