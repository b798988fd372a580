namespace CyviVia.Provisioning.TargetServer.CustomizeMapSoftwareHandler
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Posts web requests to the core through the native proxy host library.
    /// </summary>
    public class ProxyhostLibWrapperUnmanaged
    {
        /// <summary>
        /// Strings go out as ANSI C strings under cdecl, and the reply comes back as a BSTR that
        /// the marshaller turns into a managed string. The caller shown ignores the int return and
        /// relies only on response.
        /// </summary>
        [DllImport("ProxyhostLibWrapper.dll", EntryPoint = "PostToCoreWrapper", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int PostToCoreWrapper(
            [MarshalAs(UnmanagedType.LPStr)]
            string hostname,     // hostname or ipaddress or mac or server name, etc.
            [MarshalAs(UnmanagedType.LPStr)]
            string body,
            [MarshalAs(UnmanagedType.LPStr)]
            string contentType,  // HttpContentType,
            [MarshalAs(UnmanagedType.LPStr)]
            string url,          // dav or webservice web request
            [MarshalAs(UnmanagedType.LPStr)]
            string headers,      // additional headers name and value pair
            [MarshalAs(UnmanagedType.LPStr)]
            string values,       // or value with single header
            bool bDirectOnly,
            [MarshalAs(UnmanagedType.BStr)]
            out string response);
    }
}
