namespace IxneVo
{
    /// <summary>
    /// What a HostedItem holds: another program's window or a plug-in library. A new item holds
    /// neither until one is set.
    /// </summary>
    public enum HostType
    {
        None,
        AppHost,
        LibHost
    }
}
