/*
 * Declares the native PostToCoreWrapper export, which posts a request body with a content type to
 * a path on the core host and returns its reply.
 */
using System;
using System.Runtime.InteropServices;

namespace CyviVia.Provisioning.TargetServer.DeviceNameHandler
{
    public class ProxyhostLibWrapperUnmanaged
    {
        /// <summary>
        /// Strings are marshalled as ANSI with the cdecl convention; the reply comes back as a BSTR
        /// and is converted to a managed string.
        /// </summary>
        [DllImport("ProxyhostLibWrapper.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int PostToCoreWrapper([In] String hostname,
                                                   [In] String body,
                                                   [In] String contentType,
                                                   [In] String url,
                                                   [In] String headers,
                                                   [In] String values,
                                                   [In] bool bDirectOnly,
                                                   [Out, MarshalAs(UnmanagedType.BStr)] out String response);
    }
}
