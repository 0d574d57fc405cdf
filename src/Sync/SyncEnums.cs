namespace SubTotal
{
    public enum SyncResult
    {
        NoData,
        NewData,
        Failed
    }

    public enum SyncAction
    {
        None,
        Upload,
        Download
    }

    public enum SyncMode
    {
        Disabled = 0,
        OneDrive,
        GoogleDrive,
        Dropbox,
        WebDAV,
        iCloud
    }
}
