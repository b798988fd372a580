namespace CyviVia.Provisioning.TargetServer.DeviceNameHandler
{
    /// <summary>
    /// Which name the dialog offers first: the action's "default" element, parsed ignoring case.
    /// </summary>
    public enum DefaultType
    {
        HostName,
        MappedHostName,
        NameTemplate
    }
}
