/*
 * Declares the native entry that POSTs a body to the named core host and returns the reply through
 * a BSTR out string, marshalling strings as ANSI with cdecl.
 */
using System.Runtime.InteropServices;

namespace CyviVia.Provisioning.TargetServer.CompareVariableHandler
{
    public class ProxyhostLibWrapperUnmanaged
    {
        [DllImport("ProxyhostLibWrapper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PostToCoreWrapper(string hostname, string body, string contentType,
            string url, string headers, string values, bool bDirectOnly, [MarshalAs(UnmanagedType.BStr)] out string response);
    }
}
