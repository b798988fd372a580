using System;
using System.Text;

namespace CyviVia.Provisioning.TargetServer.Common
{
    /// <summary>
    /// Turns a device name template into a name. Text between two '%' names a variable, replaced by
    /// ResolveVariable; %seq% is the template's sequence number from GetSequence. A variable that
    /// does not resolve, or a '%' left open, gives the text of GetErrorString instead of a name.
    /// </summary>
    public abstract class DeviceNameResolver
    {
        public const string Sequence = "seq";
        public const string ErrorUnknownVariable = "ErrorUnknownVariable";
        public const string ErrorUnterminatedVariable = "ErrorUnterminatedVariable";

        // Preview sequence numbers start with 1, as the core's do.
        protected int _previewsequence = 1;

        public abstract string ResolveVariable(string Variable);

        public abstract string GetSequence(string Template);

        public abstract string GetErrorString(string Error);

        public string resolveTemplate(string Template)
        {
            StringBuilder name = new StringBuilder();
            string sequence = null;
            int pos = 0;
            while (pos < Template.Length)
            {
                int start = Template.IndexOf('%', pos);
                if (start < 0)
                {
                    name.Append(Template, pos, Template.Length - pos);
                    break;
                }
                int end = Template.IndexOf('%', start + 1);
                if (end < 0)
                {
                    return GetErrorString(ErrorUnterminatedVariable);
                }
                name.Append(Template, pos, start - pos);
                string variable = Template.Substring(start + 1, end - start - 1);
                string value;
                if (String.Equals(variable, Sequence, StringComparison.OrdinalIgnoreCase))
                {
                    // One sequence number per template, however often it is used.
                    if (null == sequence)
                    {
                        sequence = GetSequence(Template);
                    }
                    value = sequence;
                }
                else
                {
                    value = ResolveVariable(variable);
                }
                if (null == value)
                {
                    return GetErrorString(ErrorUnknownVariable);
                }
                name.Append(value);
                pos = end + 1;
            }
            return name.ToString();
        }
    }
}
