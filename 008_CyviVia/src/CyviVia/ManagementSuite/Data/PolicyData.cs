/*
 * Enumerations for a policy item's type, its operation mode and its schedule interval. Each one
 * uses Unknown = 0, so an unset field reads as Unknown.
 */
using System.Xml.Serialization;


namespace CyviVia.ManagementSuite.Data
{
    public enum PolicyItemType
    {
        Unknown = 0,
        Patch = 1,
        SWD = 2,
        Reboot = 3,
        ChangeSettings = 4,
        AV = 5,
        Installer = 6,
        Provisioning = 7
    }

    public enum PolicyOperationMode
    {
        Unknown = 0,
        Required = 1,
        Recommended = 2,
        Optional = 3
    }

    public enum PolicyPeriodicInterval
    {
        Unknown = 0,
        Monthly = 1,
        Weekly = 2,
        Daily = 3,
        Hourly = 4,
        Once = 5,
        OnBoot = 6
    }
}
