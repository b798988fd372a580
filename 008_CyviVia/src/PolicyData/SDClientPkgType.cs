/*
 * Client package types as numeric codes. The values 11 and 12 have no name here, so casting them
 * gives an unnamed value.
 */
namespace PolicyData
{
    public enum SDClientPkgType
    {
        PKG_TYPE_ESWD = 1,
        PKG_TYPE_MSI = 2,
        PKG_TYPE_LSWD = 3,
        PKG_TYPE_BATCH = 4,
        PKG_TYPE_WINDOWS_SCRIPT = 5,
        PKG_TYPE_THINSTALL = 6,
        PKG_TYPE_POWERSHELL = 7,
        PKG_TYPE_DOCUMENT = 8,
        PKG_TYPE_BUNDLE = 9,
        PKG_TYPE_LINK = 10,
        PKG_TYPE_WINDOWS_ACTIONS = 13
    }
}
