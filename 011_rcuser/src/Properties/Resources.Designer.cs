namespace rcuser.Properties
{
    /// <summary>The program's resources (Resources.resx): strings and images.</summary>
    [global::System.Diagnostics.DebuggerNonUserCode()]
    [global::System.Runtime.CompilerServices.CompilerGenerated()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("rcuser.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture { get; set; }

        internal static string TunnelError => ResourceManager.GetString("TunnelError", Culture);

        internal static string BeingRemoteControlled => ResourceManager.GetString("BeingRemoteControlled", Culture);

        internal static global::System.Drawing.Bitmap logo => (global::System.Drawing.Bitmap)ResourceManager.GetObject("logo", Culture);

        internal static global::System.Drawing.Bitmap quamenia_logo => (global::System.Drawing.Bitmap)ResourceManager.GetObject("quamenia_logo", Culture);
    }
}
