/*
 * Supplies variable values, naming sequence numbers and localized error strings to template
 * resolution by overriding DeviceNameResolver. In preview mode sequences come from a local
 * counter, so resolving text as it is typed makes no server call. Otherwise they come from the
 * handler's web service call, clamped at zero.
 */
using System.Text;
using CyviVia.Provisioning.TargetServer.Common;
using CyviVia.Provisioning.TargetServer.ProvisionHandlerLibrary;

namespace CyviVia.Provisioning.TargetServer.DeviceNameHandler
{
    class ClientDeviceNameResolver : DeviceNameResolver
    {
        /// <summary>
        /// When true, GetSequence counts locally instead of asking myHandler; the form sets this
        /// for its live example.
        /// </summary>
        public bool preview;
        /// <summary>
        /// Handler used for server sequence lookups; when it is null and preview is off,
        /// GetSequence returns "0".
        /// </summary>
        public DeviceNameHandler myHandler;
        private VariableData _varData;

        public ClientDeviceNameResolver()
        {
            preview = false;
            _varData = null;
        }

        public VariableData varData { set { _varData = value; } }

        /// <summary>
        /// Returns a fixed message in place of any value when no variable data has been set, so
        /// resolution still yields text.
        /// </summary>
        override public string ResolveVariable(string Variable)
        {
            if (_varData != null)
            {
                return _varData.GetValue(Variable);
            }
            else
            {
                return "Variable data not available";
            }
        }

        override public string GetSequence(string Template)
        {
            if (preview)
            {
                // Post-increment: each call returns the counter's current value and then advances
                // it.
                return _previewsequence++.ToString();
            }
            else
            {
                if (null != myHandler)
                {
                    int sequence = myHandler.GetDeviceNamingSequence(Template);
                    // The server call returns -1 when its response is empty or can't be parsed, so the
                    // sequence never goes below 0.
                    if (sequence < 0)
                        sequence = 0;
                    return sequence.ToString();
                }
                else
                {
                    return "0";
                }
            }
        }

        override public string GetErrorString(string Error)
        {
            // Looks up Error as a resource key; ResourceManager.GetString gives null when no such
            // resource exists.
            return TargetServer.DeviceNameHandler.Properties.Resources.ResourceManager.GetString(Error);
        }
    }
}
